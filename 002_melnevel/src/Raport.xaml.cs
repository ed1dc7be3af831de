/*
 * Shows a copy of a FlowDocument in a resizable report window and lets the user close it, choose
 * to continue, print, open a folder or start an email reply. setRap fills the view; the
 * constructor only sets up the buttons and the title. Printing copies the shown document again,
 * swaps the Windows default printer for one named in the registry, and restores the earlier
 * default afterwards. After the window closes, cont tells the caller whether continue was chosen.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using Microsoft.Win32;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for Raport.xaml
    /// </summary>
    public partial class Raport : Window
    {
        /// <summary>
        /// Document shown in rtb; each setRap call replaces it.
        /// </summary>
        public FlowDocument fd;
        /// <summary>
        /// Only the continue button sets this true; closing by any other way leaves it false.
        /// </summary>
        public bool cont;
        public string dst;
        public string txt;

        /// <summary>
        /// Registry key whose value imprimanta names the printer to make default while printing.
        /// </summary>
        private const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);

        /// <summary>
        /// Folder opened by the open-folder button; callers may overwrite it before showing the
        /// window.
        /// </summary>
        public string openFolder = Extra.rapoartePath;
        /// <summary>
        /// With showCont false, the continue button is hidden and the title becomes _txt; the reply
        /// button is made visible only when emailDst is not empty.
        /// </summary>
        public Raport(bool showCont, string _txt, bool showOpenFolder = false, string emailDst = "")
        {
            cont = false;
            dst = emailDst;
            txt = _txt;
            fd = new FlowDocument();
            InitializeComponent();
            fd.Blocks.Clear();
            btnContinua.Content = "Continuă cu '" + _txt + "'";
            if (!showCont)
            {
                Title = _txt;
            }
            rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            if (!showCont)
            {
                btnContinua.Visibility = Visibility.Hidden;
            }
            if (!showOpenFolder)
            {
                btnDeschideFld.Visibility = Visibility.Hidden;
            }
            if (emailDst != "")
            {
                btnRaspundeMail.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Copies src into a new document by saving its whole text range as a XamlPackage and
        /// loading that into the empty fd, so the window shows a copy rather than src itself.
        /// </summary>
        public void setRap(FlowDocument src)
        {
            fd = new FlowDocument();
            fd.Blocks.Clear();
            TextRange sourceDocument = new TextRange(src.ContentStart, src.ContentEnd);
            MemoryStream mem = new MemoryStream();
            XamlWriter.Save(sourceDocument, mem);
            // The XamlPackage save starts its package at the stream's start, dropping the XamlWriter
            // text, and Load finds the package from the stream's end, so no rewind is needed.
            sourceDocument.Save(mem, DataFormats.XamlPackage);
            TextRange dupDocument = new TextRange(fd.ContentEnd, fd.ContentEnd);
            dupDocument.Load(mem, DataFormats.XamlPackage);

            rtb.Document = fd;
        }

        private void BtnInchide_Click(object sender, RoutedEventArgs e)
        {
            cont = false;
            Close();
        }

        private void BtnContinua_Click(object sender, RoutedEventArgs e)
        {
            cont = true;
            Close();
        }

        private void BtnTipareste_Click(object sender, RoutedEventArgs e)
        {
            PrinterSettings settings = new PrinterSettings();
            string currentDefault = settings.PrinterName;

            // An empty value leaves the current default printer in place; a value containing Fără
            // imprimantă means the user picks the printer in the print dialog.
            string dPrinter = (string)Registry.GetValue(regPath, "imprimanta", "");

            try
            {
                if (dPrinter != "" && !dPrinter.Contains("Fără imprimantă"))
                {
                    // This runs before the PrintDialog is created, so the direct print below goes
                    // to the chosen printer.
                    SetDefaultPrinter(dPrinter);
                }

                PrintDialog printDialog = new PrintDialog();

                fd.ColumnGap = 0;
                PageMediaSize newPaper = new PageMediaSize(PageMediaSizeName.ISOA4);
                printDialog.PrintTicket.PageMediaSize = newPaper;
                // Prints a fresh copy of fd, made the same way as in setRap, rather than the
                // document attached to rtb.
                FlowDocument fd1 = new FlowDocument();
                TextRange sourceDocument = new TextRange(fd.ContentStart, fd.ContentEnd);
                MemoryStream mem = new MemoryStream();
                XamlWriter.Save(sourceDocument, mem);
                sourceDocument.Save(mem, DataFormats.XamlPackage);
                TextRange dupDocument = new TextRange(fd1.ContentEnd, fd1.ContentEnd);
                dupDocument.Load(mem, DataFormats.XamlPackage);
                IDocumentPaginatorSource idpSource = fd1;
                if (dPrinter.Contains("Fără imprimantă"))
                {
                    if (printDialog.ShowDialog() == true)
                    {
                        printDialog.PrintDocument(idpSource.DocumentPaginator, "Raport obdelix");
                    }
                }
                else
                {
                    // Prints without showing the dialog, on the A4 ticket set above.
                    printDialog.PrintDocument(idpSource.DocumentPaginator, "Raport obdelix");
                    SetDefaultPrinter(currentDefault);
                }
            }
            catch (Exception ex)
            {
                Extra.ev_log("BtnTipareste_Click " + ex.ToString(), true);
            }
            // This also runs after the catch, so the earlier default is restored even when
            // printing throws.
            if (!dPrinter.Contains("Fără imprimantă"))
            {
                SetDefaultPrinter(currentDefault);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr handle = (PresentationSource.FromVisual(this) as HwndSource).Handle;
            HwndSource.FromHwnd(handle).AddHook(new HwndSourceHook(WndProc));
        }
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // When a move or resize drag ends, the window grows back to at least 850 by 600; a
                // drag to 700 by 650 becomes 850 by 650.
                case 0x0232://WM_EXITSIZEMOVE
                    if (this.Width < 850) { this.Width = 850; }
                    if (this.Height < 600) { this.Height = 600; }
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        private void BtnDeschideFld_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(openFolder);
        }

        private void BtnRaspundeMail_Click(object sender, RoutedEventArgs e)
        {
            // Opens FMail modally, passing the report text and the email destination given to the
            // constructor.
            FMail mw = new FMail(txt, dst, "");
            mw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            mw.ShowDialog();
        }
    }
}
