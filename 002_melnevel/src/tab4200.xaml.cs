/*
 * Runs a WPF tab that pulls report records from the appUrl web service and writes them to three
 * accounting targets: rows inserted straight into DBF tables under Extra.caleSaga through the
 * VFPOLEDB provider, an EPPlus workbook per key saved to Extra.caleCiel, and a sectioned text file
 * per key saved to Extra.caleMentor. BtnExport_Click checks the form, can download a preview, then
 * runs startExport on a background Task. startExport asks getRapoarteZ for the reports and sends
 * each one, by its type field, to importSaga, importCiel or importMentor. Each of those returns
 * one status line, collected in the ret field and shown by a continuation on the UI thread.
 * getSagaClients must run before importSaga, because it fills sagaPaths, sagaPathsCod and
 * sagaPathsOk; showProgress must run before a task starts, because it sets the mw field that the
 * worker code reads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Net;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using OfficeOpenXml;
using System.IO;
using System.Data.OleDb;

namespace melnevel
{
    public partial class tab4200 : UserControl
    {
        /// <summary>
        /// Main window, found through Window.GetWindow and set by showProgress, BtnExport_Click and
        /// the path buttons. Worker threads read mw.anulare and call TabProcesare's progress
        /// methods through it, so it must be assigned before any Task here starts.
        /// </summary>
        MainWindow mw;
        const string regPath = "HKEY_CURRENT_USER\\Software\\obdelix";
        /// <summary>
        /// Status lines, one per processed report. startExport fills the list and the
        /// BtnExport_Click continuation reads it to build the report window. Both methods replace
        /// it with a new list at the start of a run.
        /// </summary>
        List<string> ret = new List<string>();
        /// <summary>
        /// Flattened client list built by getSagaClients. Each record ends with $$$ and holds six
        /// ###-separated fields: firm fiscal code, client code, name, ANALITIC, client fiscal code
        /// and firm COD. It is emptied on cancel, so ButtonCase_Click then uploads nothing.
        /// </summary>
        string rows;
        /// <summary>
        /// Maps a firm's COD_FISCAL to its CALE subfolder under the base folder. importSaga uses it
        /// when the report carries no firm code.
        /// </summary>
        Dictionary<string, string> sagaPaths;
        /// <summary>
        /// The same CALE folders, keyed by the firm's COD column instead; importSaga prefers this
        /// map whenever cui_cod is non-blank.
        /// </summary>
        Dictionary<string, string> sagaPathsCod;
        /// <summary>
        /// CUI filter sent to getRapoarteZ: the cbCUI text, or, for SELECTIE, every chosen key
        /// followed by ###.
        /// </summary>
        string cui;
        string exportate;
        /// <summary>
        /// One workbook per dp[1]_dp[2] key for importCiel output. startExport creates each
        /// workbook with its header row and saves it after all reports are processed.
        /// </summary>
        Dictionary<string, ExcelPackage> pCiel = new Dictionary<string, ExcelPackage>();
        /// <summary>
        /// Next free worksheet row per pCiel key. It starts at 2, below the header, and grows by
        /// two for every rate line importCiel writes.
        /// </summary>
        Dictionary<string, int> xlsRow = new Dictionary<string, int>();
        /// <summary>
        /// True only when the last getSagaClients call in startExport succeeded. importSaga refuses
        /// to run without it, because its folder lookups need sagaPaths and sagaPathsCod.
        /// </summary>
        bool sagaPathsOk;

        /// <summary>
        /// Bubbling routed events with no handler in this class; an ancestor element must subscribe
        /// to them for anything to happen.
        /// </summary>
        public static readonly RoutedEvent Do4200 = EventManager.RegisterRoutedEvent("Do4200", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tab4200));
        public static readonly RoutedEvent Do4200F = EventManager.RegisterRoutedEvent("Do4200F", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tab4200));
        public static readonly RoutedEvent ReloadSettings = EventManager.RegisterRoutedEvent("ReloadSettings", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(tab4200));

        public tab4200()
        {
            InitializeComponent();

            // Checkbox states persist in the registry as the strings "1" and "0", written by
            // CbBackupContab_Click and CbPreview_Click. Any other value, including a missing one,
            // leaves the box unchecked.
            if ((string)Registry.GetValue(regPath, "cbBackupContab", "") == "1")
            {
                cbBackupContab.IsChecked = true;
            }
            if ((string)Registry.GetValue(regPath, "cbPreview", "") == "1")
            {
                cbPreview.IsChecked = true;
            }

            tbServerPort4200.Text = (string)Registry.GetValue(regPath, "4200port", "");
            lbSagaPath.Text = Extra.caleSaga;
            lbCielPath.Text = Extra.caleCiel;
            lbMentorPath.Text = Extra.caleMentor;
            cb4200SendMailAuth.Items.Add("Fără securizare");
            cb4200SendMailAuth.Items.Add("Autodetectare");
            cb4200SendMailAuth.Items.Add("SSL/TLS");
            cb4200SendMailAuth.Items.Add("STARTTLS");
            cb4200SendMailAuth.Items.Add("STARTTLS dacă există");
            // The stored DWORD is an index into the five security options added just above, so the
            // order of that list must stay in step with the index that ButtonDescarca_Click saves.
            cb4200SendMailAuth.SelectedIndex = (int)Registry.GetValue(regPath, "4200auth", 0);

            // Index 0 is a blank entry in cbLuna and cbAn, which BtnExport_Click treats as no
            // selection. The text of the chosen item is sent to the server as luna and an.
            cbLuna.Items.Add("");
            cbLuna.Items.Add("1");
            cbLuna.Items.Add("2");
            cbLuna.Items.Add("3");
            cbLuna.Items.Add("4");
            cbLuna.Items.Add("5");
            cbLuna.Items.Add("6");
            cbLuna.Items.Add("7");
            cbLuna.Items.Add("8");
            cbLuna.Items.Add("9");
            cbLuna.Items.Add("10");
            cbLuna.Items.Add("11");
            cbLuna.Items.Add("12");
            // cbZi starts with TOATE instead of a blank, so its index 0 is a valid choice and is
            // passed through as the zi value.
            cbZi.Items.Add("TOATE");
            for (int day = 1; day <= 31; day++)
            {
                cbZi.Items.Add(day.ToString());
            }
            cbAn.Items.Add("");
            // Adds the current year and the two before it, newest first. With yr starting at the
            // current year Y, the loop yields Y, Y-1 and Y-2, and stops when yr reaches Y-3.
            int yr = DateTime.Now.Year;
            while (yr > DateTime.Now.Year - 3)
            {
                cbAn.Items.Add(yr.ToString());
                yr--;
            }
        }

        /// <summary>
        /// Stores the folder picked in the dialog under folder4200, then raises ReloadSettings for
        /// whatever element handles it.
        /// </summary>
        void ButtonSchimbaSursa(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowDialog();
            Registry.SetValue(regPath, "folder4200", dialog.SelectedPath, RegistryValueKind.String);
            RoutedEventArgs r = new RoutedEventArgs(tab4200.ReloadSettings);
            RaiseEvent(r);
        }

        /// <summary>
        /// Writes the connection fields to the registry, then raises ReloadSettings before Do4200,
        /// so the settings event always reaches its handler first.
        /// </summary>
        void ButtonDescarca_Click(object sender, RoutedEventArgs e)
        {
            Registry.SetValue(regPath, "4200user", tbUser.Text, RegistryValueKind.String);
            Registry.SetValue(regPath, "4200server", tbServer.Text, RegistryValueKind.String);
            Registry.SetValue(regPath, "4200pass", Guid.NewGuid().ToString().Replace('-', 'r').Substring(0, 32) + Convert.ToBase64String(Encoding.ASCII.GetBytes(tbPass.Password)), RegistryValueKind.String);
            Registry.SetValue(regPath, "4200port", tbServerPort4200.Text, RegistryValueKind.String);
            Registry.SetValue(regPath, "4200auth", cb4200SendMailAuth.SelectedIndex, RegistryValueKind.DWord);
            RoutedEventArgs r = new RoutedEventArgs(tab4200.ReloadSettings);
            RaiseEvent(r);
            r = new RoutedEventArgs(tab4200.Do4200);
            RaiseEvent(r);
        }

        /// <summary>
        /// Only raises Do4200F; whichever ancestor handles it does the work.
        /// </summary>
        void ButtonFolder_Click(object sender, RoutedEventArgs e)
        {
            RoutedEventArgs r = new RoutedEventArgs(tab4200.Do4200F);
            RaiseEvent(r);
        }

        private void tbUser_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void TbPass_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Reads firme.dbf under bfpath to fill sagaPaths and sagaPathsCod. When withUpdate is true
        /// it also reads each firm's clienti.dbf into rows. It returns false with a warning when
        /// the file is missing, cannot be opened exclusively, or any query throws. It runs on a
        /// worker thread, so mw must already be set.
        /// </summary>
        bool getSagaClients(string bfpath, bool withUpdate)
        {
            // Clears any earlier cancel request; the loops below stop early if mw.anulare becomes
            // true during the run.
            mw.anulare = false;
            string firmePath = bfpath + "\\firme.dbf";

            if (!File.Exists(firmePath))
            {
                MessageBox.Show("Nu am putut citi clienții SAGA - nu exista firme.dbf ! Verificați calea setată și existența fișierelor.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else
            {
                try
                {
                    // Opening with FileShare.None fails if another process has firme.dbf open, so
                    // this probe stops the read before any query runs while the table is in use.
                    File.Open(firmePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                }
                catch (Exception)
                {
                    Extra.ev_log("getSagaClients eroare deschidere", false);
                    MessageBox.Show("Nu s-a putut deschide fisierul " + firmePath + " pentru citire/scriere!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            OleDbConnection havp2 = null;
            try
            {
                // The result fields are rebuilt on every call, so a call that fails part way
                // leaves only the entries read so far, never ones from an earlier call.
                rows = "";
                sagaPaths = new Dictionary<string, string>();
                sagaPathsCod = new Dictionary<string, string>();

                havp2 = new OleDbConnection("Provider=VFPOLEDB.1;Data Source=" + firmePath + ";Collating Sequence=machine;");
                havp2.Open();

                mw.TabProcesare.setCurrentFile("Citire firme SAGA...");
                mw.TabProcesare.setProgres(0, 0, 0, true);

                int total = 0, d = 0;
                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.Connection = havp2;
                    // STR returns the count as a space-padded string, which int.TryParse accepts.
                    // The total only scales the progress bar.
                    cmd.CommandText = "SELECT STR(COUNT(*)) AS cnt FROM FIRME.DBF";
                    OleDbDataReader r1 = cmd.ExecuteReader();
                    if (r1.Read())
                    {
                        if (r1.HasRows)
                        {
                            if (!int.TryParse(r1["cnt"] as string, out total))
                                throw new Exception("eroare citire total firme saga");
                        }
                    }
                }
                using (OleDbCommand cmd = new OleDbCommand())
                {
                    cmd.Connection = havp2;
                    cmd.CommandText = "SELECT * FROM FIRME.DBF";
                    using (OleDbDataReader r1 = cmd.ExecuteReader())
                    {
                        while (r1.Read())
                        {
                            if (mw.anulare) break;
                            string cod_fiscal = r1["COD_FISCAL"].ToString().Trim();
                            string cale = r1["CALE"].ToString();
                            string cod = r1["COD"].ToString().Trim();
                            // Both maps point at the same CALE folder. A repeated fiscal code or
                            // COD overwrites the earlier entry, so the last row read wins.
                            sagaPaths[cod_fiscal] = sagaPathsCod[cod] = cale;
                            mw.TabProcesare.setProgres(total, d, 0, true);

                            // Client lists are read only for the sync started by ButtonCase_Click;
                            // startExport passes false and needs only the folder maps.
                            if (withUpdate)
                            {
                                // Waits half a second per firm before reading its clients, so a
                                // sync takes at least total × 0.5 s; 40 firms add 20 seconds.
                                Thread.Sleep(500);
                                mw.TabProcesare.setCurrentFile("Citire firma " + cod_fiscal);
                                // A firm whose folder has no clienti.dbf contributes nothing and
                                // does not advance d, so the progress count can end below total.
                                string dbf = bfpath + "\\" + cale + "\\clienti.dbf";
                                if (File.Exists(dbf))
                                {
                                    using OleDbConnection havp = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + bfpath + "\\" + cale + "\\clienti.dbf;Collating Sequence=machine;");
                                    using (OleDbCommand cmdClienti = new OleDbCommand())
                                    {
                                        havp.Open();
                                        cmdClienti.Connection = havp;
                                        cmdClienti.CommandText = "SELECT * FROM clienti.dbf";
                                        using (OleDbDataReader r = cmdClienti.ExecuteReader())
                                        {
                                            while (r.Read())
                                            {
                                                if (mw.anulare) break;

                                                string client_cod = r["COD"].ToString().Trim();
                                                string client_den = r["DENUMIRE"].ToString().Trim();
                                                string client_an = r["ANALITIC"].ToString().Trim();
                                                string client_cui = r["COD_FISCAL"].ToString().Trim();
                                                // Example: firm X, client C1 named N with analytic A
                                                // and fiscal code F, and firm code K produce the
                                                // record X###C1###N###A###F###K$$$.
                                                rows += cod_fiscal + "###" + client_cod + "###" + client_den + "###" + client_an + "###" + client_cui + "###" + cod + "$$$";
                                            }
                                        }
                                        havp.Close();
                                        d++;
                                        mw.TabProcesare.setProgres(total, d, 0, true);
                                    }
                                }
                            }
                        }
                    }
                }
                havp2.Close();

                // A cancel discards the partial rows, so the caller's rows != "" test skips the
                // upload.
                if (mw.anulare)
                    rows = "";
            }
            catch (Exception e)
            {
                // On failure the connection is closed and false returned; rows is cleared only
                // when the failure followed a cancel.
                if (mw.anulare)
                    rows = "";
                if (havp2 != null)
                    havp2.Close();
                MessageBox.Show("A apărut o eroare la citea bazelor de date SAGA. Asigurați-vă că SAGA este închis și reîncercați.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                Extra.ev_log("getSagaClients " + e.ToString(), true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Can sync client lists to the appUrl importClientiSaga endpoint. Then, whatever the
        /// outcome of the sync, it fetches a login token and opens it in a Web dialog.
        /// </summary>
        private void ButtonCase_Click(object sender, RoutedEventArgs e)
        {
            bool syncSaga = false;
            if (cbSaga.IsChecked == true)
                syncSaga = true;
            // The checkbox is read once and then unchecked, so each sync has to be requested
            // again.
            cbSaga.IsChecked = false;
            string bPath = Extra.caleSaga;

            // Sets mw, which getSagaClients reads on the worker thread, and switches the UI to the
            // processing tab.
            showProgress();
            Task task1 = new Task(() =>
            {
                try
                {
                    NameValueCollection reqparm = new NameValueCollection();
                    WebClient wc2 = new WebClient();
                    wc2.Encoding = System.Text.Encoding.UTF8;
                    wc2.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    if (syncSaga)
                    {
                        try
                        {
                            bool citit = false;
                            // A base path of three characters or fewer, such as a bare drive root,
                            // counts as unset and skips the read.
                            if (bPath.Length > 3)
                            {
                                citit = getSagaClients(bPath, true);
                            }
                            // Uploads only after a successful read that produced at least one
                            // record; the whole rows string goes in a single data field.
                            if (citit && rows != "")
                            {
                                reqparm.Add("certUid", Extra.certUid);
                                reqparm.Add("data", rows);
                                wc2.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/importClientiSaga"), "POST", reqparm);
                            }
                        }
                        catch (Exception ex)
                        {
                            Extra.ev_log("Sincronizare clienti saga " + ex.ToString(), true);
                            MessageBox.Show("A apărut o eroare la sincronizarea clienților din SAGA.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch { }
            });
            // The continuation runs whether or not the task faulted. Its body is marshalled to the
            // UI thread, because it restores controls and shows a dialog.
            task1.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    hideProgress();
                    WebClient wc = new WebClient();
                    NameValueCollection reqparm = new NameValueCollection();
                    reqparm.Add("certUid", Extra.certUid);
                    // The token request runs synchronously on the UI thread, and the response
                    // bytes are decoded as ASCII.
                    string token = Encoding.ASCII.GetString(wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/token"), "POST", reqparm));

                    // Only a 32-character response counts as a token; any other reply skips the
                    // Web window without a message.
                    if (token.Length == 32)
                    {
                        Web w = new Web((string)Application.Current.FindResource("appUrl") + "/tlogin?t=" + token + "&s=a4200g");
                        w.ShowDialog();
                    }
                }));
            });
            task1.Start();
        }

        private void CbBackupContab_Click(object sender, RoutedEventArgs e)
        {
            if (cbBackupContab.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbBackupContab", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbBackupContab", "0", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Worker-thread body of an export. It refreshes the folder maps and asks getRapoarteZ for
        /// the reports that match the form. It sends each report to importSaga, importCiel or
        /// importMentor by its type field, then writes the grouped text files and workbooks. An
        /// exception ends the run with a message and a log entry; the import methods already turn
        /// their own failures into status lines.
        /// </summary>
        void startExport(bool reexport, string bfpath, string nrStartCiel, string sufixCiel)
        {
            // Whichever of the two culture assignments below wins, the thread ends up using '.' as
            // its decimal separator. Convert.ToSingle on the XML values, Convert.ToDecimal on
            // strings and float.ToString in the text files therefore read and write values like
            // 12.50.
            var bkcInfo = new CultureInfo(Thread.CurrentThread.CurrentCulture.Name);
            System.Globalization.CultureInfo.CurrentCulture = new CultureInfo("en-US", false);
            if (bkcInfo.NumberFormat.NumberDecimalSeparator != ".")
            {
                bkcInfo.NumberFormat.NumberDecimalSeparator = ".";
                bkcInfo.NumberFormat.NumberGroupSeparator = ",";
                Thread.CurrentThread.CurrentCulture = bkcInfo;
            }
            // The status list and exportate both start empty for each run.
            ret = new List<string>();
            exportate = "";
            string luna = "", an = "";

            try
            {
                sagaPathsOk = false;
                // Without a usable base folder, sagaPathsOk stays false, and every type 1 or 3
                // report gets importSaga's early path message instead of a database write.
                if (bfpath.Length > 3)
                {
                    sagaPathsOk = getSagaClients(bfpath, false);
                }

                mw.TabProcesare.setCurrentFile("Pornire export...");
                // Resets the selection dictionary. BtnExport_Click has already copied its keys
                // into cui, so the filter sent below is not affected.
                mw.listaSpv.listaCereri = new Dictionary<string, string>();
                NameValueCollection reqparm = new NameValueCollection();
                WebClient wc = new WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                reqparm.Add("certUid", Extra.certUid);
                if (reexport)
                    reqparm.Add("reexport", "1");
                else
                    reqparm.Add("reexport", "0");

                // WPF controls belong to the UI thread, so the form values are read through
                // Dispatcher.Invoke. an and luna are also kept for the text-file headers built
                // later.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    an = cbAn.Items.GetItemAt(cbAn.SelectedIndex).ToString();
                    luna = cbLuna.Items.GetItemAt(cbLuna.SelectedIndex).ToString();
                    reqparm.Add("validare", cbValidat.SelectedIndex.ToString());
                    reqparm.Add("zi", cbZi.Items.GetItemAt(cbZi.SelectedIndex).ToString());
                    reqparm.Add("luna", luna);
                    reqparm.Add("an", an);
                    reqparm.Add("cui", cui);
                    reqparm.Add("nui", tbNui.Text);
                }));

                // The response is decoded as ASCII and split into reports by $$$ and into fields
                // by ###. An empty reply skips all output.
                string raspuns = Encoding.ASCII.GetString(wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/getRapoarteZ/1"), "POST", reqparm));

                var ginv = new Dictionary<string, string>();
                var gfacturi = new Dictionary<string, string>();
                var gCont = new Dictionary<string, int>();
                pCiel = new Dictionary<string, ExcelPackage>();
                xlsRow = new Dictionary<string, int>();
                if (raspuns.Length > 0)
                {
                    string[] rapoarte = raspuns.Split(new string[] { "$$$" }, StringSplitOptions.None);
                    mw.TabProcesare.setProgres(rapoarte.Length, 0, 0, true);
                    int rcnt = 0;

                    long nrCrt = 0;
                    // A non-numeric or empty start number leaves nrCrt at 0. importCiel then
                    // leaves its number column blank, and the increment below never fires.
                    long.TryParse(nrStartCiel, out nrCrt);

                    foreach (string item in rapoarte)
                    {
                        string[] dp = item.Split(new string[] { "###" }, StringSplitOptions.None);
                        // Only items with exactly six fields are processed: dp[0] id, dp[1] cui,
                        // dp[2] second half of the grouping key, dp[3] escaped XML, dp[4] type and
                        // dp[5] firm code. Other items, such as the empty piece after a trailing
                        // $$$, are skipped and do not advance rcnt.
                        if (dp.Length == 6)
                        {
                            // Types 1 and 3 both go to importSaga; type 3 sets isPS, which
                            // switches the column sets it writes.
                            if (dp[4] == "1")
                            {
                                ret.Add(importSaga(dp[0], dp[1], dp[3], dp[5], false));
                            }
                            if (dp[4] == "3")
                            {
                                ret.Add(importSaga(dp[0], dp[1], dp[3], dp[5], true));
                            }
                            // Type 4 reports with the same dp[1]_dp[2] key share one workbook. The
                            // first such report creates it and writes the 43 header titles into
                            // row 1.
                            if (dp[4] == "4")
                            {
                                string chei = dp[1] + "_" + dp[2];
                                if (!pCiel.ContainsKey(chei))
                                {
                                    pCiel[chei] = new ExcelPackage();
                                    ExcelWorksheet wsInv = pCiel[chei].Workbook.Worksheets.Add("obdelix");
                                    xlsRow[chei] = 1;
                                    string[] coloane = new string[] {
                                        "Nr. inreg.",
                                        "Tip inregistrare",
                                        "Jurnal",
                                        "Data",
                                        "Data scadenta",
                                        "Numar document",
                                        "Cont debit simbol",
                                        "Cont debit titlu",
                                        "Cont credit simbol",
                                        "Cont credit titlu",
                                        "Explicatie",
                                        "Valoare",
                                        "Cod Partener",
                                        "Partener CIF",
                                        "Partener Nume",
                                        "Partener Rezidenta",
                                        "Partener Judet",
                                        "Partener Cont",
                                        "Angajat CNP",
                                        "Angajat Nume",
                                        "Angajat Cont",
                                        "Optiune TVA",
                                        "Cota TVA",
                                        "Moneda",
                                        "Curs",
                                        "Valoare deviza",
                                        "Stornare - Nr. inreg.",
                                        "Incasari/plati",
                                        "Diferente curs",
                                        "TVA la incasare",
                                        "Colectare/Deducere TVA",
                                        "Efect de incasat/platit",
                                        "Banca efect",
                                        "Centre de cost",
                                        "Informatii export",
                                        "Punct de lucru",
                                        "Deductibilitate",
                                        "Reevaluare",
                                        "Factura simplificata",
                                        "Borderou de achizitie",
                                        "Carnet prod. Agricole",
                                        "Contract",
                                        "Document stornat"
                                    };
                                    for (int col = 0; col < coloane.Length; col++)
                                    {
                                        wsInv.Cells[xlsRow[chei], col + 1].Value = coloane[col];
                                    }
                                    xlsRow[chei] = 2;
                                }
                                // All rows from one report carry the same nrCrt, and the counter
                                // then moves on, even for a report that wrote no rows. With a
                                // start number of 100, the first report's rows get 100 and the
                                // next report's rows get 101.
                                ret.Add(importCiel(dp[0], dp[1], dp[3], ref nrCrt, sufixCiel));
                                if (nrCrt > 0)
                                    nrCrt++;
                            }
                            // Type 2 reports are grouped per key into one text file. The first
                            // report writes the [InfoPachet] header with an and luna, and gCont
                            // numbers the Monetar sections 1, 2, 3 in the order the reports
                            // arrive.
                            if (dp[4] == "2")
                            {
                                string chei = dp[1] + "_" + dp[2];
                                if (!ginv.ContainsKey(chei))
                                {
                                    ginv[chei] = "[InfoPachet]\r\n";
                                    ginv[chei] += "AnLucru=" + an + "\r\n";
                                    ginv[chei] += "LunaLucru=" + luna + "\r\n";
                                    ginv[chei] += "TipDocument=MONETAR\r\n";
                                    gfacturi[chei] = "";
                                    gCont[chei] = 1;
                                    // The status line goes to ret and the section text is appended
                                    // to the key's gfacturi entry.
                                    KeyValuePair<string, string> rez = importMentor(dp[0], dp[1], dp[3], gCont[chei]);
                                    gfacturi[chei] += rez.Value;
                                    ret.Add(rez.Key);
                                }
                                else
                                {
                                    // gCont counts every report for the key, including ones whose
                                    // importMentor call returned empty content, and that count is
                                    // written as TotalMonetare.
                                    gCont[chei]++;
                                    KeyValuePair<string, string> rez = importMentor(dp[0], dp[1], dp[3], gCont[chei]);
                                    gfacturi[chei] += rez.Value;
                                    ret.Add(rez.Key);
                                }
                            }
                            rcnt++;
                            mw.TabProcesare.setProgres(rapoarte.Length, rcnt, 0, true);
                        }
                    }

                    string exportPath = "";
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        exportPath = Extra.caleMentor;
                    }));
                    // The stamp has minute resolution. Two runs in the same minute for the same
                    // key produce the same file name, and StreamWriter with append false
                    // overwrites the earlier file.
                    string dataExport = DateTime.Now.ToString("dd_MM_yyyy_HH_mm");
                    foreach (KeyValuePair<string, string> kv in ginv)
                    {
                        // The name is Extra.getCuiName for the CUI before the first underscore,
                        // then the key, then the stamp; key 123_ABC gives
                        // <name>_123_ABC_<stamp>.txt.
                        string numeFisier = Extra.getCuiName(kv.Key.Split(new char[] { '_' })[0], "") + "_" + kv.Key + "_" + dataExport + ".txt";
                        StreamWriter sw = new StreamWriter(exportPath + "\\" + numeFisier, false);
                        sw.Write(kv.Value);
                        // TotalMonetare is written after the header lines and before the joined
                        // sections.
                        sw.Write("TotalMonetare=" + gCont[kv.Key].ToString() + "\r\n");
                        sw.Write(gfacturi[kv.Key] + "\r\n");
                        sw.Close();
                    }

                    string exportCielPath = "";
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        exportCielPath = Extra.caleCiel;
                    }));
                    // Each workbook is saved to the caleCiel folder as <key>_<stamp>.xlsx. The
                    // stamp is taken again for each file, so files saved across a minute boundary
                    // can carry different stamps.
                    foreach (var kv in pCiel)
                    {
                        kv.Value.SaveAs(new FileInfo(exportCielPath + "\\" + kv.Key + "_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm") + ".xlsx"));
                    }
                    if (exportate != "")
                    {
                        exportate += "0";
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("A apărut o eroare la generare exportului. Dacă problema persistă, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                Extra.ev_log("Eroare export saga " + e.ToString(), true);
            }
        }

        /// <summary>
        /// Checks the form and resolves the CUI filter. It then runs the export on a Task, after an
        /// optional preview and confirmation, and shows the collected status lines in a Raport
        /// window.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the blank entry of each combo box. A CUI choice is required unless a NUI
            // is typed in tbNui.
            if (cbLuna.SelectedIndex == 0 || cbAn.SelectedIndex == 0 || cbValidat.SelectedIndex == 0 || (cbCUI.SelectedIndex == 0 && tbNui.Text.Length == 0))
            {
                MessageBox.Show("Pentru export este obligatoriu sa alegeti validarea,luna, anul si CUI-urile clientilor pentru care se doreste exportul sau un anumit NUI. ", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            mw = Window.GetWindow(this) as MainWindow;
            cui = cbCUI.Text;
            // SELECTIE opens the selection dialog, filled with every known CUI and every
            // responsible person. After it closes, the chosen CUIs are read back from
            // mw.listaSpv.listaCereri and joined with ###, so keys A and B become A###B###.
            if (cui == "SELECTIE")
            {
                SelectieCUI sel = new SelectieCUI(mw);
                foreach (KeyValuePair<string, Extra.CuiInfo> c in Extra.cuiNuiInfo.cuiInfo)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = c.Key + " - " + c.Value.denumire;
                    lbi.Tag = c.Key;
                    sel.srcAvailable.Add(lbi);
                }
                foreach (KeyValuePair<string, List<string>> owner in Extra.responsabilCui)
                {
                    ListBoxItem lbi = new ListBoxItem();
                    lbi.Content = owner.Key;
                    sel.lbRespSrc.Items.Add(lbi);
                }
                sel.ShowDialog();
                cui = "";
                foreach (KeyValuePair<string, string> scui in mw.listaSpv.listaCereri)
                {
                    cui += scui.Key + "###";
                }
                // An empty selection stops here, before any progress UI or task starts.
                if (mw.listaSpv.listaCereri.Count == 0)
                {
                    MessageBox.Show("Nu ați selectat nici un CUI!", "obdelix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            bool reexport = false;
            if (cbReexportCase.IsChecked == true)
            {
                reexport = true;
            }
            // The report document starts here with a timestamped title; the continuation adds the
            // status lines and the closing line.
            FlowDocument rap = new FlowDocument();
            Paragraph reportForm;
            reportForm = new Paragraph(new Bold(new Run("Raport 'Export NUI spre aplicații contabilitate' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            reportForm.FontSize = 14;
            reportForm.Margin = new Thickness(1, 4, 1, 4);
            rap.Blocks.Add(reportForm);

            showProgress();
            // Control values are copied into locals, because the task body runs off the UI thread
            // and cannot read the controls directly.
            string bPath = Extra.caleSaga;
            bool withSim = cbPreview.IsChecked == true;
            string nsc = nrStartCiel.Text;
            string sufixCiel = sufix.Text;
            ret = new List<string>();
            Task task1 = new Task(() =>
            {
                // With preview on, the same form values go to simulareExport.xls. The reply is
                // saved under rapoartePath\Previzualizari and opened through the shell, and the
                // export runs only if the user answers Yes.
                if (withSim)
                {
                    NameValueCollection reqparm = new NameValueCollection();
                    WebClient wc = new WebClient();
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    reqparm.Add("certUid", Extra.certUid);
                    if (reexport)
                        reqparm.Add("reexport", "1");
                    else
                        reqparm.Add("reexport", "0");
                    string luna = "", an = "";
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        an = cbAn.Items.GetItemAt(cbAn.SelectedIndex).ToString();
                        luna = cbLuna.Items.GetItemAt(cbLuna.SelectedIndex).ToString();
                        reqparm.Add("validare", cbValidat.SelectedIndex.ToString());
                        reqparm.Add("zi", cbZi.Items.GetItemAt(cbZi.SelectedIndex).ToString());
                        reqparm.Add("luna", luna);
                        reqparm.Add("an", an);
                        reqparm.Add("cui", cui);
                        reqparm.Add("nui", tbNui.Text);
                    }));

                    // This request runs outside startExport's try block, so an exception here
                    // faults the task and is reported by the continuation.
                    byte[] response = wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/simulareExport.xls"), "POST", reqparm);
                    string filePath = Extra.rapoartePath + "\\Previzualizari\\export_a4200_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm") + ".xls";
                    File.WriteAllBytes(filePath, response);
                    Process.Start(filePath);
                    MessageBoxResult r = MessageBox.Show("Confirmați pornirea importului după ce ați verificat previzualizarea?", "Confirm import", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (r == MessageBoxResult.Yes)
                    {
                        startExport(reexport, bPath, nsc, sufixCiel);
                    }
                }
                else
                {
                    startExport(reexport, bPath, nsc, sufixCiel);
                }
            });
            // Back on the UI thread, it restores the tabs and reports a faulted task. It then
            // lists whatever ret holds: every line for a finished run, possibly none after a
            // fault.
            task1.ContinueWith((_) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    hideProgress();
                    if (_.IsFaulted)
                    {
                        Extra.ev_log("Eroare previzualizare export " + _.Exception.ToString(), true);
                        MessageBox.Show("A apărut o eroare la previzualizarea exportului. Dacă problema persistă, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // afișare raport
                    foreach (string p in ret)
                    {
                        reportForm = new Paragraph(new Run(p));
                        reportForm.FontSize = 14;
                        reportForm.Margin = new Thickness(7, 2, 7, 7);
                        rap.Blocks.Add(reportForm);
                    }
                    reportForm = new Paragraph(new Bold(new Run("Sfârșit - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                    reportForm.FontSize = 14;
                    reportForm.Margin = new Thickness(1, 3, 1, 2);
                    rap.Blocks.Add(reportForm);

                    // The Raport window shows the assembled document modally, so the click
                    // handler's work ends only when the user closes it.
                    Raport r = new Raport(false, "", false, "");
                    r.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    r.setRap(rap);
                    r.ShowDialog();
                }));
            });
            task1.Start();
        }

        /// <summary>
        /// Returns the highest value of column col in the DBF at path, querying the table by its
        /// file name. It throws when the result is not an integer string, which makes importSaga
        /// stop with its error line.
        /// </summary>
        int maxVal(string col, string path)
        {
            int ret = 0;
            using OleDbConnection hdfGen = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + path + ";Collating Sequence=general;");
            hdfGen.Open();
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Connection = hdfGen;
                cmd.CommandText = "SELECT STR(MAX(" + col + ")) AS MX FROM " + Path.GetFileName(path);
                OleDbDataReader r = cmd.ExecuteReader();
                r.Read();
                // STR pads the number with spaces, which int.TryParse accepts.
                if (!int.TryParse(r["MX"] as string, out ret))
                    throw new Exception("eroare conversie max(" + col + ") = " + (r["MX"] as string));
            }
            hdfGen.Close();
            return ret;
        }

        /// <summary>
        /// Adds one report's rate lines to the pCiel worksheet for its key and returns a status
        /// line. Each kept rate writes two rows, both debiting cont_casa: a net revenue row
        /// credited to the rate's code and a TVA row credited to 4427. A missing NUI, incomplete
        /// settings or a rate without a code ends the method early with a message instead.
        /// </summary>
        private string importCiel(string id, string cui, string _xml, ref long nrCrt, string sufix)
        {
            string ret = "Export CIEL pentru CUI " + cui;
            try
            {
                string calecp = "";
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    calecp = Extra.caleCiel;
                }));
                // Creates the caleCiel folder if needed; startExport saves the workbook into it
                // later.
                if (!Directory.Exists(calecp)) Directory.CreateDirectory(calecp);

                string ciel_cod = "";
                XmlDocument doc = new XmlDocument();
                // The XML arrives escaped. Regex.Unescape restores it before parsing, and the
                // first node is the report element whose attributes drive everything below.
                doc.LoadXml(Regex.Unescape(_xml));
                XmlNode xn = doc.FirstChild;
                // idR layout as this code reads it: characters 0–9 are the NUI code, 10–13 the
                // year, 14–15 the month and 16–17 the day. Characters 10–23 are the date text
                // shown in the status line, and 24–27 the document number.
                ciel_cod = xn.Attributes["idR"].Value.ToString().Substring(0, 10);
                // chei must match the key startExport built from dp[1]_dp[2]. If dp[2] differs
                // from these ten characters, the pCiel lookup below throws and the catch returns
                // the export-error line.
                string chei = cui + "_" + ciel_cod;
                ret += ", NUI " + ciel_cod + ", data " + xn.Attributes["idR"].Value.ToString().Substring(10, 14) + ". ";
                mw.TabProcesare.setCurrentFile("CUI " + cui + ", NUI " + ciel_cod + " /  Luna " + xn.Attributes["idR"].Value.ToString().Substring(14, 2) + " Zi " + xn.Attributes["idR"].Value.ToString().Substring(16, 2));

                DateTime dataz = new DateTime(Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(10, 4)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(14, 2)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(16, 2)));

                WebClient wc = new WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                NameValueCollection reqparm = new NameValueCollection();
                reqparm.Add("certUid", Extra.certUid);
                // getNuiInfo returns ###-separated settings. This method reads the first ten as
                // four rate codes, the cash account, four rate accounts and cod_val.
                string raspuns = Encoding.UTF8.GetString(wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/getNuiInfo/" + cui + "/" + ciel_cod), "POST", reqparm));

                if (raspuns.Length == 0)
                {
                    ret += " NUI nu a fost gasit in baza de date!";
                    return ret;
                }
                string[] sp = raspuns.Split(new string[] { "###" }, StringSplitOptions.None);
                if (sp.Length < 10)
                {
                    ret += " NUI nu are informatiile de export completate!";
                    return ret;
                }
                string casa_rate_19 = sp[0];
                string casa_rate_9 = sp[1];
                string casa_rate_5 = sp[2];
                string casa_rate_0 = sp[3];
                string cont_casa = sp[4];
                string cont_rate_19 = sp[5];
                string cont_rate_9 = sp[6];
                string cont_rate_5 = sp[7];
                string cont_rate_0 = sp[8];
                string cod_val = sp[9];

                int nrb = Convert.ToInt32(xn.Attributes["nrB"].Value);
                string doc_nr = xn.Attributes["idR"].Value.ToString().Substring(24, 4);
                string doc_ser = "Z" + doc_nr;

                //verificare toate coduri ciel exista
                int ky = 0;
                // Every rate node is checked before anything is written, so a report with one
                // unmapped rate leaves the worksheet untouched. ky ends as the count of coteZ and
                // set nodes.
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (node.Name == "coteZ" || node.Name == "set")
                    {
                        string curCod = "";
                        string tva = "";
                        // Rates are mapped only for reports whose XML starts with <rB. For any
                        // other prefix a coteZ node keeps an empty code, and the method returns
                        // the missing-code message.
                        if (node.Name == "coteZ" && _xml.StartsWith("<rB"))
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = casa_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = casa_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = casa_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = casa_rate_0; }
                        }
                        // Each set node is booked at rate 0 with casa_rate_0.
                        if (node.Name == "set") { tva = "0"; curCod = casa_rate_0; }
                        if (curCod.Trim().Length == 0)
                        {
                            ret = ret + " NUI nu are cod Ciel pentru cota " + tva;
                            return ret;
                        }
                        else ky++;
                    }
                }

                //ant_cas - tot casa
                float ant_cas = 0;
                // The report total comes from totB for <rB reports and from valB for <rT reports;
                // with neither prefix it stays 0.
                if (_xml.StartsWith("<rB")) { ant_cas = Convert.ToSingle(xn.Attributes["totB"].Value); }
                if (_xml.StartsWith("<rT")) { ant_cas = Convert.ToSingle(xn.Attributes["valB"].Value); }
                float ant_tva = Convert.ToSingle(xn.Attributes["totTva"].Value);

                float wbanca = 0, wcard = 0;
                // The worksheet was created by startExport under this same key; importCiel only
                // adds rows to it.
                ExcelWorksheet wsInv = pCiel[chei].Workbook.Worksheets["obdelix"];

                // sufix is a by-value copy, so adding the underscore here does not change the
                // caller's value for the next report.
                if (sufix != "")
                {
                    sufix = "_" + sufix;
                }
                foreach (XmlNode node in xn.ChildNodes)
                {
                    // When ky is 0, the first child node of any name is used to write one rate-0
                    // pair for the whole total, and the loop then stops. Otherwise only coteZ and
                    // set nodes write rows, and pl nodes feed the sums further down.
                    if (ky == 0 || node.Name == "coteZ" || node.Name == "set")
                    {
                        string curCod = "";
                        string tva = "0";
                        float curVal = 0;
                        float curTva = 0;

                        if (node.Name == "coteZ" && _xml.StartsWith("<rB"))
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = casa_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = casa_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = casa_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = casa_rate_0; }
                            curVal = Convert.ToSingle(node.Attributes["valOp"].Value);
                            // A rate with valOp 0 writes nothing.
                            if (curVal == 0) continue;
                            curTva = Convert.ToSingle(node.Attributes["tva"].Value);
                        }
                        if (node.Name == "set")
                        {
                            curCod = casa_rate_0;
                            curVal = Convert.ToSingle(node.Attributes["totSet"].Value);
                            curTva = 0;
                        }
                        if (ky == 0)
                        {
                            curCod = casa_rate_0;
                            curVal = ant_cas;
                            curTva = 0;
                        }
                        // Lines with a zero net amount are skipped. A coteZ node with cota 19,
                        // valOp 119 and tva 19 gives a revenue row of 100 and a TVA row of 19.
                        if (curVal - curTva == 0) continue;

                        // The period runs from the first to the last day of the report month and
                        // is followed by -CielStd and the optional suffix. For a 30-day month it
                        // ends in 30, and it goes into the Informatii export column.
                        string perioada = dataz.ToString("yyyyMM") + "01-" + dataz.ToString("yyyyMM") + DateTime.DaysInMonth(dataz.Year, dataz.Month).ToString() + "-CielStd" + sufix;

                        // The 43 values line up with the header titles. The number column gets an
                        // empty string when nrCrt is 0, and the tva text is converted to an int
                        // for Cota TVA, so "09" becomes 9.
                        object[] randVenit = new object[] {
                            nrCrt > 0 ? (object)nrCrt : "",
                            "Bon fiscal vanzare",
                            "RC",
                            dataz.ToString("yyyyMMdd"),
                            dataz.ToString("yyyyMMdd"),
                            doc_ser,
                            cont_casa,
                            "Casa",
                            curCod,
                            "Venituri din vanzarea de marfuri - TVA " + tva + "%",
                            doc_ser + "(" + ciel_cod + ")",
                            Math.Round((double)(curVal - curTva), 2),
                            "", "", "", "", "", "", "", "", "",
                            "Taxabile",
                            Convert.ToInt32(tva),
                            "RON",
                            1,
                            "", "", "", "",
                            0,
                            "", "", "", "",
                            perioada,
                            "", "", "",
                            0, 0, 0, 0, 0
                        };
                        for (int col = 0; col < randVenit.Length; col++)
                        {
                            wsInv.Cells[xlsRow[chei], col + 1].Value = randVenit[col];
                        }
                        xlsRow[chei]++;

                        // The TVA row repeats the document fields, credits 4427 with the rounded
                        // curTva and leaves the period column empty.
                        object[] randTva = new object[] {
                            nrCrt > 0 ? (object)nrCrt : "",
                            "Bon fiscal vanzare",
                            "RC",
                            dataz.ToString("yyyyMMdd"),
                            dataz.ToString("yyyyMMdd"),
                            doc_ser,
                            cont_casa,
                            "Casa",
                            "4427",
                            "TVA colectata",
                            doc_ser + "(" + ciel_cod + ")",
                            Math.Round((double)curTva, 2),
                            "", "", "", "", "", "", "", "", "",
                            "Taxabile",
                            Convert.ToInt32(tva),
                            "RON",
                            1,
                            "", "", "", "",
                            0,
                            "", "", "", "",
                            "",
                            "", "", "",
                            0, 0, 0, 0, 0
                        };
                        for (int col = 0; col < randTva.Length; col++)
                        {
                            wsInv.Cells[xlsRow[chei], col + 1].Value = randTva[col];
                        }
                        xlsRow[chei]++;

                        // With no rate nodes, only the single whole-total pair is written.
                        if (ky == 0) break;
                    }
                    if (node.Name == "pl")
                    {
                        string metoda = node.Attributes["tipP"].Value;
                        string factv = node.Attributes["valPl"].Value;
                        if (metoda == "1") { wbanca = wbanca + Convert.ToSingle(factv); }
                        if (metoda == "5") { wcard = wcard + Convert.ToSingle(factv); }
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                ret = ret + "EROARE EXPORT!";
                Extra.ev_log("importCiel " + e.ToString(), true);
                return ret;
            }
        }

        /// <summary>
        /// Books one report straight into the firm's DBF tables. It writes an IESIRI header, one
        /// IES_DET line per rate, REGISTRU entries, and a NOTE_FACTURI link per payment. It then
        /// moves SOCIET's ID_NUMAR past the ids used and confirms the export to appUrl; isPS
        /// switches to the alternate column sets. An exception after writing has begun leaves the
        /// rows already inserted and returns the line that asks for a manual check.
        /// </summary>
        private string importSaga(string id, string cui, string _xml, string cui_cod, bool isPS)
        {
            string saga_cod = "", ret = "Import SAGA pentru CUI " + cui;
            // Needs the maps from a successful getSagaClients call earlier in the same startExport
            // run.
            if (!sagaPathsOk)
            {
                ret += " Nu am cale Saga corecta.";
                return ret;
            }
            XmlNode xn;
            DateTime dataz;
            WebClient wc;
            NameValueCollection reqparm;
            string raspuns, iesiriPath = "", regDbf = "", societDbf = "", noteFacturi = "", iesDetPath = "";
            OleDbConnection g1 = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Regex.Unescape(_xml));
                xn = doc.FirstChild;
                saga_cod = xn.Attributes["idR"].Value.ToString().Substring(0, 10);
                ret = ret + ", NUI " + saga_cod + ", data " + xn.Attributes["idR"].Value.ToString().Substring(10, 14) + ". ";
                mw.TabProcesare.setCurrentFile("CUI " + cui + ", NUI " + saga_cod + " /  Luna " + xn.Attributes["idR"].Value.ToString().Substring(14, 2) + " Zi " + xn.Attributes["idR"].Value.ToString().Substring(16, 2));

                dataz = new DateTime(Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(10, 4)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(14, 2)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(16, 2)));

                wc = new WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                reqparm = new NameValueCollection();
                reqparm.Add("certUid", Extra.certUid);
                // The firm code is appended to the getNuiInfo path. Fields 1–14 of the reply are
                // used here; field 0 is not read.
                raspuns = Encoding.UTF8.GetString(wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/getNuiInfo/" + cui + "/" + saga_cod + "/" + cui_cod), "POST", reqparm));

                if (raspuns.Length == 0)
                {
                    ret = ret + " NUI nu a fost gasit in baza de date!";
                    return ret;
                }
                string[] sp = raspuns.Split(new string[] { "###" }, StringSplitOptions.None);
                if (sp.Length < 15)
                {
                    ret = ret + " NUI nu are informatiile de export completate!";
                    return ret;
                }
                string import_banca = sp[1];
                string cont_rate_19 = sp[2];
                string cont_rate_9 = sp[3];
                string cont_rate_5 = sp[4];
                string cont_rate_0 = sp[5];
                string cont_casa = sp[6];
                string cont_banca = sp[7];
                string cont_card = sp[8];
                string cont_tichet_valoric = sp[9];
                string cont_voucher = sp[10];
                string cont_tichet_masa = sp[11];
                string cod_client = sp[12];
                string cont_client = sp[13];
                string den_client = sp[14];
                int ky = 0;
                // Every payment account and all client fields must be filled. An empty rate
                // account is rejected below only if the report actually has that rate.
                if (cont_casa == "" ||
                    cont_banca == "" ||
                    cont_card == "" ||
                    cont_tichet_valoric == "" ||
                    cont_voucher == "" ||
                    cont_tichet_masa == "" ||
                    cont_client == "" ||
                    cod_client == "" ||
                    den_client == "")
                {
                    ret = ret + " NUI nu are informatiile de export completate!";
                    return ret;
                }
                // Checks rates before any write: each coteZ node must map to a non-blank account.
                // ky becomes the count of coteZ nodes only; unlike importCiel, set nodes are not
                // counted here.
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (node.Name == "coteZ")
                    {
                        string curCod = "";
                        string tva = "";
                        if (node.Name == "coteZ")
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = cont_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = cont_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = cont_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = cont_rate_0; }
                        }
                        if (curCod.Trim().Length == 0)
                        {
                            ret = ret + " Nu am cont completat pentru cota " + tva;
                            return ret;
                        }
                        else ky++;
                    }
                }
                // With no coteZ nodes the whole total is booked at rate 0, so that account is
                // required.
                if (ky == 0 && cont_rate_0.Trim().Length == 0)
                {
                    ret += " Nu am cont completat pentru cota 0";
                    return ret;
                }

                int nrb = Convert.ToInt32(xn.Attributes["nrB"].Value);
                string doc_nr = xn.Attributes["idR"].Value.ToString().Substring(24, 4);
                string doc_ser = "Z" + doc_nr;

                //ant_cas - tot casa
                float ant_cas = 0;
                if (_xml.StartsWith("<rB"))
                {
                    ant_cas = Convert.ToSingle(xn.Attributes["totB"].Value);
                }
                if (_xml.StartsWith("<rT"))
                {
                    ant_cas = Convert.ToSingle(xn.Attributes["valB"].Value);
                }
                float ant_tva = Convert.ToSingle(xn.Attributes["totTva"].Value);
                // Net base for the IESIRI header and for the PS TVA split; a total of 119 with TVA
                // 19 gives 100.
                float ant_baza = ant_cas - ant_tva;

                // Runs on the UI thread to read cbBackupContab and build the five table paths.
                // caleFirma comes from sagaPathsCod when cui_cod is non-blank and from sagaPaths
                // otherwise; a key missing from the map throws into the catch.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    string caleFirma = cui_cod.Trim() != "" ? sagaPathsCod[cui_cod] : sagaPaths[cui];
                    if (cui_cod.Trim() != "")
                    {
                        iesiriPath = Extra.caleSaga + "\\" + sagaPathsCod[cui_cod] + "\\iesiri.dbf";
                        regDbf = Extra.caleSaga + "\\" + sagaPathsCod[cui_cod] + "\\registru.dbf";
                        societDbf = Extra.caleSaga + "\\" + sagaPathsCod[cui_cod] + "\\societ.dbf";
                        noteFacturi = Extra.caleSaga + "\\" + sagaPathsCod[cui_cod] + "\\note_facturi.dbf";
                        iesDetPath = Extra.caleSaga + "\\" + sagaPathsCod[cui_cod] + "\\ies_det.dbf";
                    }
                    else
                    {
                        iesiriPath = Extra.caleSaga + "\\" + sagaPaths[cui] + "\\iesiri.dbf";
                        regDbf = Extra.caleSaga + "\\" + sagaPaths[cui] + "\\registru.dbf";
                        societDbf = Extra.caleSaga + "\\" + sagaPaths[cui] + "\\societ.dbf";
                        noteFacturi = Extra.caleSaga + "\\" + sagaPaths[cui] + "\\note_facturi.dbf";
                        iesDetPath = Extra.caleSaga + "\\" + sagaPaths[cui] + "\\ies_det.dbf";
                    }
                    // Before any write, copies the seven firm tables into Backup.4s with a stamp
                    // down to the second. File.Copy throws if a source file such as d394.dbf is
                    // missing, and that stops the import before anything is changed.
                    if (cbBackupContab.IsChecked == true)
                    {
                        if (!Directory.Exists(Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s"))
                        {
                            Directory.CreateDirectory(Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s");
                        }
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\iesiri.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\iesiri.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\ies_det.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\ies_det.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\registru.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\registru.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\note_facturi.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\note_facturi.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\societ.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\societ.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\d394.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\d394.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                        File.Copy(Extra.caleSaga + "\\" + caleFirma + "\\d394_vanzari.dbf", Extra.caleSaga + "\\" + caleFirma + "\\Backup.4s\\d394_vanzari.dbf." + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
                    }
                }));

                // Only the five tables written below must exist; the two d394 files are needed
                // only for the backup.
                if (!File.Exists(iesiriPath) ||
                    !File.Exists(regDbf) ||
                    !File.Exists(noteFacturi) ||
                    !File.Exists(iesDetPath) ||
                    !File.Exists(societDbf))
                {
                    ret = ret + " Nu am gasit toate bazele in SAGA!";
                    return ret;
                }
                // Ids come from SOCIET.ID_NUMAR: the header takes max+1 and later lines follow it.
                // A value of 0 stops the import and asks the user to create a note by hand first.
                int maxid = maxVal("ID_NUMAR", societDbf);
                if (maxid == 0)
                {
                    ret += "Eroare la citire id_nota regDbf. Daca este un client nou, generati manual o nota contabila oarecare in SAGA.";
                    return ret;
                }
                int nr1 = maxid + 1;
                g1 = new OleDbConnection("Provider=VFPOLEDB.1;Data Source=" + iesiriPath + ";NULL=OFF");
                g1.Open();
                using (OleDbCommand cmd1 = new OleDbCommand())
                {
                    cmd1.Connection = g1;
                    // Guards against duplicates: an existing header with the same client code,
                    // document number and date means the report is already in, and the method
                    // returns without writing.
                    cmd1.CommandText = "SELECT STR(COUNT(*)) AS cnt FROM IESIRI WHERE COD=? AND NR_IESIRE = ? AND DATA=?";
                    cmd1.Parameters.AddWithValue("@cod", cod_client);
                    cmd1.Parameters.AddWithValue("@nr_iesire", doc_ser);
                    cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                    OleDbDataReader r1 = cmd1.ExecuteReader();
                    if (r1.Read())
                    {
                        if (r1.HasRows)
                        {
                            if (!int.TryParse(r1["cnt"] as string, out int nrExistente))
                                throw new Exception("eroare verificare existenta bon " + doc_ser);
                            if (nrExistente > 0)
                            {
                                ret = ret + " Bonul " + doc_ser + " exista deja in saga";
                                g1.Close();
                                return ret;
                            }
                        }
                    }
                }
                using (OleDbCommand cmd1 = new OleDbCommand())
                {
                    cmd1.Connection = g1;
                    // Both variants run SET NULL OFF first, then insert a validated header of type
                    // B carrying the report totals; the PS variant also fills tip_o with 007. The
                    // parameters below bind by position, so their order must follow the ? marks.
                    if (!isPS)
                    {
                        cmd1.CommandText = "SET NULL OFF";
                        cmd1.ExecuteNonQuery();
                        cmd1.CommandText = "INSERT INTO IESIRI.DBF (tvai,nr_iesire,id_iesire,cod,denumire,data,scadent,baza_tva,tva,validat,total,cont_cli,tip,nr_bonuri)" +
                         "VALUES (0,?,?,?,?,?,?,?,?,'V',?,?,'B',?)";
                    }
                    else
                    {
                        cmd1.CommandText = "SET NULL OFF";
                        cmd1.ExecuteNonQuery();
                        cmd1.CommandText = "INSERT INTO IESIRI.DBF (tip_o,tvai,nr_iesire,id_iesire,cod,denumire,data,scadent,baza_tva,tva,validat,total,cont_cli,tip,nr_bonuri)" +
                         "VALUES ('007',0,?,?,?,?,?,?,?,?,'V',?,?,'B',?)";
                    }
                    cmd1.Parameters.AddWithValue("@nr_iesire", doc_ser);
                    cmd1.Parameters.AddWithValue("@id_iesire", nr1);
                    cmd1.Parameters.AddWithValue("@cod", cod_client);
                    cmd1.Parameters.AddWithValue("@denumire", den_client);
                    cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                    cmd1.Parameters.Add("@scadent", OleDbType.DBDate).Value = dataz;
                    cmd1.Parameters.AddWithValue("@baza_tva", Convert.ToDecimal(ant_baza));
                    cmd1.Parameters.AddWithValue("@tva", Convert.ToDecimal(ant_tva));
                    cmd1.Parameters.AddWithValue("@total", Convert.ToDecimal(ant_cas));
                    cmd1.Parameters.AddWithValue("@cont_cli", cont_client);
                    cmd1.Parameters.AddWithValue("@nr_bonuri", nrb);
                    cmd1.ExecuteNonQuery();
                }

                g1.Close();
                ret = ret + " Iesire ID " + nr1.ToString() + ", NR " + doc_ser + ". ";
                // id_u numbers the IES_DET lines, starting right after the header id.
                int id_u = nr1 + 1;
                foreach (XmlNode node in xn.ChildNodes)
                {
                    // Picks nodes the same way as importCiel. With no coteZ nodes (ky 0), the
                    // first child of any kind becomes a single rate-0 line for the whole total,
                    // and the loop then breaks.
                    if (ky == 0 || node.Name == "coteZ" || node.Name == "set")
                    {
                        string curCod = "";
                        string tva = "0";

                        float curVal = 0, curTva = 0;
                        // Under a prefix other than <rB, a coteZ node keeps curVal 0 and is
                        // dropped by the zero-net check below.
                        if (node.Name == "coteZ" && _xml.StartsWith("<rB"))
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = cont_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = cont_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = cont_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = cont_rate_0; }
                            curVal = Convert.ToSingle(node.Attributes["valOp"].Value);
                            if (curVal == 0) continue;
                            curTva = Convert.ToSingle(node.Attributes["tva"].Value);
                        }
                        // A set node takes its account, rate and TVA from the coteZ nodes of the
                        // same report. With several coteZ nodes the last one wins; with none it
                        // stays at rate 0 with zero TVA.
                        if (node.Name == "set")
                        {
                            curCod = cont_rate_0;
                            curTva = 0;
                            foreach (XmlNode node2 in xn.ChildNodes)
                            {
                                if (node2.Name == "coteZ")
                                {
                                    tva = node2.Attributes["cota"].Value;
                                    if (tva == "19") { curCod = cont_rate_19; }
                                    if (tva == "9" || tva == "09") { curCod = cont_rate_9; }
                                    if (tva == "5" || tva == "05") { curCod = cont_rate_5; }
                                    if (tva == "0" || tva == "00") { curCod = cont_rate_0; }
                                    curTva = Convert.ToSingle(node2.Attributes["tva"].Value);
                                }
                            }
                            curVal = Convert.ToSingle(node.Attributes["totSet"].Value);
                        }
                        if (ky == 0)
                        {
                            curCod = cont_rate_0;
                            curVal = ant_cas;
                            curTva = 0;
                        }
                        if (curVal - curTva == 0) continue;

                        // Each connection's Data Source is the single DBF it writes, so g1 is
                        // closed and replaced whenever the target table changes.
                        g1.Close();
                        g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + iesDetPath + ";Collating Sequence=general;");
                        g1.Open();
                        using (OleDbCommand cmd1 = new OleDbCommand())
                        {
                            cmd1.Connection = g1;
                            cmd1.CommandText = "SET NULL OFF";
                            cmd1.ExecuteNonQuery();
                            // The PS text leaves cont blank and has one ? fewer, which is why
                            // @cont is bound only for the non-PS text.
                            if (!isPS)
                            {
                                cmd1.CommandText = "INSERT INTO IES_DET.DBF (ARTICOL,CAPITOL,SURSA,SECTOR,PLAN,gestiune,DEN_GEST,COD,ADAOS,id_u,id_iesire,denumire,den_tip,um,tva_art,cantitate,pret_unitar,valoare,tva_ded,total,cont,categorie) " +
                                "VALUES ('','','','','','','','',0,?,?,?,'Nedefinit','',?,1,?,?,?,?,?,'')";
                            }
                            else
                            {
                                cmd1.CommandText = "INSERT INTO IES_DET.DBF (ARTICOL,CAPITOL,SURSA,SECTOR,PLAN,gestiune,DEN_GEST,COD,ADAOS,id_u,id_iesire,denumire,den_tip,um,tva_art,cantitate,pret_unitar,valoare,tva_ded,total,cont,categorie) " +
                               "VALUES ('','','','','','','','',0,?,?,?,'Nedefinit','',?,1,?,?,?,?,'','')";
                            }
                            cmd1.Parameters.AddWithValue("@id_u", id_u);
                            cmd1.Parameters.AddWithValue("@id_iesire", nr1);
                            cmd1.Parameters.AddWithValue("@denumire", "Incasari cota TVA " + tva + " (" + saga_cod + ")");
                            // tva_art stores the rate text as a decimal, so "09" becomes 9.
                            // Quantity is fixed at 1, so pret_unitar and valoare both hold the net
                            // amount.
                            cmd1.Parameters.AddWithValue("@tva_art", Convert.ToDecimal(tva));
                            cmd1.Parameters.AddWithValue("@pret_unitar", Convert.ToDecimal(curVal - curTva));
                            cmd1.Parameters.AddWithValue("@valoare", Convert.ToDecimal(curVal - curTva));
                            cmd1.Parameters.AddWithValue("@tva_ded", Convert.ToDecimal(curTva));
                            cmd1.Parameters.AddWithValue("@total", Convert.ToDecimal(curVal));
                            if (!isPS)
                            {
                                cmd1.Parameters.AddWithValue("@cont", curCod);
                            }
                            cmd1.ExecuteNonQuery();
                            id_u++;
                        }
                        g1.Close();
                        // Non-PS reports also get one REGISTRU entry per rate under id_nota nr1,
                        // debiting cont_client and crediting the rate account with the net amount.
                        if (!isPS)
                        {
                            g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + regDbf + ";Collating Sequence=general;");
                            g1.Open();
                            using (OleDbCommand cmd1 = new OleDbCommand())
                            {
                                cmd1.Connection = g1;
                                cmd1.CommandText = "INSERT INTO REGISTRU.DBF (id_nota,validat,cont_d,cont_c,suma,cod_valuta,curs,suma_val,tva,explicatie,data,id_cont_d,id_cont_c,categorie,ndp,fel_d,tip,cod,plan,sector,sursa,capitol,articol) " +
                               "VALUES (?,'l',?,?,?,'',0,0,0,?,?,?,?,'',?,'Iesiri','A','','','','','','')";
                                cmd1.Parameters.AddWithValue("@id_nota", nr1);
                                cmd1.Parameters.AddWithValue("@cont_d", cont_client);
                                cmd1.Parameters.AddWithValue("@cont_c", curCod);
                                cmd1.Parameters.AddWithValue("@suma", Convert.ToDecimal(curVal - curTva));
                                cmd1.Parameters.AddWithValue("@explicatie", "Iesire " + den_client + "(tva " + tva + "%, " + saga_cod + ")");
                                cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                                cmd1.Parameters.AddWithValue("@id_cont_d", cont_client);
                                cmd1.Parameters.AddWithValue("@id_cont_c", curCod);
                                cmd1.Parameters.AddWithValue("@ndp", doc_ser);
                                cmd1.ExecuteNonQuery();
                            }
                            g1.Close();
                        }
                        if (ky == 0) break;
                    }
                }
                g1.Close();
                g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + regDbf + ";Collating Sequence=general;");
                g1.Open();
                // For non-PS reports with TVA, one more entry under nr1 moves the total TVA from
                // cont_client to 4427.
                if (!isPS)
                {
                    if (ant_tva > 0)
                    {
                        using (OleDbCommand cmd1 = new OleDbCommand())
                        {
                            cmd1.Connection = g1;
                            cmd1.CommandText = "INSERT INTO REGISTRU.DBF (id_nota,validat,cont_d,cont_c,suma,cod_valuta,curs,suma_val,tva,explicatie,data,id_cont_d,id_cont_c,categorie,ndp,fel_d,tip,cod,plan,sector,sursa,capitol,articol) " +
                            "VALUES (?,'l',?,'4427',?,'',0,0,0,?,?,?,'4427','',?,'Iesiri','A','','','','','','')";
                            cmd1.Parameters.AddWithValue("@id_nota", nr1);
                            cmd1.Parameters.AddWithValue("@cont_d", cont_client);
                            cmd1.Parameters.AddWithValue("@suma", Convert.ToDecimal(ant_tva));
                            cmd1.Parameters.AddWithValue("@explicatie", "TVA client " + den_client + " (" + saga_cod + ")");
                            cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                            cmd1.Parameters.AddWithValue("@id_cont_d", cont_client);
                            cmd1.Parameters.AddWithValue("@ndp", doc_ser);
                            cmd1.ExecuteNonQuery();
                        }
                    }
                }
                g1.Close();

                // Payment notes continue the numbering after the last IES_DET id.
                int idNota = id_u;

                // last counts pl nodes. With none, a single cash entry (metoda 3) for the whole
                // total is written, and the loop then stops.
                int last = 0;
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (node.Name == "pl")
                        last++;
                }
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (last == 0 || node.Name == "pl")
                    {
                        // Defaults for the no-payment case: the cash account, and the total
                        // formatted with the current culture.
                        string cont = cont_casa, curtit = "Casa", metoda = "3";
                        string factv = ant_cas.ToString();
                        if (last > 0)
                        {
                            metoda = node.Attributes["tipP"].Value;
                            factv = node.Attributes["valPl"].Value;
                            curtit = "Casa";
                            cont = "";
                            // tipP codes map to accounts: 1 bank, 3 cash, 4 voucher, 5 card, 6
                            // tichet valoric, 9 tichet masa. Any other code leaves cont empty.
                            if (metoda == "1") { cont = cont_banca; curtit = "Banca"; }
                            if (metoda == "3") { cont = cont_casa; curtit = "Casa"; }
                            if (metoda == "4") { cont = cont_voucher; }
                            if (metoda == "5") { cont = cont_card; }
                            if (metoda == "6") { cont = cont_tichet_valoric; }
                            if (metoda == "9") { cont = cont_tichet_masa; }
                        }
                        // An unrecognised method only adds a warning to the status line; the entry
                        // below is still written, with an empty account.
                        if (cont == "")
                        {
                            ret = ret + "ATENTIE!! Nu am putut identifica o metoda de plata prezenta in Z! Tip: " + metoda + ", valoare " + factv + ". ";
                        }
                        // Bank payments (tipP 1) are booked only when import_banca is 1. A skipped
                        // payment uses no id.
                        if (metoda != "1" || import_banca == "1")
                        {
                            g1.Close();
                            g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + regDbf + ";Collating Sequence=general;");
                            g1.Open();
                            using (OleDbCommand cmd1 = new OleDbCommand())
                            {
                                cmd1.Connection = g1;
                                if (!isPS)
                                {
                                    cmd1.CommandText = "INSERT INTO REGISTRU.DBF (id_nota,validat,cont_d,cont_c,suma,cod_valuta,curs,suma_val,tva,explicatie,data,id_cont_d,id_cont_c,categorie,ndp,fel_d,tip,cod,plan,sector,sursa,capitol,articol) " +
                                   "VALUES (?,'l',?,?,?,'',0,0,0,?,?,?,?,'',?,?,'A',?,'','','','','')";
                                    cmd1.Parameters.AddWithValue("@id_nota", idNota);
                                    cmd1.Parameters.AddWithValue("@cont_d", cont);
                                    cmd1.Parameters.AddWithValue("@cont_c", cont_client);
                                    // Convert.ToDecimal parses the valPl text with the thread
                                    // culture set in startExport, so "12.50" reads as 12.5.
                                    cmd1.Parameters.AddWithValue("@suma", Convert.ToDecimal(factv));
                                    cmd1.Parameters.AddWithValue("@explicatie", "Incas client " + den_client + " nr.: " + doc_ser + ", " + saga_cod);
                                    cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                                    cmd1.Parameters.AddWithValue("@id_cont_d", cont);
                                    cmd1.Parameters.AddWithValue("@id_cont_c", cont_client);
                                    cmd1.Parameters.AddWithValue("@ndp", doc_ser);
                                    cmd1.Parameters.AddWithValue("@fel_d", curtit);
                                    cmd1.Parameters.AddWithValue("@cod", cod_client);
                                }
                                else
                                {
                                    // PS entries use a fixed account identifier chosen by the Casa
                                    // or Banca title instead of the configured account.
                                    if (curtit == "Casa")
                                    {
                                        cont = "0000000000000001";
                                    }
                                    else
                                    {
                                        cont = "0000000000000002";
                                    }
                                    // Splits this payment's TVA share in proportion to the whole
                                    // report. With total 119 and base 100, a payment of 119 gives
                                    // 119 − 119/1.19 = 19.
                                    float tb = Convert.ToSingle(factv) - (Convert.ToSingle(factv) / (ant_cas / ant_baza));
                                    cmd1.CommandText = "INSERT INTO REGISTRU.DBF (ip,id_nota,validat,suma,cod_valuta,curs,suma_val,tva,explicatie,data,id_cont_d,id_cont_c,categorie,ndp,fel_d,tip_o,cod) " +
                                   "VALUES ('IF',?,'',?,'',0,0,?,?,?,?,?,'',?,'','007',?)";
                                    cmd1.Parameters.AddWithValue("@id_nota", idNota);
                                    cmd1.Parameters.AddWithValue("@suma", Convert.ToDecimal(factv));
                                    cmd1.Parameters.AddWithValue("@tva", Convert.ToDecimal(tb));
                                    cmd1.Parameters.AddWithValue("@explicatie", "Incas client " + den_client + " nr.: " + doc_ser + ", " + saga_cod);
                                    cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                                    cmd1.Parameters.AddWithValue("@id_cont_d", cont);
                                    cmd1.Parameters.AddWithValue("@id_cont_c", cont_client);
                                    cmd1.Parameters.AddWithValue("@ndp", doc_ser);
                                    cmd1.Parameters.AddWithValue("@cod", cod_client);
                                }
                                cmd1.ExecuteNonQuery();
                            }
                            g1.Close();
                            // Every booked payment is linked to header nr1 in NOTE_FACTURI, with
                            // its own note id and amount.
                            g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + noteFacturi + ";Collating Sequence=general;");
                            g1.Open();
                            using (OleDbCommand cmd1 = new OleDbCommand())
                            {
                                cmd1.Connection = g1;
                                if (!isPS)
                                {
                                    cmd1.CommandText = "INSERT INTO NOTE_FACTURI.DBF (ID_NOTA,ID_FACTURA,DATA,SUMA,TVAINC,TVA_P,IS_STORN) " +
                                    "VALUES (?,?,?,?,0,0,0)";
                                }
                                else
                                {
                                    cmd1.CommandText = "INSERT INTO NOTE_FACTURI.DBF (ID_NOTA,ID_FACTURA,DATA,SUMA,TVAINC,TVA_P,IS_STORN,ASOC) " +
                                    "VALUES (?,?,?,?,0,0,0,0)";
                                }
                                cmd1.Parameters.AddWithValue("@id_nota", idNota);
                                cmd1.Parameters.AddWithValue("@id_factura", nr1);
                                cmd1.Parameters.Add("@data", OleDbType.DBDate).Value = dataz;
                                cmd1.Parameters.AddWithValue("@suma", Convert.ToDecimal(factv));
                                cmd1.ExecuteNonQuery();
                            }
                            g1.Close();
                            idNota++;
                            if (last == 0)
                                break;
                        }
                    }
                }

                // idNota is one past the last id used, so fmax is the highest id written. When no
                // payment is booked, fmax equals the last IES_DET id.
                int fmax = idNota - 1;
                g1 = new OleDbConnection("Provider=vfpoledb.1;Data Source=" + societDbf + ";Collating Sequence=general;");
                g1.Open();
                using (OleDbCommand cmd1 = new OleDbCommand())
                {
                    cmd1.Connection = g1;
                    // The update has no WHERE, so ID_NUMAR is set in every SOCIET row and the next
                    // import starts after these ids.
                    cmd1.CommandText = "UPDATE SOCIET.DBF SET ID_NUMAR=" + fmax.ToString();
                    cmd1.ExecuteNonQuery();
                }
                g1.Close();
                // Reuses the certUid collection, adds the report id, and tells appUrl the NUI was
                // exported. This happens only after every write has succeeded.
                reqparm.Add("id", id);
                wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/confirmNuiExport/" + cui + "/" + saga_cod), "POST", reqparm);
                g1.Close();
            }
            catch (Exception e)
            {
                if (g1 != null)
                    g1.Close();
                ret += ": EROARE IMPORT. VERIFICATI MANUAL IN SAGA !!";
                Extra.ev_log("Import saga, cui " + cui + " nui " + saga_cod + " " + e.ToString(), true);
            }
            return ret;
        }

        /// <summary>
        /// Builds one [Monetar_cnt] and [Items_cnt] section for a report and returns it together
        /// with the status line. startExport joins these sections per key into the text file. A
        /// failed check returns empty content, so that report adds no text but is still counted.
        /// </summary>
        private KeyValuePair<string, string> importMentor(string id, string cui, string _xml, int cnt)
        {
            string ret = "Export Mentor pentru CUI " + cui;
            try
            {
                string mentor_cod = "";
                string continut = "";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Regex.Unescape(_xml));
                XmlNode xn = doc.FirstChild;
                mentor_cod = xn.Attributes["idR"].Value.ToString().Substring(0, 10);
                ret += ", NUI " + mentor_cod + ", data " + xn.Attributes["idR"].Value.ToString().Substring(10, 14) + ". ";
                mw.TabProcesare.setCurrentFile("CUI " + cui + ", NUI " + mentor_cod + " /  Luna " + xn.Attributes["idR"].Value.ToString().Substring(14, 2) + " Zi " + xn.Attributes["idR"].Value.ToString().Substring(16, 2));

                DateTime dataz = new DateTime(Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(10, 4)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(14, 2)),
                   Convert.ToInt32(xn.Attributes["idR"].Value.ToString().Substring(16, 2)));

                WebClient wc = new WebClient();
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                NameValueCollection reqparm = new NameValueCollection();
                reqparm.Add("certUid", Extra.certUid);
                // Here the reply needs at least seven fields: carnet symbol, gestiune, four rate
                // codes and the cash register code.
                string raspuns = Encoding.UTF8.GetString(wc.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/a4200/getNuiInfo/" + cui + "/" + mentor_cod), "POST", reqparm));

                if (raspuns.Length == 0)
                {
                    ret += " NUI nu a fost gasit in baza de date!";
                    return new KeyValuePair<string, string>(ret, "");
                }
                string[] sp = raspuns.Split(new string[] { "###" }, StringSplitOptions.None);
                if (sp.Length < 7)
                {
                    ret += " NUI nu are informatiile de export completate!";
                    return new KeyValuePair<string, string>(ret, "");
                }
                string simbol_carnet = sp[0];
                string gestiune = sp[1];
                string cod_rate_19 = sp[2];
                string cod_rate_9 = sp[3];
                string cod_rate_5 = sp[4];
                string cod_rate_0 = sp[5];
                string casa = sp[6];

                int ky = 0;
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (node.Name == "coteZ" || node.Name == "set")
                    {
                        string curCod = "";
                        string tva = "0";
                        if (node.Name == "coteZ" && _xml.StartsWith("<rB"))
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = cod_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = cod_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = cod_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = cod_rate_0; }
                        }
                        // Unlike importCiel, this method accepts coteZ nodes of an <rT report and
                        // maps them to rate 0.
                        if (node.Name == "coteZ" && _xml.StartsWith("<rT"))
                        {
                            curCod = cod_rate_0;
                            tva = "0";
                        }
                        if (node.Name == "set") { tva = "0"; curCod = cod_rate_0; }
                        if (curCod.Trim().Length == 0)
                        {
                            ret = ret + " NUI nu are cod Mentor pentru cota " + tva;
                            return new KeyValuePair<string, string>(ret, "");
                        }
                        ky++;
                    }
                }
                // With no rate nodes, the single whole-total item is booked at rate 0, so that
                // code must be set.
                if (ky == 0 && cod_rate_0.Trim().Length == 0)
                {
                    ret += " NUI nu are cod Mentor pentru cota 0";
                    return new KeyValuePair<string, string>(ret, "");
                }

                int nrb = Convert.ToInt32(xn.Attributes["nrB"].Value);
                string doc_nr = xn.Attributes["idR"].Value.ToString().Substring(24, 4);

                float ant_cas = 0;
                if (_xml.StartsWith("<rB")) { ant_cas = Convert.ToSingle(xn.Attributes["totB"].Value); }
                if (_xml.StartsWith("<rT")) { ant_cas = Convert.ToSingle(xn.Attributes["valB"].Value); }
                float ant_tva = Convert.ToSingle(xn.Attributes["totTva"].Value);

                // The section index comes from cnt, so a report's Monetar and Items headers share
                // the same number.
                continut += "\r\n[Monetar_" + cnt.ToString() + "]\r\n";
                continut += "Operat=D\r\n";
                continut += "NrDoc=" + doc_nr + "\r\n";
                continut += "SimbolCarnet=" + simbol_carnet + "\r\n";
                continut += "Operatie=A\r\n";
                continut += "CasaDeMarcat=D\r\n";
                continut += "NumarBonuri=" + nrb.ToString() + "\r\n";
                continut += "Data=" + dataz.ToString("dd.MM.yyyy") + "\r\n";
                continut += "Casa=" + casa + "\r\n";
                // The totals are placeholders here, replaced after the loop once the items and
                // payments have been counted.
                continut += "TotalArticole=####TOTALARTICOL###\r\n";
                continut += "CEC=####TOTALCEC###\r\n";
                continut += "CARD=####TOTALCARD###\r\n";
                continut += "BONVALORIC=####TOTALBONV###\r\n";
                continut += "Observatii=\r\n";
                continut += "Discount=\r\n";
                continut += "TVADiscount=\r\n";
                continut += "[Items_" + cnt.ToString() + "]\r\n";

                int nrArticole = 0;
                float totCec = 0, totCard = 0, totBonv = 0;
                foreach (XmlNode node in xn.ChildNodes)
                {
                    if (ky == 0 || node.Name == "coteZ" || node.Name == "set")
                    {
                        string curCod = "";
                        string tva = "0";
                        float curVal = 0, curTva = 0;
                        if (node.Name == "coteZ" && _xml.StartsWith("<rB"))
                        {
                            tva = node.Attributes["cota"].Value;
                            if (tva == "19") { curCod = cod_rate_19; }
                            if (tva == "9" || tva == "09") { curCod = cod_rate_9; }
                            if (tva == "5" || tva == "05") { curCod = cod_rate_5; }
                            if (tva == "0" || tva == "00") { curCod = cod_rate_0; }
                            curVal = Convert.ToSingle(node.Attributes["valOp"].Value);
                            if (curVal == 0) continue;
                            curTva = Convert.ToSingle(node.Attributes["tva"].Value);
                        }
                        if (node.Name == "set")
                        {
                            curCod = cod_rate_0;
                            curVal = Convert.ToSingle(node.Attributes["totSet"].Value);
                            curTva = 0;
                        }
                        if (ky == 0)
                        {
                            curCod = cod_rate_0;
                            curVal = ant_cas;
                            curTva = 0;
                        }
                        if (curVal - curTva == 0) continue;

                        nrArticole++;
                        // Items carry the gross value per rate; the first rate, with valOp 119,
                        // becomes Item_1=<code>;Lei;1;119;<gestiune>;.
                        continut += "Item_" + nrArticole.ToString() + "=" + curCod + ";Lei;1;" + curVal.ToString() + ";" + gestiune + ";\r\n";
                        if (ky == 0) break;
                    }
                    // pl nodes add to the CEC total for tipP 1 and to the CARD total for tipP 5;
                    // other payment types are not totalled.
                    if (node.Name == "pl")
                    {
                        string metoda = node.Attributes["tipP"].Value;
                        string factv = node.Attributes["valPl"].Value;
                        if (metoda == "1") { totCec += Convert.ToSingle(factv); }
                        if (metoda == "5") { totCard += Convert.ToSingle(factv); }
                    }
                }
                // Each placeholder string occurs once in the section, so each Replace fills
                // exactly one line.
                continut = continut.Replace("####TOTALARTICOL###", nrArticole.ToString());
                continut = continut.Replace("####TOTALCEC###", totCec.ToString());
                continut = continut.Replace("####TOTALCARD###", totCard.ToString());
                continut = continut.Replace("####TOTALBONV###", totBonv.ToString());
                return new KeyValuePair<string, string>(ret, continut);
            }
            catch (Exception e)
            {
                ret += "EROARE EXPORT!";
                Extra.ev_log("exportMentor " + e.ToString(), true);
                return new KeyValuePair<string, string>(ret, "");
            }
        }

        /// <summary>
        /// Sets mw and shows only the thProcesare tab. The control must sit in a TabItem inside a
        /// TabControl, because tc is found through those two parents.
        /// </summary>
        void showProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tc = Parent as TabItem != null ? (Parent as TabItem).Parent as TabControl : null;
            mw.TabProcesare.nume_proces = "Sincronizare SAGA/SAGAPS";
            mw.dgrid.Visibility = Visibility.Hidden;
            mw.pb1.IsIndeterminate = true;
            foreach (TabItem tab in tc.Items)
            {
                if (tab.Name != "thProcesare")
                {
                    tab.Visibility = Visibility.Hidden;
                }
                else
                {
                    tab.Visibility = Visibility.Visible;
                    tab.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Restores the tab control after a run: every tab except thProcesare is shown again and
        /// th4200 is selected. The progress bar is reset and any cursor override is cleared.
        /// </summary>
        void hideProgress()
        {
            mw = Window.GetWindow(this) as MainWindow;
            TabControl tc = Parent as TabItem != null ? (Parent as TabItem).Parent as TabControl : null;
            mw.dgrid.Visibility = Visibility.Hidden;
            tc.IsEnabled = true;
            Mouse.OverrideCursor = null;
            mw.pb1.IsIndeterminate = false;
            mw.pb1.Value = 0;
            mw.dgrid.Visibility = Visibility.Visible;
            foreach (TabItem tab in tc.Items)
            {
                if (tab.Name == "th4200")
                {
                    tab.IsSelected = true;
                }
                if (tab.Name != "thProcesare")
                {
                    tab.Visibility = Visibility.Visible;
                }
                else
                {
                    tab.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Saves the preview choice as "1" or "0" for the constructor to restore.
        /// </summary>
        private void CbPreview_Click(object sender, RoutedEventArgs e)
        {
            if (cbPreview.IsChecked == true)
            {
                Registry.SetValue(regPath, "cbPreview", "1", RegistryValueKind.String);
            }
            else
            {
                Registry.SetValue(regPath, "cbPreview", "0", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Picks the folder kept in Extra.caleSaga and copies it to both labels and the registry.
        /// Cancelling or choosing nothing clears the path to an empty string, which makes the later
        /// base-path length checks skip the database reads.
        /// </summary>
        private void ButtonCaleSaga(object sender, RoutedEventArgs e)
        {
            mw = Window.GetWindow(this) as MainWindow;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    mw.TabSetari.lbSagaPath.Text = lbSagaPath.Text = Extra.caleSaga = dialog.SelectedPath;
                }
                else
                {
                    mw.TabSetari.lbSagaPath.Text = lbSagaPath.Text = Extra.caleSaga = "";
                }
                Registry.SetValue(regPath, "lbSagaPath", lbSagaPath.Text);
            }
        }

        /// <summary>
        /// Same flow as ButtonCaleSaga, for Extra.caleCiel, where startExport saves the workbooks
        /// and importCiel creates the folder if needed.
        /// </summary>
        private void ButtonCaleCiel(object sender, RoutedEventArgs e)
        {
            mw = Window.GetWindow(this) as MainWindow;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    mw.TabSetari.lbCielPath.Text = lbCielPath.Text = Extra.caleCiel = dialog.SelectedPath;
                }
                else
                {
                    mw.TabSetari.lbCielPath.Text = lbCielPath.Text = Extra.caleCiel = "";
                }
                Registry.SetValue(regPath, "lbCielPath", lbCielPath.Text);
            }
        }

        /// <summary>
        /// Same flow again, for Extra.caleMentor, the folder that receives the text files written
        /// by startExport.
        /// </summary>
        private void ButtonCaleMentor(object sender, RoutedEventArgs e)
        {
            mw = Window.GetWindow(this) as MainWindow;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    mw.TabSetari.lbMentorPath.Text = lbMentorPath.Text = Extra.caleMentor = dialog.SelectedPath;
                }
                else
                {
                    mw.TabSetari.lbMentorPath.Text = lbMentorPath.Text = Extra.caleMentor = "";
                }
                Registry.SetValue(regPath, "lbMentorPath", lbMentorPath.Text);
            }
        }
    }
}
