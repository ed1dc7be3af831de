/*
 * Archives tax declarations, receipts and several document folders into a chosen destination, then
 * writes a PDF report. The constructor restores the destinations and the folder-layout option from
 * the registry. BtnArhivare_Click checks the choices, saves the layout once and asks for
 * confirmation. It then switches the window to the processing tab through showProgress and runs
 * doArhivare on a worker task, and hideProgress restores the tabs afterwards. doArhivare zips and
 * then moves the pending declarations and receipts into folders built from their parsed names,
 * copies new files from the other source folders while remembering their paths, and summarises the
 * run in a landscape PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;
using SharpCompress.Writers;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for tabArhivare.xaml
    /// </summary>
    public partial class tabArhivare : UserControl
    {
        /// <summary>
        /// Selected folder-layout option: 1 to 6 match the six check boxes, and 0 means none is
        /// chosen yet. It is read from the registry in the constructor and overwritten from the
        /// check boxes on each archive click.
        /// </summary>
        int structura;
        /// <summary>
        /// True only while the layout has not been saved. The first accepted click writes it to the
        /// registry, clears this flag and locks the check boxes.
        /// </summary>
        bool toSet;
        /// <summary>
        /// Main window, set by showProgress and hideProgress. doArhivare reads its progress
        /// controls through this field, so showProgress must run before the worker task starts.
        /// </summary>
        MainWindow mw;

        public tabArhivare()
        {
            // InitializeComponent must run first, because the named controls used below exist only
            // after it.
            InitializeComponent();

            // The primary label is always filled. The second label is filled only when a second
            // destination exists, so an empty value leaves the text from the markup.
            lbArhivarePath.Text = Extra.arhivarePath;
            if (Extra.arhivarePath2 != "")
            {
                lbArhivarePath2.Text = Extra.arhivarePath2;
            }
            toSet = false;
            // The stored option defaults to 0 when the value is absent from the key. A value of 0
            // marks the choice as unsaved through toSet, and values 1 to 6 tick the matching box.
            structura = (int)Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "arhivareOpt", 0);
            tbArhivareFormat.Text = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "tbArhivareFormat", "");
            if (structura == 0) toSet = true;
            if (structura == 1) cbArOpt1.IsChecked = true;
            if (structura == 2) cbArOpt2.IsChecked = true;
            if (structura == 3) cbArOpt3.IsChecked = true;
            if (structura == 4) cbArOpt4.IsChecked = true;
            if (structura == 5) cbArOpt5.IsChecked = true;
            if (structura == 6) cbArOpt6.IsChecked = true;

            // The options are made editable and the warning is shown only when no layout has been
            // saved, so the user picks a layout before the first archive.
            if (structura == 0)
            {
                cbArOpt1.IsEnabled = cbArOpt2.IsEnabled = cbArOpt3.IsEnabled = cbArOpt4.IsEnabled = cbArOpt5.IsEnabled = cbArOpt6.IsEnabled = true;
                tbAtentie.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Switches the UI into processing mode. It hides the grid, starts an indeterminate bar,
        /// labels the action with t and clears the cancel flag. Only the tab named thProcesare is
        /// left visible and selected. The control must sit directly inside a TabItem that belongs
        /// to a TabControl; otherwise the casts yield null and the method throws.
        /// </summary>
        void showProgress(string t)
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tb = (this.Parent as TabItem).Parent as TabControl;
            mw.dgrid.Visibility = Visibility.Collapsed;
            mw.pb1.IsIndeterminate = true;
            mw.TabProcesare.spTipActiune.Text = mw.TabProcesare.nume_proces = t;
            mw.anulare = false;
            foreach (TabItem tabi in tb.Items)
            {
                if (tabi.Name != "thProcesare")
                {
                    tabi.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tabi.Visibility = Visibility.Visible;
                    tabi.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Reverses showProgress after the worker finishes. It re-enables the tab control, clears
        /// any cursor override, resets the bar to 0 and shows the grid again. Every tab except
        /// thProcesare becomes visible, and thArhivare is selected. It is called through the
        /// dispatcher from the task continuation because it touches UI elements.
        /// </summary>
        void hideProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tb = (this.Parent as TabItem).Parent as TabControl;
            mw.dgrid.Visibility = Visibility.Collapsed;
            tb.IsEnabled = true;
            Mouse.OverrideCursor = null;
            mw.pb1.IsIndeterminate = false;
            mw.pb1.Value = 0;
            mw.dgrid.Visibility = Visibility.Visible;
            mw.anulare = false;

            foreach (TabItem tabi in tb.Items)
            {
                if (tabi.Name == "thArhivare")
                {
                    tabi.IsSelected = true;
                }
                if (tabi.Name != "thProcesare")
                {
                    tabi.Visibility = Visibility.Visible;
                }
                else
                {
                    tabi.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Checks the destination and the layout, then starts the archive on a background task.
        /// Nothing runs when no primary destination is set or no option is ticked.
        /// </summary>
        private void BtnArhivare_Click(object sender, RoutedEventArgs e)
        {
            if (Extra.arhivarePath == "")
            {
                MessageBox.Show("Nu ați ales o destinație de arhivare!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If several boxes are ticked, the last check wins: with options 2 and 5 both ticked,
            // structura ends as 5. If none is ticked, the value loaded from the registry stays.
            if (cbArOpt1.IsChecked == true) structura = 1;
            if (cbArOpt2.IsChecked == true) structura = 2;
            if (cbArOpt3.IsChecked == true) structura = 3;
            if (cbArOpt4.IsChecked == true) structura = 4;
            if (cbArOpt5.IsChecked == true) structura = 5;
            if (cbArOpt6.IsChecked == true) structura = 6;

            if (structura == 0)
            {
                MessageBox.Show("Nu ați ales o structură pentru arhivare!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The layout is saved as a DWORD only on the first run. The options are then disabled,
            // so later archives keep the same folder structure.
            if (toSet == true)
            {
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\obdelix", "arhivareOpt", structura, RegistryValueKind.DWord);
                toSet = false;
                cbArOpt1.IsEnabled = cbArOpt2.IsEnabled = cbArOpt3.IsEnabled = cbArOpt4.IsEnabled = cbArOpt5.IsEnabled = cbArOpt6.IsEnabled = false;
            }

            // Counts only top-level files, matching the lists doArhivare takes. Those lists are
            // read again inside the task, so the numbers in the prompt can differ if files change
            // in between.
            int filesDeclaratie = Directory.GetFiles(Extra.depusePath).Count();
            int filesRecipisa = Directory.GetFiles(Extra.recipisePath).Count();

            if (MessageBox.Show($"S-au găsit {filesDeclaratie} declarații depuse și {filesRecipisa} recipise. Calea de arhivare este:\r\n{Extra.arhivarePath}\r\nArhivați acum?", "obdelix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // showProgress must come before the task, because it assigns mw, which doArhivare uses
            // for progress.
            showProgress("Arhivare");
            // The lambda reads the field structura and Extra.arhivarePath when the task runs.
            // doArhivare receives them as parameters and works off the UI thread.
            Task ar = Task.Factory.StartNew(() => doArhivare(structura, Extra.arhivarePath));
            ar.ContinueWith(_ =>
            {
                // The continuation runs whether the task succeeds or faults. hideProgress is sent
                // to the UI thread, and only a fault is logged and reported. Errors that
                // doArhivare catches itself, such as a failed zip, are not faults here.
                Application.Current.Dispatcher.Invoke(() => hideProgress());
                if (_.IsFaulted)
                {
                    Extra.ev_log("doArhivare " + _.Exception.ToString(), true);
                    MessageBox.Show("A apărut o eroare la arhivare. Contactați departamentul tehnic dacă problema persistă", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// Runs the archive steps in a fixed order: optional hash index, zip backup, declarations,
        /// receipts, then SPV, documents, downloaded and uploaded e-invoices and OP files, then the
        /// saved path list and the PDF report. Declarations and receipts are moved out of their
        /// folders. The other sources are only copied and remembered, so they are skipped next
        /// time. Per-file errors for declarations and receipts are collected for the report and do
        /// not stop the run.
        /// </summary>
        private void doArhivare(int structura, string path)
        {
            // The file lists are taken once here, before the ARHIVATE subfolders are created. The
            // zips, the move loops and the report totals all use these same arrays.
            string[] depuseFiles = Directory.GetFiles(Extra.depusePath, "*", SearchOption.TopDirectoryOnly);
            string[] recipiseFiles = Directory.GetFiles(Extra.recipisePath, "*", SearchOption.TopDirectoryOnly);
            string firma, cui, tip, perioada, luna, an;
            string dstpath, dstpath2;
            // Maps the SHA-1 hex digest of each file in the processed folder to that file's path.
            // It stays empty when hash tracking is off or semnareLink.txt is missing.
            Dictionary<string, string> existingHashes = new Dictionary<string, string>();
            string dstFile, hash;

            bool evHash = false;
            int mar = 0;

            // Hash tracking runs only when the registry value is the string "1". semnareLink.txt
            // is read from the working directory and deserialised into Extra.semnareHash as a
            // string-to-string map, and every file in Extra.procesatePath is hashed. Any failure
            // here is logged, and the run continues with whatever was indexed.
            if ((string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\obdelix", "cbEvidentaHash", "") == "1")
            {
                mw.TabProcesare.setCurrentFile($"Identificare declaratii originale");
                mw.TabProcesare.setProgres(0, 0);
                evHash = true;
                try
                {
                    if (File.Exists("semnareLink.txt"))
                    {
                        Extra.semnareHash = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("semnareLink.txt"));
                        var originale = Directory.GetFiles(Extra.procesatePath);
                        mar = 0;
                        mw.TabProcesare.setProgres(originale.Length, mar);
                        foreach (var des in originale)
                        {
                            mw.TabProcesare.setProgres(originale.Length, mar);
                            mw.TabProcesare.setCurrentFile(System.IO.Path.GetFileName(des));
                            using (var f = System.IO.File.OpenRead(des))
                            {
                                // BitConverter.ToString gives pairs such as "3F-A0-..."; removing
                                // the dashes leaves a 40-character uppercase hex digest. If two
                                // files have the same content, the later path overwrites the
                                // earlier one.
                                hash = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(f)).Replace("-", "");
                                existingHashes[hash] = des;
                            }
                            mar++;
                        }
                    }
                }
                catch (Exception exh)
                {
                    Extra.ev_log(exh.ToString(), true);
                }
            }

            // The zips are made before anything is moved. A failure here logs the error, shows a
            // warning and returns with every source file still in place.
            try
            {
                mw.TabProcesare.setCurrentFile($"Arhivare .ZIP");
                mw.TabProcesare.setProgres(0, 0);
                // Creating the ARHIVATE subfolders does not affect the file lists, which were read
                // with TopDirectoryOnly and hold no folders.
                if (!Directory.Exists(Extra.depusePath + "\\ARHIVATE"))
                    Directory.CreateDirectory(Extra.depusePath + "\\ARHIVATE");
                if (!Directory.Exists(Extra.recipisePath + "\\ARHIVATE"))
                    Directory.CreateDirectory(Extra.recipisePath + "\\ARHIVATE");

                //arhivare zip
                if (depuseFiles.Length > 0)
                {
                    // The zip's name carries the current time to the second, and each entry is
                    // stored under the bare file name.
                    using (Stream stream = File.OpenWrite(Extra.depusePath + "\\ARHIVATE\\Arhiva_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip"))
                    {
                        using (var writer = SharpCompress.Writers.WriterFactory.Open(stream, SharpCompress.Common.ArchiveType.Zip, SharpCompress.Common.CompressionType.Deflate))
                        {
                            foreach (var file in depuseFiles)
                            {
                                writer.Write(Path.GetFileName(file), file);
                            }
                        }
                    }
                }

                // Receipts get their own zip in their own ARHIVATE folder. An empty list produces
                // no zip.
                if (recipiseFiles.Length > 0)
                {
                    using (Stream stream = File.OpenWrite(Extra.recipisePath + "\\ARHIVATE\\Arhiva_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip"))
                    {
                        using (var writer = SharpCompress.Writers.WriterFactory.Open(stream, SharpCompress.Common.ArchiveType.Zip, SharpCompress.Common.CompressionType.Deflate))
                        {
                            foreach (var file in recipiseFiles)
                            {
                                writer.Write(Path.GetFileName(file), file);
                            }
                        }
                    }
                }
            } catch(Exception exzip)
            {
                Extra.ev_log("doArhivare " + exzip.ToString(), true);
                MessageBox.Show("A apărut o eroare la generearea arhivei. Contactați departamentul tehnic dacă problema persistă", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Collects one line for each file that was left unarchived, listed at the end of the
            // report.
            List<string> neprocesate = new List<string>();
            // The outer key is the company, the inner key is "tip-perioada". Item1 is true when a
            // declaration was seen and Item2 when a receipt was seen. SortedDictionary keeps the
            // report rows ordered by company and then period.
            var Firme = new SortedDictionary<string, SortedDictionary<string, Tuple<bool, bool>>>();

            //
            // Arhivare depuse
            //
            mw.TabProcesare.setCurrentFile($"Arhivare depuse");
            mw.TabProcesare.setProgres(0, 0);
            mar = 0;

            // Collects the full exception texts of failed files, written to the log as one entry
            // after the loops.
            string outGlob = "";
            bool tva112;
            foreach (string fl in depuseFiles)
            {
                tva112 = false;
                // Progress is reported before the counter advances, so the bar shows the files
                // already finished.
                mw.TabProcesare.setProgres(depuseFiles.Length, mar);
                mw.TabProcesare.setCurrentFile(fl);
                mar++;
                // A declaration name must split on '_' into exactly 4 parts: company, type,
                // period, CUI. Any other count is reported as an unrecognised name and the file
                // is left in place.
                var split = System.IO.Path.GetFileNameWithoutExtension(fl).ToUpper().Split('_');
                // dstFile keeps the original name, casing and extension; only the parsing uses the
                // upper-cased name.
                dstFile = System.IO.Path.GetFileName(fl);
                if (split.Length == 4)
                {
                    try
                    {
                        firma = split[0];
                        tip = split[1];
                        perioada = split[2];
                        cui = split[3];
                        // Trailing text after the CUI, such as "123 (2)" or "123(1)", is
                        // removed. This keeps duplicate-named copies in the same company folder.
                        if (cui.Contains(' '))
                        {
                            var st = cui.Split(' ');
                            if (st.Length >= 1)
                            {
                                cui = st[0].Trim();
                            }
                        }
                        if (cui.Contains('('))
                        {
                            var st = cui.Split('(');
                            if (st.Length >= 1)
                            {
                                cui = st[0].Trim();
                            }
                        }
                        // The period is split into the month and a 4-character year. A
                        // 6-character value gives "01"+"2023"; any other length gives a
                        // 1-character month, so "12023" becomes "1"+"2023". A value shorter than 5
                        // throws, which lands in the per-file catch.
                        if (perioada.Length == 6)
                        {
                            luna = perioada.Substring(0, 2);
                            an = perioada.Substring(2, 4);
                        }
                        else
                        {
                            luna = perioada.Substring(0, 1);
                            an = perioada.Substring(1, 4);
                        }

                        // The last argument false asks for the normal destination. The same call
                        // with true is used below when a file of that name already exists there.
                        dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, false);
                        // The second destination mirrors the first by text replacement: with
                        // primary D:\Arh and second E:\Copie, D:\Arh\X\2023 becomes
                        // E:\Copie\X\2023. Every occurrence of the primary path text in the string
                        // is replaced.
                        if (Extra.arhivarePath2 != "")
                        {
                            dstpath2 = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath2);
                        }
                        else
                        {
                            dstpath2 = "";
                        }

                        // When a third destination is set, declarations whose type contains "112"
                        // go there instead, and the second destination is dropped for them. The
                        // test is a substring match on the upper-cased type.
                        if(Extra.arhivarePath3 != "" && tip.Contains("112"))
                        {
                            tva112 = true;
                            dstpath2 = "";
                            dstpath = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath3);
                        }

                        // Declarations run before receipts, so a new entry starts as declaration
                        // seen and no receipt. A second declaration with the same company, type
                        // and period leaves the existing entry unchanged.
                        if (!Firme.ContainsKey(firma))
                        {
                            Firme[firma] = new SortedDictionary<string, Tuple<bool, bool>>();
                        }
                        var Perioade = Firme[firma];
                        if (!Perioade.ContainsKey(tip + "-" + perioada))
                        {
                            Perioade[tip + "-" + perioada] = new Tuple<bool, bool>(true, false);
                        }

                        //cautare originale de comparat cu cele de pe disk
                        if (evHash)
                        {
                            try
                            {
                                using (var f = System.IO.File.OpenRead(fl))
                                {
                                    hash = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(f)).Replace("-", "");
                                    if (Extra.semnareHash.ContainsKey(hash))
                                    {
                                        string origFile = Extra.semnareHash[hash];
                                        if (existingHashes.ContainsKey(origFile))
                                        {
                                            var procOrigFile = existingHashes[origFile];
                                            Extra.CopyFile(procOrigFile, dstpath + "\\" + System.IO.Path.GetFileNameWithoutExtension(fl) + "_original" + System.IO.Path.GetExtension(procOrigFile));
                                            if (dstpath2 != "")
                                            {
                                                Extra.CopyFile(procOrigFile, dstpath2 + "\\" + System.IO.Path.GetFileNameWithoutExtension(fl) + "_original" + System.IO.Path.GetExtension(procOrigFile));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception exho)
                            {
                                Extra.ev_log(exho.ToString(), true);
                            }
                        }

                        // When a file of that name already exists at the normal destination, the
                        // source is copied there and then moved into the folder returned with the
                        // last argument true. The second destination, if any, gets its copy in
                        // that same alternate folder. For 112 types, only the move into the
                        // alternate folder under the third destination happens.
                        if (System.IO.File.Exists(dstpath + "\\" + dstFile))
                        {
                            if (!tva112)
                            {
                                Extra.CopyFile(fl, dstpath + "\\" + dstFile);
                                dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, true);
                                if (Extra.arhivarePath2 != "")
                                {
                                    dstpath2 = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath2);
                                    Extra.CopyFile(fl, dstpath2 + "\\" + dstFile);
                                }
                                else
                                {
                                    dstpath2 = "";
                                }
                                Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                            }
                            else
                            {
                                dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, true);
                                dstpath = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath3);
                                Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                            }
                            
                        }
                        else
                        {
                            // With no name clash, the second destination gets its copy before the
                            // move, since the move takes the source away.
                            if (dstpath2 != "")
                            {
                                Extra.CopyFile(fl, dstpath2 + "\\" + dstFile);
                            }
                            Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                        }
                    } catch(Exception exs)
                    {
                        // Any exception for one file, including a period too short to slice, marks
                        // it as a processing error, and the loop goes on with the next file.
                        neprocesate.Add("Depuse:" + System.IO.Path.GetFileName(fl) + " Eroare procesare");
                        outGlob = outGlob + System.IO.Path.GetFileName(fl)+" " + exs.ToString() + "\n";
                    }
                    
                }
                else
                {
                    // Names that do not split into four parts are reported but are neither moved
                    // nor added to the report table.
                    neprocesate.Add("Depuse:" + System.IO.Path.GetFileName(fl) + " Format nume nerecunoscut");
                }
            }

            //
            // Arhivare recipise
            //
            mw.TabProcesare.setCurrentFile($"Arhivare recipise");
            mw.TabProcesare.setProgres(0, 0);
            mar = 0;
            // Receipts follow the same parsing, destination and 112 rules as declarations. They
            // differ in the name layout and in where the second copy is made.
            foreach (string fl in recipiseFiles)
            {
                tva112 = false;
                mw.TabProcesare.setProgres(recipiseFiles.Length, mar);
                mw.TabProcesare.setCurrentFile(fl);
                mar++;
                var split = System.IO.Path.GetFileNameWithoutExtension(fl).ToUpper().Split('_');
                dstFile = System.IO.Path.GetFileName(fl);
                // A receipt name must have 5 parts. Part 1 is skipped, so type, period and CUI
                // sit one position later than in declarations.
                if (split.Length == 5)
                {
                    try
                    {
                        firma = split[0];
                        tip = split[2];
                        perioada = split[3];
                        cui = split[4];
                        if (cui.Contains(' '))
                        {
                            var st = cui.Split(' ');
                            if (st.Length >= 1)
                            {
                                cui = st[0].Trim();
                            }
                        }
                        if (cui.Contains('('))
                        {
                            var st = cui.Split('(');
                            if (st.Length >= 1)
                            {
                                cui = st[0].Trim();
                            }
                        }
                        if (perioada.Length == 6)
                        {
                            luna = perioada.Substring(0, 2);
                            an = perioada.Substring(2, 4);
                        }
                        else
                        {
                            luna = perioada.Substring(0, 1);
                            an = perioada.Substring(1, 4);
                        }

                        dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, false);
                        if (Extra.arhivarePath2 != "")
                        {
                            dstpath2 = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath2);
                        }
                        else
                        {
                            dstpath2 = "";
                        }
                        if (Extra.arhivarePath3 != "" && tip.Contains("112"))
                        {
                            tva112 = true;
                            dstpath2 = "";
                            dstpath = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath3);
                        }

                        if (!Firme.ContainsKey(firma))
                        {
                            Firme[firma] = new SortedDictionary<string, Tuple<bool, bool>>();
                        }
                        var Perioade = Firme[firma];
                        // A receipt sets Item2 and keeps Item1 from a matching declaration;
                        // without one, the row shows only a receipt. For example, type D300 and
                        // period 032023 give the key "D300-032023".
                        if (!Perioade.ContainsKey(tip + "-" + perioada))
                        {
                            Perioade[tip + "-" + perioada] = new Tuple<bool, bool>(false, true);
                        }
                        else
                        {
                            bool d = Perioade[tip + "-" + perioada].Item1;
                            Perioade[tip + "-" + perioada] = new Tuple<bool, bool>(d, true);
                        }
                        // Unlike declarations, the copy to the second destination is made before
                        // the name-clash check. It goes to dstpath2 as derived from the normal
                        // path, whether or not the receipt is later moved to the alternate folder.
                        if (dstpath2 != "")
                        {
                            Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, true);
                            Extra.CopyFile(fl, dstpath2 + "\\" + dstFile);
                        }
                        // On a name clash, the receipt is copied to the normal path and moved into
                        // the alternate folder, which is under the third destination for 112
                        // types. Otherwise it is moved straight to the normal path.
                        if (System.IO.File.Exists(dstpath + "\\" + dstFile))
                        {
                            if (!tva112)
                            {
                                Extra.CopyFile(fl, dstpath + "\\" + dstFile);
                                dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, true);
                                Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                            }
                            else
                            {
                                dstpath = Extra.getDstPathArhivare(structura, path, firma, cui, luna, an, tip, true);
                                dstpath = dstpath.Replace(Extra.arhivarePath, Extra.arhivarePath3);
                                Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                            }
                            
                        }
                        else
                        {
                            Extra.MoveFile(fl, dstpath + "\\" + dstFile);
                        }
                    } catch (Exception exr)
                    {
                        neprocesate.Add("Recipise:" + System.IO.Path.GetFileName(fl) + " Eroare procesare");
                        outGlob = outGlob + System.IO.Path.GetFileName(fl) + " " + exr.ToString() + "\n";
                    }
                }
                else
                {
                    // Receipt names that do not split into five parts are reported and left in
                    // place.
                    neprocesate.Add("Recipise:" + System.IO.Path.GetFileName(fl) + " : Format nume nerecunoscut");
                }
            }

            mw.TabProcesare.setCurrentFile($"Calculare fisiere noi de arhivat");
            mw.TabProcesare.setProgres(0, 0);
            List<string> existingR;
            // arhivare_existing.txt, in the working directory, holds one source path per line for
            // every file handled in earlier runs. The SPV, documents, e-invoice and OP steps skip
            // sources listed there, and the grown list is written back after them.
            if (File.Exists("arhivare_existing.txt"))
                existingR = new List<string>(File.ReadAllLines("arhivare_existing.txt"));
            else
                existingR = new List<string>();


            //
            // Arhivare SPV
            //
            mw.TabProcesare.setCurrentFile($"Arhivare SPV (Progres per folder)");
            mw.TabProcesare.setProgres(0, 0);
            int nrSPV = 0;
            // Each subfolder of Extra.spvPath is read with its whole tree. Only the file name is
            // kept, under 8.SPV\<subfolder name>.
            string[] arSPV = Directory.GetDirectories(Extra.spvPath);
            foreach (string fl in arSPV)
            {
                mw.TabProcesare.setProgres(arSPV.Length, nrSPV);
                var sFiles = System.IO.Directory.GetFiles(fl, "*.*", System.IO.SearchOption.AllDirectories);
                foreach (var spf in sFiles)
                {
                    // A path is recorded as handled even when its target already exists and no
                    // copy is made, so it is not examined again next time. The second destination
                    // is filled on its own check, only when its target is missing. nrSPV counts
                    // only copies made to the primary destination.
                    if (!existingR.Contains(spf))
                    {
                        existingR.Add(spf);
                        dstpath = Extra.arhivarePath + "\\8.SPV\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(spf);
                        if (Extra.arhivarePath2 != "")
                        {
                            dstpath2 = Extra.arhivarePath2 + "\\8.SPV\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(spf);
                            if (!File.Exists(dstpath2)) { Extra.CopyFile(spf, dstpath2); }
                        }

                        if (!System.IO.File.Exists(dstpath))
                        {
                            Extra.CopyFile(spf, dstpath);
                            nrSPV++;
                        }
                    }
                }
            }

            //
            // Arhivare Documente
            //
            mw.TabProcesare.setCurrentFile($"Arhivare documente (Progres per folder)");
            mw.TabProcesare.setProgres(0, 0);
            int nrDocs = 0;
            // Documents are read two levels deep: category folder, then company folder. Files at
            // any depth inside a company folder land flat under 12.Documente\<category>\<company>.
            arSPV = Directory.GetDirectories(Extra.documentePath);
            foreach (string fl in arSPV)
            {
                mw.TabProcesare.setProgres(arSPV.Length, nrDocs);
                var sCompanii = System.IO.Directory.GetDirectories(fl);
                foreach (var sCompanie in sCompanii)
                {
                    var sFiles = System.IO.Directory.GetFiles(sCompanie, "*.*", System.IO.SearchOption.AllDirectories);
                    foreach (var spf in sFiles)
                    {
                        if (!existingR.Contains(spf))
                        {
                            existingR.Add(spf);
                            dstpath = Extra.arhivarePath + "\\12.Documente\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(sCompanie) + "\\" + System.IO.Path.GetFileName(spf);
                            if (Extra.arhivarePath2 != "")
                            {
                                dstpath2 = Extra.arhivarePath2 + "\\12.Documente\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(sCompanie) + "\\" + System.IO.Path.GetFileName(spf);
                                if (!File.Exists(dstpath2)) { Extra.CopyFile(spf, dstpath2); }
                            }
                            if (!System.IO.File.Exists(dstpath))
                            {
                                Extra.CopyFile(spf, dstpath);
                                nrDocs++;
                            }
                        }
                    }
                }
            }

            //
            // Arhivare efacturi descarcate
            //
            mw.TabProcesare.setCurrentFile($"Arhivare eFacturi descărcate");
            mw.TabProcesare.setProgres(0, 0);
            int nrefdesc = 0;
            // Only top-level files of the download folder are taken. The bar is set straight to
            // full, since this step has no per-file updates.
            var sr = System.IO.Directory.GetFiles(Extra.efacturaDownloadPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            mw.TabProcesare.setProgres(sr.Length, sr.Length);
            foreach (var spf in sr)
            {
                if (!existingR.Contains(spf))
                {
                    existingR.Add(spf);
                    dstpath = Extra.arhivarePath + "\\21.EFacturi_Descarcate\\" + System.IO.Path.GetFileName(spf);
                    if (Extra.arhivarePath2 != "")
                    {
                        dstpath2 = Extra.arhivarePath2 + "\\21.EFacturi_Descarcate\\" + System.IO.Path.GetFileName(spf);
                        if (!File.Exists(dstpath2)) { Extra.CopyFile(spf, dstpath2); }
                    }
                    if (!System.IO.File.Exists(dstpath))
                    {
                        Extra.CopyFile(spf, dstpath);
                        // Only .zip files count toward the downloaded e-invoice total; other files
                        // are copied but not counted. ToUpper makes the extension test
                        // case-insensitive.
                        if (System.IO.Path.GetExtension(spf).ToUpper() == ".ZIP")
                            nrefdesc++;
                    }
                }
            }

            //
            // Arhivare efacturi incarcate
            //
            mw.TabProcesare.setCurrentFile($"Arhivare eFacturi încărcate");
            mw.TabProcesare.setProgres(0, 0);
            int nrenc = 0;
            // Uploaded e-invoices are read from the Incarcate subfolder of the upload path and
            // copied to 21.EFacturi_Incarcate. Every new copy is counted.
            sr = System.IO.Directory.GetFiles(Extra.efacturaUploadPath + "\\Incarcate", "*.*", System.IO.SearchOption.TopDirectoryOnly);
            mw.TabProcesare.setProgres(sr.Length, sr.Length);
            foreach (var spf in sr)
            {
                if (!existingR.Contains(spf))
                {
                    existingR.Add(spf);
                    dstpath = Extra.arhivarePath + "\\21.EFacturi_Incarcate\\" + System.IO.Path.GetFileName(spf);
                    if (Extra.arhivarePath2 != "")
                    {
                        dstpath2 = Extra.arhivarePath2 + "\\21.EFacturi_Incarcate\\" + System.IO.Path.GetFileName(spf);
                        if (!File.Exists(dstpath2)) { Extra.CopyFile(spf, dstpath2); }
                    }
                    if (!System.IO.File.Exists(dstpath))
                    {
                        Extra.CopyFile(spf, dstpath);
                        nrenc++;
                    }
                }
            }

            //
            // Arhivare OP
            //
            mw.TabProcesare.setCurrentFile($"Arhivare OP (Progres per folder)");
            mw.TabProcesare.setProgres(0, 0);
            int nrOPuri = 0;
            int opmax = 0;
            // A first pass counts the second-level folders under Extra.opPath to set the bar's
            // maximum. The second pass copies files from each of them, and the bar value is the
            // number of files copied so far.
            foreach (string fl in Directory.GetDirectories(Extra.opPath))
            {
                foreach (string fl2 in Directory.GetDirectories(fl))
                {
                    opmax++;
                }
            }
            foreach (string fl in Directory.GetDirectories(Extra.opPath))
            {
                mw.TabProcesare.setProgres(opmax, nrOPuri);
                foreach (string fl2 in Directory.GetDirectories(fl))
                {
                    var sFiles = System.IO.Directory.GetFiles(fl2, "*.*", System.IO.SearchOption.AllDirectories);
                    foreach (var spf in sFiles)
                    {
                        if (!existingR.Contains(spf))
                        {
                            existingR.Add(spf);
                            dstpath = Extra.arhivarePath + "\\10.OP\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(fl2) + "\\" + System.IO.Path.GetFileName(spf);
                            if (Extra.arhivarePath2 != "")
                            {
                                dstpath2 = Extra.arhivarePath2 + "\\10.OP\\" + System.IO.Path.GetFileName(fl) + "\\" + System.IO.Path.GetFileName(fl2) + "\\" + System.IO.Path.GetFileName(spf);
                                if (!File.Exists(dstpath2)) { Extra.CopyFile(spf, dstpath2); }
                            }
                            if (!System.IO.File.Exists(dstpath))
                            {
                                Extra.CopyFile(spf, dstpath);
                                nrOPuri++;
                            }
                        }
                    }
                }
            }

            // The list is written only after all copy steps, so an exception in any of them leaves
            // the file from the previous run unchanged.
            System.IO.File.WriteAllLines("arhivare_existing.txt", existingR);

            if (outGlob != "")
            {
                Extra.ev_log("Arhivare " + outGlob, true);
            }
            // pagina generala
            float[] cellWidths = new float[4] { 9, 50, 20, 20 };
            // The report goes to an Arhivare folder under the reports path and is named by the
            // current time. FileMode.Create overwrites a file of the same name but does not create
            // missing folders.
            string pdfpath = ($"{Extra.rapoartePath}\\Arhivare\\Raport_arhivare_{ DateTime.Now.ToString("ddMMyyyy_HHmmss") }.pdf");
            using (System.IO.FileStream stream = new System.IO.FileStream(pdfpath, System.IO.FileMode.Create))
            {
                Rectangle pageSize = iTextSharp.text.PageSize.GetRectangle("A4");
                // A4 is swapped to landscape by exchanging width and height, with a 90 degree
                // rotation.
                pageSize = pageSize.Rotate();

                // Margins are 10 points on each side. PdfWriter.GetInstance binds the writer to
                // the document before Open, so the content added later reaches the stream.
                using (iTextSharp.text.Document doc = new iTextSharp.text.Document(pageSize, 10, 10, 10, 10))
                {
                    PdfWriter.GetInstance(doc, stream);
                    if (!doc.IsOpen())
                    {
                        doc.NewPage();
                        doc.Open();
                    }

                    PdfDiv divExterior = new PdfDiv();
                    // A one-column outer table with a box border wraps the nested table at full
                    // page width.
                    PdfPTable tExterior = new PdfPTable(1);
                    tExterior.DefaultCell.Border = Rectangle.BOX;
                    tExterior.WidthPercentage = 100f;

                    // Custom made nested Table. Creation.
                    PdfPTable nested = new PdfPTable(cellWidths);
                    PdfPCell cellN = new PdfPCell();
                    cellN = new PdfPCell(new Phrase(0, "Nr."));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase(0, "Societate"));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase(0, "Declaratie"));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase(0, "Recipisa"));
                    nested.AddCell(cellN);
                    int nr = 1;
                    // One row for each company and type-period pair, in sorted order and numbered
                    // from 1. A side that was not seen shows "---" instead of the type-period key.
                    foreach (var fr in Firme)
                    {
                        foreach (var per in fr.Value)
                        {
                            cellN = new PdfPCell(new Phrase(0, nr.ToString()));
                            nested.AddCell(cellN);
                            nr++;
                            cellN = new PdfPCell(new Phrase(0, fr.Key));
                            nested.AddCell(cellN);
                            if (per.Value.Item1)
                                cellN = new PdfPCell(new Phrase(0, per.Key));
                            else
                                cellN = new PdfPCell(new Phrase(0, "---"));
                            nested.AddCell(cellN);
                            if (per.Value.Item2)
                                cellN = new PdfPCell(new Phrase(0, per.Key));
                            else
                                cellN = new PdfPCell(new Phrase(0, "---"));
                            nested.AddCell(cellN);
                        }
                    }
                    // The TOTAL row counts every file found at the start, including those listed
                    // as unprocessed.
                    cellN = new PdfPCell(new Phrase(""));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase("TOTAL"));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase(depuseFiles.Length.ToString()));
                    nested.AddCell(cellN);
                    cellN = new PdfPCell(new Phrase(recipiseFiles.Length.ToString()));
                    nested.AddCell(cellN);

                    tExterior.AddCell(nested);
                    divExterior.KeepTogether = true; // This is to keep the spaces title and total area together on the same page
                    divExterior.AddElement(new Paragraph($"Raport arhivare {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}", new Font(Font.TIMES_ROMAN, 16, Font.BOLD)));
                    divExterior.AddElement(new Paragraph("   "));
                    divExterior.AddElement(tExterior);
                    divExterior.AddElement(new Paragraph("   "));
                    divExterior.AddElement(new Paragraph($"Total declaratii: {depuseFiles.Length.ToString()}. Total recipise: {recipiseFiles.Length.ToString()}"));

                    // Each count line appears only when its step copied at least one file to the
                    // primary destination.
                    if (nrSPV > 0)
                    {
                        divExterior.AddElement(new Paragraph("   "));
                        divExterior.AddElement(new Paragraph($"Documente SPV arhivate: {nrSPV.ToString()}"));
                    }


                    if (nrOPuri > 0)
                    {
                        divExterior.AddElement(new Paragraph("   "));
                        divExterior.AddElement(new Paragraph($"OP arhivate: {nrOPuri.ToString()}"));
                    }

                    if (nrefdesc > 0)
                    {
                        divExterior.AddElement(new Paragraph("   "));
                        divExterior.AddElement(new Paragraph($"eFacturi descarcate (zip) arhivate: {nrefdesc.ToString()}"));
                    }


                    if (nrenc > 0)
                    {
                        divExterior.AddElement(new Paragraph("   "));
                        divExterior.AddElement(new Paragraph($"eFacturi incarcate arhivate: {nrenc.ToString()}"));
                    }

                    // Lists every file left in place, with its section prefix and reason.
                    if (neprocesate.Count > 0)
                    {
                        divExterior.AddElement(new Paragraph("   "));
                        divExterior.AddElement(new Paragraph($"Fisiere neprocesate: {neprocesate.Count.ToString()} : "));
                        foreach (string pf in neprocesate)
                        {
                            divExterior.AddElement(new Paragraph(pf));
                        }
                    }


                    divExterior.AddElement(new Paragraph("   "));
                    divExterior.AddElement(new Paragraph($"Documentele au fost arhivate in: {Extra.arhivarePath}"));
                    if (Extra.arhivarePath2 != "")
                    {
                        divExterior.AddElement(new Paragraph($"Documentele au fost arhivate si in: {Extra.arhivarePath2}"));
                    }
                    doc.Add(divExterior);


                    doc.Close();
                }
            }
            // Opens the finished report with the program associated with PDF files. It is reached
            // only after the document and the stream are closed, so the file is complete.
            System.Diagnostics.Process.Start(pdfpath);
        }

        /// <summary>
        /// Opens the primary destination in the shell and creates it first when it does not exist.
        /// If creating or opening a missing folder fails, the error is logged and a permissions
        /// hint is shown. An empty destination gives the same warning as the archive button.
        /// </summary>
        private void ButtonDeschide(object sender, RoutedEventArgs e)
        {
            // deschiderea directorului de arhivare selectat anterior
            if (lbArhivarePath.Text != "")
            {
                if (!Directory.Exists(lbArhivarePath.Text))
                {
                    try
                    {
                        Directory.CreateDirectory(lbArhivarePath.Text);
                        System.Diagnostics.Process.Start(lbArhivarePath.Text);
                    }
                    catch (Exception exos)
                    {
                        Extra.ev_log("Deschidere arhiva: " + exos.ToString(), true);
                        MessageBox.Show($"Nu s-a putut deschide/crea directorul {lbArhivarePath.Text}.\r\nVerificati permisiunile pe aceasta locatie.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    System.Diagnostics.Process.Start(lbArhivarePath.Text);
                }
            }
            else
            {
                MessageBox.Show("Nu ați ales o destinație de arhivare!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }

        /// <summary>
        /// Lets the user pick a new primary destination and saves it to the registry and to
        /// Extra.arhivarePath. When a destination is already set, the user must first confirm the
        /// change.
        /// </summary>
        private void ButtonSchimba(object sender, RoutedEventArgs e)
        {
            // schimbarea directorului de arhivare
            if (Extra.arhivarePath != "")
            {
                if (MessageBox.Show("Doriți să schimbați calea curentă de arhivare ?", "obdelix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
            }
            using (var selectPath = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = selectPath.ShowDialog();
                // The length limit rejects drive roots: D:\ has 3 characters and is refused, while
                // D:\A has 4 and is accepted.
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(selectPath.SelectedPath) && selectPath.SelectedPath.Length >= 4)
                {
                    // The shared static value and the label change together, so the next archive
                    // and its confirmation prompt use the new path.
                    Extra.arhivarePath = lbArhivarePath.Text = selectPath.SelectedPath;
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\obdelix", "arhivarePath", Extra.arhivarePath);
                }
                else
                {
                    // Cancelling the dialog changes nothing and shows no warning.
                    if(result == System.Windows.Forms.DialogResult.OK && selectPath.SelectedPath.Length < 4)
                    {
                        MessageBox.Show("Nu putem arhiva direct in Drive-ul ales, creati in acesta un folder de tipul 'Arhiva_obdeLix'");
                    } 
                }
            }
        }

        /// <summary>
        /// Saves the format text to the registry on every change, so each keystroke is written.
        /// </summary>
        private void TbArhivareFormat_TextChanged(object sender, TextChangedEventArgs e)
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\obdelix", "tbArhivareFormat", tbArhivareFormat.Text);
        }

        /// <summary>
        /// Picks the second destination. With no primary set, the user is asked whether to continue
        /// anyway. Any result other than a confirmed, non-blank selection offers to clear the
        /// second destination. An empty value turns off all second copies in doArhivare and the
        /// matching report line.
        /// </summary>
        private void ButonCale2(object sender, RoutedEventArgs e)
        {
            if (Extra.arhivarePath == "")
            {
                if (MessageBox.Show("Nu ați ales destinația principală!", "obdelix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
            }

            using (var selectPath = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = selectPath.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(selectPath.SelectedPath))
                {
                    Extra.arhivarePath2 = lbArhivarePath2.Text = selectPath.SelectedPath;
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\obdelix", "arhivarePath2", Extra.arhivarePath2);
                }
                else
                {
                    if (MessageBox.Show("Ati anulat selectia. Doriti sa stergeti complet destinatia 2 ?", "Stergere Destinatie 2", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Extra.arhivarePath2 = lbArhivarePath2.Text = "";
                        Registry.SetValue("HKEY_CURRENT_USER\\Software\\obdelix", "arhivarePath2", Extra.arhivarePath2);
                    }

                }
            }

        }
    }
}
