/*
 * Builds a SmartBill report workbook while the processing tab is shown in place of the other tabs.
 * The button picks where declarations are taken from and then runs runSB on a background task.
 * runSB fills a dictionary of infoSB keyed by cui through Extra.doRaportSaga1 and, when a path is
 * set, Extra.doScanRaportD112. It then writes one worksheet row per entry with a computed score
 * and saves the workbook as an .xlsx under Extra.rapoartePath\SmartBill. Each step is noted in
 * raportsb.txt in the working directory, and hideProgress runs on the UI thread after the task
 * ends.
 */
using MailKit;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabSmartBill.xaml
    /// </summary>
    public partial class tabSmartBill :UserControl
    {
        /// <summary>
        /// Set by showProgress and hideProgress from the hosting window; runSB passes it on to
        /// Extra, so showProgress must run before it.
        /// </summary>
        MainWindow mw;
        /// <summary>
        /// Replaced by a new dictionary at each runSB call and filled by the Extra methods.
        /// </summary>
        public Dictionary<string, infoSB> list = new Dictionary<string, infoSB>();
        /// <summary>
        /// Empty means the declaration scan is skipped; otherwise "4S" or a chosen folder is passed
        /// to Extra.doScanRaportD112.
        /// </summary>
        private string path = "";
        public tabSmartBill()
        {
            InitializeComponent();
            caleArhiva.Text = "Cale arhiva: " + Extra.arhivarePath;
        }
        #region UI
        /// <summary>
        /// Assumes this control sits directly in a TabItem inside a TabControl within a MainWindow.
        /// It hides every tab except thProcesare, selects that one, hides the grid, starts an
        /// indeterminate progress bar and records the action name.
        /// </summary>
        private void showProgress(string t)
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tabControl = (this.Parent as TabItem).Parent as TabControl;
            mw.dgrid.Visibility = Visibility.Hidden;
            mw.pb1.IsIndeterminate = true;
            mw.TabProcesare.spTipActiune.Text = mw.TabProcesare.nume_proces = t;
            mw.anulare = false;
            foreach (TabItem ti in tabControl.Items)
            {
                if (ti.Name != "thProcesare")
                {
                    ti.Visibility = Visibility.Hidden;
                }
                else
                {
                    ti.Visibility = Visibility.Visible;
                    ti.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Reverses showProgress: it shows every tab except thProcesare, reselects thSmartBill,
        /// resets the bar to 0, shows the grid, and clears the cursor override and the anulare
        /// flag.
        /// </summary>
        private void hideProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tabControl = (this.Parent as TabItem).Parent as TabControl;
            mw.dgrid.Visibility = Visibility.Hidden;
            tabControl.IsEnabled = true;
            Mouse.OverrideCursor = null;
            mw.pb1.IsIndeterminate = false;
            mw.pb1.Value = 0;
            mw.dgrid.Visibility = Visibility.Visible;
            mw.anulare = false;
            foreach (TabItem ti in tabControl.Items)
            {
                if (ti.Name == "thSmartBill") ti.IsSelected = true;
                if (ti.Name != "thProcesare")
                {
                    ti.Visibility = Visibility.Visible;
                }
                else
                {
                    ti.Visibility = Visibility.Hidden;
                }
            }
        }

        #endregion

        /// <summary>
        /// A cancelled dialog or a blank selection resets the text to Extra.caleSaga instead of
        /// keeping the previous choice.
        /// </summary>
        private void ButtonCaleSagaSB(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    lbSagaPathSB.Text = fbd.SelectedPath;
                }
                else
                {
                    lbSagaPathSB.Text = Extra.caleSaga;
                }
            }
        }

      

        private void btnSmartBill_Click(object sender, RoutedEventArgs e)
        {
            showProgress("Executare raport SmartBill");
            // Index 0 clears path, 1 sets "4S" and 2 asks for a folder. If that dialog is
            // cancelled, path keeps its value from the previous click.
            if (cbPreluareSB.SelectedIndex == 0)
            {
                path = "";
            }
            if (cbPreluareSB.SelectedIndex==1)
            {
                path = "4S";
            }
            if(cbPreluareSB.SelectedIndex == 2)
            {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                    {
                        path = fbd.SelectedPath;
                    }
                }
            }
            // WriteAllText restarts raportsb.txt for each run; runSB only appends to it.
            System.IO.File.WriteAllText("raportsb.txt","Start raport sb "+DateTime.Now.ToString()+"; cale preluare declaratii "+path);
            // The task is created unstarted so the continuation can be attached before it runs.
            // Errors from runSB are caught inside, so the continuation runs hideProgress whatever
            // happens.
            Task t = new Task(() => {
                try
                {
                    runSB();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("A apărut o eroare la procesare Contactați departamentul de suport pentru mai multe informații.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Extra.ev_log("raport smartBill "+ex.ToString(),true);
                }
            });

            t.ContinueWith((_) =>
            {
                // The continuation runs off the UI thread, so the tab and progress changes go
                // through the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
               {
                   hideProgress();
               });
            });

            t.Start();
        }

        private void runSB()
        {
            try
            {
                list = new Dictionary<string, infoSB>();
                System.IO.File.AppendAllText("raportsb.txt","\nStart doRaportSaga1");
                // Both Extra calls add to the same dictionary: doRaportSaga1 first, then the D112
                // scan.
                Extra.doRaportSaga1(mw,list);
                if (path != "")
                {
                    System.IO.File.AppendAllText("raportsb.txt", "\nStart doScanRaportD112D394");
                    Extra.doScanRaportD112(mw, path, list);
                }
                System.IO.File.AppendAllText("raportsb.txt", "\nStart generare XLS");
                using (ExcelPackage package = new ExcelPackage()) 
                {
                    ExcelWorksheet workSheet = package.Workbook.Worksheets.Add("obdelix");
                    workSheet.Cells[1, 1].Value = "Nr. crt";
                    workSheet.Cells[1, 2].Value = "Cui";
                    workSheet.Cells[1, 3].Value = "Denumire";
                    workSheet.Cells[1, 4].Value = "Gasit in SAGA";
                    workSheet.Cells[1, 5].Value = "Nr. note in afara top 95%\n" +
                        "(vezi detalii in raportul clientului)";
                    workSheet.Cells[1, 6].Value = "%E";
                    workSheet.Cells[1, 7].Value = "Nr. Declaratii 112 gasite in ultimele 7 luni";
                    workSheet.Cells[1, 8].Value = "Salarii - are sit. 1";
                    workSheet.Cells[1, 9].Value = "Salarii - are sit. 2";
                    workSheet.Cells[1, 10].Value = "Salarii - are sit. 3";
                    workSheet.Cells[1, 11].Value = "Nr. Declaratii 394 gasite in ultimele 12 luni";
                    workSheet.Cells[1, 12].Value = "Numar facturi intrate in declaratiile 394 gasite";
                    workSheet.Cells[1, 13].Value = "Nr. total furnizori gasiti in declaratiile 394";
                    workSheet.Cells[1, 14].Value = "Numar furnizori care au emis din SmartBill";
                    workSheet.Cells[1, 15].Value = "% facturi primite, emise din SmartBill";
                    workSheet.Cells[1, 16].Value = "Numar facturi primite, emise din SmartBill";
                    workSheet.Cells[1, 17].Value = "Foloseste Centre de cost in Saga";
                    workSheet.Cells[1, 18].Value = "Smartbilizabil?";
                    // Row 1 holds the headers, so data starts at row 2 and column 1 shows i - 1.
                    int i = 2;
                    foreach (var k in list)
                    {
                        int s = 0;
                        workSheet.Cells[i, 1].Value = i - 1;
                        workSheet.Cells[i, 2].Value = k.Key;
                        workSheet.Cells[i, 3].Value = k.Value.denumire;
                        workSheet.Cells[i, 4].Value = k.Value.gasitInSaga ? "DA" : "NU";
                        workSheet.Cells[i, 5].Value = k.Value.nrNoteInAfaraTop+" / "+ k.Value.nrNoteTotal;
                        double ep;
                        // The percentage of notes outside the top, rounded to two decimals; for
                        // example, 3 of 200 gives 1.5. A total of zero or less gives 0 instead of
                        // dividing.
                        if (k.Value.nrNoteTotal<=0)
                        {
                            ep = 0;
                        }
                        else
                        {
                             ep = Math.Round(((double)(k.Value.nrNoteInAfaraTop * 100) / (double)k.Value.nrNoteTotal),2);
                        }
                        workSheet.Cells[i, 6].Value = ep+"%";
                        workSheet.Cells[i, 7].Value = k.Value.nrD112;
                        workSheet.Cells[i, 8].Value = k.Value.salarii1 ? "DA" : "NU";
                        workSheet.Cells[i, 9].Value = k.Value.salarii2 ? "DA" : "NU";
                        workSheet.Cells[i, 10].Value = k.Value.salarii3 ? "DA" : "NU";
                        workSheet.Cells[i, 11].Value = k.Value.nrD394;
                        workSheet.Cells[i, 12].Value = k.Value.nrFactIntr;
                        workSheet.Cells[i, 17].Value = k.Value.centreCostSaga ? "DA" : "NU";
                        // The score has a maximum of 95: 50 if found in SAGA, 25 if no salarii
                        // flag is set, 5 when ep is below 1 and 2 otherwise, and 15 without cost
                        // centres or 5 with them. For example, found, no salarii, ep 1.5 and no
                        // centreCostSaga gives 50 + 25 + 2 + 15 = 92.
                        if (k.Value.gasitInSaga)
                        {
                            s += 50;
                        }
                        if (!k.Value.salarii1&&!k.Value.salarii2&&!k.Value.salarii3)
                        {
                            s += 25;
                        }
                        if (ep<1)
                        {
                            s += 5;
                        }
                        else
                        {
                            s += 2;
                        }
                        if (k.Value.centreCostSaga)
                        {
                            s += 5;
                        }
                        else
                        {
                            s += 15;
                        }
                        workSheet.Cells[i, 18].Value = s;
                        // Columns 13 to 16 have their own try, so an exception there is logged and
                        // the loop still moves to the next row. Cells already written keep their
                        // values.
                        try
                        {
                            workSheet.Cells[i, 13].Value = k.Value.nrFurnizoriDinD394;
                            // The supplier count times the converted procentFurnizoriInSmartBill,
                            // rounded; for example, 40 and 0.25 give 10.
                            workSheet.Cells[i, 14].Value = Math.Round(k.Value.nrFurnizoriDinD394 * Convert.ToDouble(k.Value.procentFurnizoriInSmartBill));
                            workSheet.Cells[i, 15].Value = k.Value.procentFurnizoriInSmartBill;
                            workSheet.Cells[i, 16].Value = k.Value.sumaFacturiInSmartBill;
                        }
                        catch (Exception ex)
                        {
                            Extra.ev_log("runSB,loop "+ex.ToString(),true);
                        }

                        i++;
                    }
                    string xlsPath = Extra.rapoartePath + "\\SmartBill";
                    if (!System.IO.Directory.Exists(xlsPath))
                    {
                        System.IO.Directory.CreateDirectory(xlsPath);
                    }
                    // The stamp uses dots instead of colons, which Windows file names do not
                    // allow. It is precise only to the minute, so two runs in the same minute
                    // produce the same name.
                    xlsPath += "\\Raport_"+DateTime.Now.ToString("dd.MM.yyyy HH.mm")+".xlsx";
                    System.IO.File.AppendAllText("raportsb.txt","\nSalvare XLS:"+xlsPath);
                    package.SaveAs(new System.IO.FileInfo(xlsPath));
                }
                // Written only when every step above, including the save, finished without an
                // exception.
                System.IO.File.AppendAllText("raportsb.txt", "\nDONE");
            }
            catch(Exception ex)
            {
                // Errors are shown and logged here, so the catch around runSB in
                // btnSmartBill_Click sees only what this handler itself throws.
                MessageBox.Show("A aparut o eroare la procesare", "obdeLix");
                Extra.ev_log("runSB " + ex.ToString(),true);
            }
        }
    }
}
