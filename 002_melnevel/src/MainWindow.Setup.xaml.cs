/*
 * Sets up the main window and runs the loop that fetches documents uploaded by clients. The
 * constructor builds the SPV, robot and e-invoice lists around the shared RunStatus. It then binds
 * them and the document database to view sources and attaches the tab events. Next it fills the
 * filter combos, loads settings and starts three long-running background loops. run_documente asks
 * the server for the list of documents and saves each one under a folder for its type and company.
 * Meanwhile it rebuilds listaQD, the per-company counts, under _lockQD because the Documente grid
 * reads it from the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registry key under the current user where checkbox settings are stored as the string "1"
        /// when checked.
        /// </summary>
        private const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";

        /// <summary>
        /// Serves as the window's DataContext and is handed to each list, which is then stored back
        /// in it, so all loops share one status object.
        /// </summary>
        public RunStatus runStatus = new RunStatus();
        public ListaSPV listaSpv;
        public ListaRobot listaRobot;
        ListaEFactura listaEFactura;
        ListaDocumente ld;
        ListaVect vect = new ListaVect();
        ObservableCollection<QDStatus> listaQD = new ObservableCollection<QDStatus>();

        public bool anulare = false;
        FlowDocument fd = new FlowDocument();
        FlowDocument fdb;
        Raport rap;
        // 0 for a normal action, 1 during a 4200 run.
        int wAction = 0;
        NameValueCollection nvfiltrevect;
        bool firstRun = true;
        HashSet<string> firstRunE = new HashSet<string>();
        int tsec = 0;
        bool newMessages = false;
        bool isVectorUpdating = false;
        bool showRecipise = false;
        string d4200user = "", d4200pass = "", d4200server = "", folder4200 = "";
        CheckBox cbAll;
        CollectionViewSource cvs, cvsSpv, cvsQD, cvsVect;

        // Folder of each document type under 12.Documente; the index is SyncDoc.tipDocument and
        // follows the order of the QDStatus columns.
        static string[] tipuriDocumente = { "Generic", "Facturi servicii", "Facturi marfa", "Facturi protocol", "Extrase bancare", "Achizitii intracomunitare", "Importuri", "Bonuri fiscale" };

        public MainWindow()
        {
            InitializeComponent();
            DataContext = runStatus;

            // The lists take runStatus before they are stored into it, so they exist before
            // runStatus.listaRobot and the others are set.
            listaRobot = new ListaRobot(ref runStatus);
            listaEFactura = new ListaEFactura(ref runStatus);
            listaSpv = new ListaSPV(ref runStatus);
            // Not null, so the SPV loop prints downloads marked for automatic printing.
            listaSpv.printFile = "";
            runStatus.listaRobot = listaRobot;
            runStatus.listaEFactura = listaEFactura;
            runStatus.listaSpv = listaSpv;

            // The lists are changed from the background loops.
            BindingOperations.EnableCollectionSynchronization(listaSpv, _lockLS);
            BindingOperations.EnableCollectionSynchronization(listaRobot, _lockLR);
            BindingOperations.EnableCollectionSynchronization(listaEFactura, _lockLF);
            BindingOperations.EnableCollectionSynchronization(listaQD, _lockQD);

            ld = new ListaDocumente();
            // Pending migrations are applied before getResults and getFilter query the database
            // below.
            ld.Database.Migrate();
            ld.SemnareDone += OnSemnareDone;
            ld.DepunereDone += OnDepunereDone;
            ld.RecipiseDone += OnRecipiseDone;
            ld.D4200Done += D4200Done;

            // The views are set before any filter list is filled, because filling them refreshes
            // the views.
            cvs = (CollectionViewSource)FindResource("cvs");
            cvs.Source = ld.getResults();
            cvsSpv = (CollectionViewSource)FindResource("cvsSpv");
            cvsSpv.Source = listaSpv;
            cvsQD = (CollectionViewSource)FindResource("cvsQD");
            cvsQD.Source = listaQD;
            cvsVect = (CollectionViewSource)FindResource("cvsVect");
            cvsVect.Source = vect;
            dgridRobot.ItemsSource = listaRobot;

            // tabProcesare.Anulare and tabSemnare.ReloadSettings are attached in MainWindow.xaml.
            AddHandler(tabSemnare.Semnare, new RoutedEventHandler(OnSemnareAsync));
            AddHandler(tabSemnare.SemnareAltele, new RoutedEventHandler(OnSemnareAltele));
            AddHandler(tabSemnare.Tiparire, new RoutedEventHandler(OnTiparire));
            AddHandler(tabDepunere.Depunere, new RoutedEventHandler(OnDepunereAsync));
            AddHandler(tabDepunere.ReloadSettings, new RoutedEventHandler(OnReloadSettings));
            AddHandler(tabDepunere.Tiparire, new RoutedEventHandler(OnTiparire));
            AddHandler(tabRecipise.Recipise, new RoutedEventHandler(OnRecipiseAsync));
            AddHandler(tabRecipise.ReloadSettings, new RoutedEventHandler(OnReloadSettings));
            AddHandler(tab4200.Do4200, new RoutedEventHandler(OnDo4200Async));
            AddHandler(tab4200.Do4200F, new RoutedEventHandler(OnDo4200FAsync));
            AddHandler(tab4200.ReloadSettings, new RoutedEventHandler(OnReloadSettings));
            AddHandler(tabVector.AfisareVector, new RoutedEventHandler(OnAfisareVector));
            AddHandler(tabVector.ModificareVector, new RoutedEventHandler(OnModificareVector));
            AddHandler(tabVector.XLSVector, new RoutedEventHandler(OnXLSVector));
            AddHandler(tabMesajeSPV.PrintMesajeSpv, new RoutedEventHandler(OnPrintMesajeSpv));
            AddHandler(tabMesajeSPV.ReloadSettings, new RoutedEventHandler(OnReloadSettings));
            AddHandler(tabMesajeSPV.DescarcaMesajeSpv, new RoutedEventHandler(OnDescarcaMesajeSpv));
            AddHandler(tabSolicitariSPV.CerereSPV, new RoutedEventHandler(OnCerereSPV));
            AddHandler(tabSolicitariSPV.PrintMesajeSpv, new RoutedEventHandler(OnPrintMesajeSpv));
            AddHandler(tabSolicitariSPV.DescarcaMesajeSpv, new RoutedEventHandler(OnDescarcaMesajeSpv));
            AddHandler(tabRobot.StartRobot, new RoutedEventHandler(OnStartRobot));
            AddHandler(tabSetari.ReloadSettings, new RoutedEventHandler(OnReloadSettings));

            // The CUI cache is loaded only if empty, so a cache already filled is not read again.
            if (Extra.cuiNuiInfo.cuiInfo.Count == 0)
                Extra.reloadCui();
            // Same filling as in OnModificareVector: "TOTI" first, then the responsible persons.
            TabVector.gdFlt.Tag = "isLoading";
            fltResponsabil.Items.Add("TOTI");
            TabVector.cbResponsabil.Items.Add("TOTI");
            foreach (KeyValuePair<String, List<string>> item in Extra.responsabilCui)
            {
                TabVector.cbResponsabil.Items.Add(item.Key);
                fltResponsabil.Items.Add(item.Key);
            }
            TabVector.gdFlt.Tag = "";

            // The year and month filters hold plain strings, with "" (no filter) at index 0.
            cbAn.Items.Add("");
            // The current year and the four before it, newest first.
            for (int y = DateTime.Now.Year; y > DateTime.Now.Year - 5; y--)
            {
                cbAn.Items.Add(y.ToString());
            }
            cbLuna.Items.Add("");
            for (int l = 1; l <= 12; l++)
            {
                // Months as two-digit strings, "01" to "12".
                cbLuna.Items.Add(l.ToString("00"));
            }

            updateSDRCombos();
            UpdateOtherFilters();
            // Called with null sender and args so the same code that handles a settings change
            // also loads the settings at start.
            OnReloadSettings(null, null);

            // Without SPV at start the SPV sections stay disabled; the tab switch then shows a
            // message about it.
            tabRobot.IsEnabled = tabMesajeSPV.IsEnabled = tabSolicitariSPV.IsEnabled = (string)Registry.GetValue(regPath, "cbCheckSpvOnStart", "") == "1";
            if (Extra.clientExtra.Contains("raportSB"))
                thSmartBill.Visibility = Visibility.Visible;
            else
                thSmartBill.Visibility = Visibility.Collapsed;

            // Tasks rather than threads: an exception that leaves a loop stays in its task.
            Task.Factory.StartNew(run, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(run_eFactura, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(run_documente, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Refills the CUI, name and type filters of the Semnare/Depunere/Recipise tabs from the
        /// database, with "" (no filter) at index 0.
        /// </summary>
        private void updateSDRCombos()
        {
            // Each list is cleared first, so calling this again after the database changes does
            // not duplicate entries.
            cbCUI.Items.Clear();
            cbCUI.Items.Add("");
            foreach (string s in ld.getFilter(1))
            {
                cbCUI.Items.Add(s);
            }

            cbDenumire.Items.Clear();
            cbDenumire.Items.Add("");
            foreach (string s in ld.getFilter(2))
            {
                cbDenumire.Items.Add(s);
            }

            cbTip.Items.Clear();
            cbTip.Items.Add("");
            foreach (string s in ld.getTip())
            {
                cbTip.Items.Add(s);
            }
        }

        /// <summary>
        /// Downloads the documents clients uploaded into 12.Documente\&lt;type&gt;\&lt;company&gt;.
        /// mreDocumente starts signalled, so the first pass runs at start; later passes run when
        /// the Documente tab signals it. Each pass rebuilds the per-company counts shown in the
        /// Documente grid.
        /// </summary>
        void run_documente()
        {
            while (true)
            {
                // Blocks the loop until the event is signalled.
                runStatus.mreDocumente.WaitOne();
                try
                {
                    NameValueCollection data = new NameValueCollection();
                    data.Add("certUid", Extra.certUid);
                    WebClient client = new WebClient();
                    // The list is requested by a form POST carrying certUid, and the response body
                    // is decoded as UTF-8 JSON.
                    List<SyncDoc> docs = JsonConvert.DeserializeObject<List<SyncDoc>>(Encoding.UTF8.GetString(client.UploadValues(new Uri(Application.Current.FindResource("appUrl") as String + "/documente/getList"), "POST", data)));
                    // A body of "null" deserialises to null; the empty list lets the pass still
                    // clear the grid and report zero downloads.
                    if (docs == null) docs = new List<SyncDoc>();

                    lock (_lockQD)
                    {
                        // The counts are rebuilt from scratch, so after a pass they show only what
                        // that pass downloaded.
                        listaQD.Clear();
                    }

                    int nr = 0, descarcate = 0;
                    Dictionary<string, int> descarcateCui = new Dictionary<string, int>();
                    foreach (SyncDoc sd in docs)
                    {
                        // nr counts every document tried, failed ones included, while descarcate
                        // counts only saved ones: with 10 documents and 2 failures the progress
                        // reaches 10/10 and the final text says 8.
                        nr++;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Invoke runs on the UI thread and waits, so the text shows nr as it
                            // is at this step.
                            tabDocumente.tbDescarcareDoc.Text = "Descărcare documente: " + nr.ToString() + "/" + docs.Count.ToString();
                        });
                        try
                        {
                            // Same company folder naming as the SPV folders: short name + "_" + CUI.
                            string cName = Extra.getCuiName(sd.cui, "").Replace(" SRL", "").Replace(" S.R.L.", "");
                            // E.g. "ALFA BETA GAMMA DELTA SRL" becomes "ALFA BETA GAMMA DELTA",
                            // then is cut to its first 15 characters, "ALFA BETA GAMMA", with any
                            // trailing space trimmed.
                            if (cName.Length > 15)
                            {
                                cName = cName.Substring(0, 15).Trim();
                            }
                            // A tipDocument outside 0–7 throws here; the inner catch logs it and
                            // moves to the next document.
                            string dir = Extra.documentePath + "\\" + tipuriDocumente[sd.tipDocument];
                            dir = dir + "\\" + Extra.getFinalDirectory(dir, sd.cui, cName);
                            // Does nothing if the folder already exists.
                            Directory.CreateDirectory(dir);

                            client = new WebClient(240000);
                            byte[] content = client.DownloadData(new Uri(Application.Current.FindResource("appUrl") as String + "/documente/getDoc?t=" + Extra.certUid + "&i=" + sd.docId));
                            string fileName = sd.docId;
                            // The server's file name is used when Content-Disposition carries one,
                            // otherwise the document id. Path.GetFileName keeps only the name
                            // part, so the file is written directly inside dir.
                            string cd = client.ResponseHeaders["Content-Disposition"];
                            if (cd != null && new ContentDisposition(cd).FileName != null)
                            {
                                fileName = Path.GetFileName(new ContentDisposition(cd).FileName);
                            }
                            File.WriteAllBytes(Extra.GetFileName(dir + "\\" + fileName), content);

                            descarcate++;
                            // Per-company tally for the report: two documents for one CUI and one
                            // for another give {cuiA: 2, cuiB: 1}.
                            descarcateCui[sd.cui] = (descarcateCui.ContainsKey(sd.cui) ? descarcateCui[sd.cui] : 0) + 1;
                            // Not reset here, so it adds up across passes.
                            runStatus.downloadedDocs++;

                            lock (_lockQD)
                            {
                                // A company gets its row with its first saved document; the row
                                // shows the full name, not the shortened folder name.
                                QDStatus q = listaQD.FirstOrDefault(x => x.cui == sd.cui);
                                if (q == null)
                                {
                                    q = new QDStatus();
                                    q.cui = sd.cui;
                                    q.denumire = Extra.getCuiName(sd.cui, "");
                                    listaQD.Add(q);
                                }
                                adaugaQD(q, sd.tipDocument);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed document is logged and skipped and is not counted.
                            Extra.ev_log("run_documente, document " + sd.docId + ": " + e.ToString(), true);
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        tabDocumente.tbDescarcareDoc.Text = "Documente descărcate: " + descarcate.ToString() + " (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ")";
                        // Refreshing the view shows the counts rebuilt during this pass.
                        cvsQD.View.Refresh();
                    });

                    // The notification click (MsjInfo_MouseLeftButtonUp) reports downloadedDocs.
                    if (descarcate > 0 && runStatus.notificationType == 0)
                    {
                        runStatus.notificationType = 1;
                    }

                    // With "Raport" checked on the Documente tab, a pass that downloaded documents
                    // shows a line per company with its count.
                    if (descarcate > 0 && (string)Registry.GetValue(regPath, "cbQDRaport", "") == "1")
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FlowDocument fdq = new FlowDocument();
                            Paragraph p = new Paragraph();
                            p.Inlines.Add(new Bold(new Run("Raport descărcare documente - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                            p.FontSize = 14;
                            p.Margin = new Thickness(1, 3, 1, 2);
                            fdq.Blocks.Add(p);
                            foreach (KeyValuePair<string, int> item in descarcateCui)
                            {
                                p = new Paragraph(new Run(Extra.getCuiName(item.Key, "") + " (" + item.Key + "): " + item.Value.ToString() + " documente descărcate"));
                                p.FontSize = 14;
                                p.Margin = new Thickness(1);
                                fdq.Blocks.Add(p);
                            }
                            Raport r = new Raport(false, "Documente descărcate");
                            r.setRap(fdq);
                            r.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                            // ShowDialog inside Invoke keeps the loop waiting until the report is
                            // closed.
                            r.ShowDialog();
                        });
                    }
                }
                catch (Exception e)
                {
                    // A failure outside a single document, such as the list request, is logged and
                    // the loop goes back to waiting.
                    Extra.ev_log("run_documente " + e.ToString(), true);
                }
            }
        }

        /// <summary>
        /// Adds one document to the count of its type in the company's row.
        /// </summary>
        private static void adaugaQD(QDStatus q, int tip)
        {
            // Case numbers follow the tipuriDocumente order; any other value changes nothing.
            switch (tip)
            {
                case 0: q.generic = plusUnu(q.generic); break;
                case 1: q.facturiservicii = plusUnu(q.facturiservicii); break;
                case 2: q.facturimarfa = plusUnu(q.facturimarfa); break;
                case 3: q.facturiprotocol = plusUnu(q.facturiprotocol); break;
                case 4: q.extrasebancare = plusUnu(q.extrasebancare); break;
                case 5: q.achizitiiintracom = plusUnu(q.achizitiiintracom); break;
                case 6: q.importuri = plusUnu(q.importuri); break;
                case 7: q.bonurifiscale = plusUnu(q.bonurifiscale); break;
            }
        }

        private static string plusUnu(string s)
        {
            // Counts are kept as strings, with null or "" standing for zero: "" becomes "1" and
            // "3" becomes "4".
            if (s == null || s == "") return "1";
            return (Convert.ToInt32(s) + 1).ToString();
        }

        private void cbShowRecipise_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so an indeterminate state counts as unchecked.
            showRecipise = cbShowRecipise.IsChecked == true;
            // Refreshing makes the SPV view evaluate its items again with the new flag.
            cvsSpv.View.Refresh();
        }

        private void btnAngajatori_Click(object sender, RoutedEventArgs e)
        {
            FAngajatori f = new FAngajatori();
            // Modal; this window waits until the employers window is closed.
            f.ShowDialog();
        }

        /// <summary>
        /// Opens the D100 generator (tip 0) for month 12 of the year selected on the Vector tab,
        /// over the declarations in 3.Depuse and the archive ("4S").
        /// </summary>
        private void btnGD100_Click(object sender, RoutedEventArgs e)
        {
            // The year is the text of the item selected in the Vector tab's year combo.
            GD100 g = new GD100("4S", 0, 12, TabVector.cbAn.Items[TabVector.cbAn.SelectedIndex].ToString());
            g.ShowDialog();
        }
    }
}
