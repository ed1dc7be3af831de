/*
 * Builds Excel workbooks with EPPlus's ExcelPackage from two main-window event handlers. The first
 * asks for a date interval through a modal SelectieInterval dialog, reads the matching documents
 * from ld.getByInterval, and writes one row per document, turning numeric status codes into
 * Romanian words. The second writes one row per entry of the vect collection. Both fill the sheet
 * in memory first, then show a save dialog and write the file only when a name was chosen. The
 * package is disposed at the end of its using block, whether it was saved or not.
 */
using CefSharp.DevTools.Debugger;
using CefSharp.DevTools.DOM;
using CefSharp.DevTools.Page;
using CefSharp.DevTools.SystemInfo;
using CefSharp.Wpf;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using melnevel.Utils;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using SharpCompress.Compressors;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void ExportXLS(object sender, RoutedEventArgs e)
        {
            // Dispatcher.Invoke runs the whole body synchronously on the UI thread, which both
            // modal dialogs need.
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                // ShowDialog blocks until the interval dialog closes and its result is not
                // checked. The export then goes on with whatever dates the dialog holds; these are
                // nullable and may be null.
                var s = new SelectieInterval();
                s.ShowDialog();

                var saveFileDialog = new SaveFileDialog();
                // CheckPathExists makes the dialog warn when the chosen folder does not exist.
                saveFileDialog.CheckPathExists = true;
                saveFileDialog.Filter = "XLSX|*.xlsx";

                using (var package = new ExcelPackage())
                {
                    var worksheet = package.Workbook.Worksheets.Add("obdelix");

                    // EPPlus cells are 1-based, so row 1 holds the headers. The column order here
                    // must match the column numbers used in the data loop below.
                    worksheet.Cells[1, 1].Value = "Fisier";
                    worksheet.Cells[1, 2].Value = "Denumire";
                    worksheet.Cells[1, 3].Value = "Cui";
                    worksheet.Cells[1, 4].Value = "Tip";
                    worksheet.Cells[1, 5].Value = "Luna";
                    worksheet.Cells[1, 6].Value = "An";
                    worksheet.Cells[1, 7].Value = "Stare";
                    worksheet.Cells[1, 8].Value = "Index depunere";
                    worksheet.Cells[1, 9].Value = "Data depunere";
                    worksheet.Cells[1, 10].Value = "Semnat";
                    worksheet.Cells[1, 11].Value = "Depus";
                    worksheet.Cells[1, 12].Value = "Recipisa";
                    worksheet.Cells[1, 13].Value = "Stare - detalii";

                    // Data rows start under the header row and the counter grows by one per
                    // document.
                    int row = 2;
                    foreach (var document in ld.getByInterval(s.fltDeLa.SelectedDate, s.fltPanaLa.SelectedDate))
                    {

                        worksheet.Cells[row, 1].Value = document.fisier;
                        worksheet.Cells[row, 2].Value = document.denumire;
                        worksheet.Cells[row, 3].Value = document.cui;
                        worksheet.Cells[row, 4].Value = document.tip;
                        worksheet.Cells[row, 5].Value = document.luna;
                        worksheet.Cells[row, 6].Value = document.an;
                        worksheet.Cells[row, 7].Value = document.stare;
                        worksheet.Cells[row, 8].Value = document.index_depunere;
                        try
                        {
                        // Builds day.month.year with no zero padding, so day 5 of month 3 gives
                        // "5.3." followed by the year. The result is stored as text, so Excel will
                        // not treat it as a date.
                        if (document.data_depunere != null)
                        worksheet.Cells[row, 9].Value = document.data_depunere.Value.Day.ToString() + "." + document.data_depunere.Value.Month.ToString() + "." + document.data_depunere.Value.Year.ToString();
                        else
                        worksheet.Cells[row, 9].Value = "";

                        }
                        catch
                        {
                            // Any exception while formatting the date leaves the cell empty, the
                            // same as a null date.
                            worksheet.Cells[row, 9].Value = "";

                        }
                        // Codes 0, 1 and 2 map to Nu, Da and Eroare. Any other value matches none
                        // of the ifs and leaves the cell empty.
                        if (document.semnare == 0)
                            worksheet.Cells[row, 10].Value = "Nu";
                        if (document.semnare == 1)
                            worksheet.Cells[row, 10].Value = "Da";
                        if (document.semnare == 2)
                            worksheet.Cells[row, 10].Value = "Eroare";

                        if (document.depunere == 0)
                            worksheet.Cells[row, 11].Value = "Nu";
                        if (document.depunere == 1)
                            worksheet.Cells[row, 11].Value = "Da";
                        if (document.depunere == 2)
                            worksheet.Cells[row, 11].Value = "Eroare";

                        // Recipisa has a fourth code, 3, which is written as "Cu atentionari".
                        if (document.recipisa == 0)
                            worksheet.Cells[row, 12].Value = "Nu";
                        if (document.recipisa == 1)
                            worksheet.Cells[row, 12].Value = "Da";
                        if (document.recipisa == 2)
                            worksheet.Cells[row, 12].Value = "Eroare";
                        if (document.recipisa == 3)
                            worksheet.Cells[row, 12].Value = "Cu atentionari";




                        // The detail text goes under the "Stare - detalii" header in column 13.
                        worksheet.Cells[row, 13].Value = document.eroare_detalii;


                        row++;
                    }

                    // The dialog's return value is ignored. FileName is never preset, so it stays
                    // empty when the user cancels, and the check below then skips saving.
                    saveFileDialog.ShowDialog();
                    if (saveFileDialog.FileName != "")
                        package.SaveAs(new FileInfo(saveFileDialog.FileName));
                }
            }));
        }

        /// <summary>
        /// Unlike ExportXLS, this handler runs directly on the calling thread with no Dispatcher
        /// call and no interval prompt. It exports every entry of vect.
        /// </summary>
        private void OnXLSVector(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.Filter = "XLSX|*.xlsx";
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("obdelix");
                
                // The fifteen headers fix the column layout that the loop fills in.
                worksheet.Cells[1, 1].Value = "Nr.crt.";
                worksheet.Cells[1, 2].Value = "CIF";
                worksheet.Cells[1, 3].Value = "Denumire";
                worksheet.Cells[1, 4].Value = "D112";
                worksheet.Cells[1, 5].Value = "D300";
                worksheet.Cells[1, 6].Value = "D301";
                worksheet.Cells[1, 7].Value = "D394";
                worksheet.Cells[1, 8].Value = "D100";
                worksheet.Cells[1, 9].Value = "D101";
                worksheet.Cells[1, 10].Value = "D390";
                worksheet.Cells[1, 11].Value = "D205";
                worksheet.Cells[1, 12].Value = "D406";
                worksheet.Cells[1, 13].Value = "BILANT";
                worksheet.Cells[1, 14].Value = "Responsabil";
                worksheet.Cells[1, 15].Value = "Impozit";

                
                int i = 2;
                foreach (DocumentVect documentVect in vect)
                {


                    // The row number is derived from the sheet row: i = 2 gives "1" and i = 3
                    // gives "2". It is written as a string, not a number.
                    worksheet.Cells[i, 1].Value = (i - 1).ToString();
                    worksheet.Cells[i, 2].Value = documentVect.cui;
                    worksheet.Cells[i, 3].Value = documentVect.denumire;

                    // Each field is assigned as it is, so its cell type follows the field's .NET
                    // type.
                    worksheet.Cells[i, 4].Value = documentVect.d112;
                    worksheet.Cells[i, 5].Value = documentVect.d300;
                    worksheet.Cells[i, 6].Value = documentVect.d301;
                    worksheet.Cells[i, 7].Value = documentVect.d394;
                    worksheet.Cells[i, 8].Value = documentVect.d100;
                    worksheet.Cells[i, 9].Value = documentVect.d101;
                    worksheet.Cells[i, 10].Value = documentVect.d390;
                    worksheet.Cells[i, 11].Value = documentVect.d205;
                    worksheet.Cells[i, 12].Value = documentVect.d406;
                    worksheet.Cells[i, 13].Value = documentVect.bilant;
                    worksheet.Cells[i, 14].Value = documentVect.responsabil;
                    worksheet.Cells[i, 15].Value = documentVect.impozit;
                    i++;
                }
                // This uses the same save rule as ExportXLS: a cancelled dialog leaves FileName
                // empty and nothing is written.
                saveFileDialog.ShowDialog();
                if (saveFileDialog.FileName != "")
                    package.SaveAs(new FileInfo(saveFileDialog.FileName));
            }
        }

    }
}
