/*
 * Runs the startup and sign-in window. It keeps only one copy of the process running and resets
 * the shared Extra state. It lists usable certificates from the Windows personal store and, once
 * the user picks one and enters its PIN, checks them through the native setLocalCert call. The
 * text that call returns (servResponse) is parsed by checkUpdate. doChecks then chains background
 * tasks in a fixed order: checkUpdate, checkDuk, checkJava, updateDuk and finally loginOk, which
 * opens MainWindow. Each step starts only when the one before it succeeds. Window_Loaded must have
 * derived the install paths before any of this runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Newtonsoft.Json;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for login.xaml
    /// </summary>
    public partial class login : Window
    {
        /// <summary>
        /// Current-user registry key that holds the install root, UI choices such as
        /// cbCheckSpvOnStart, a few passwords and the saved PINs, which are stored under each
        /// certificate's thumbprint.
        /// </summary>
        private const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        /// <summary>
        /// Install root, read from the root registry value in Window_Loaded. distpath, dukpath,
        /// jrepath, javapath and dukjar are built from it there as nested paths, so all of them
        /// stay null until the window has loaded.
        /// </summary>
        private string path;
        private string distpath;
        private string jrepath;
        private string javapath;
        private string dukpath;
        private string dukjar;
        /// <summary>
        /// Diagnostic trace. Each startup step appends to it, and loginOk writes it once through
        /// Extra.ev_log. The constructor resets it, and doChecks starts it again with the app
        /// version.
        /// </summary>
        private string startLog = "";
        /// <summary>
        /// Native call that opens the chosen certificate with its PIN, optionally through a proxy.
        /// It writes the server's reply or an error code into r, whose capacity is passed as rLen.
        /// The bool comes back as a single byte.
        /// </summary>
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool setLocalCert([MarshalAs(UnmanagedType.LPStr)] string certUid, [MarshalAs(UnmanagedType.LPStr)] string certPin, [MarshalAs(UnmanagedType.LPStr)] string proxy_host, [MarshalAs(UnmanagedType.LPStr)] string proxy_userpass, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen);

        /// <summary>
        /// Registers another certificate and its PIN with the native library for parallel signing;
        /// getCerts calls it for each certificate that has a saved PIN. Its bool uses the default
        /// 4-byte marshaling.
        /// </summary>
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool addExtraCert([MarshalAs(UnmanagedType.LPStr)] string certUid, [MarshalAs(UnmanagedType.LPStr)] string certPin, [MarshalAs(UnmanagedType.LPStr)] string certDN);
        /// <summary>
        /// Text of the mesaj line in the server reply, shown to the user when checkUpdate reports a
        /// blocked account.
        /// </summary>
        private string loginMsg = "";
        /// <summary>
        /// forceJre, forceDuk, autoUpdateDuk and forceUpdateDuk are set from the server reply in
        /// checkUpdate. They decide whether checkJava, checkDuk and updateDuk reinstall or refresh.
        /// Only the constructor resets them.
        /// </summary>
        private bool forceJre = false;
        private bool forceDuk = false;
        private bool autoUpdateDuk = true;
        private bool forceUpdateDuk = false;
        /// <summary>
        /// Raw reply captured from setLocalCert in checkCert; checkUpdate reads it as
        /// newline-separated key:value lines.
        /// </summary>
        private string servResponse;
        /// <summary>
        /// Version text announced by the server. Besides being compared in checkUpdate, it forms
        /// the file name of the update archive in doChecks.
        /// </summary>
        private string appVer = "";
        /// <summary>
        /// Unread count from the server reply; when it is positive, loginOk shows the Mesagerie
        /// window before MainWindow.
        /// </summary>
        private int unread = 0;
        /// <summary>
        /// Forces the DUK folder to be wiped and downloaded again whatever its state. It is set by
        /// checkDuk when files are missing, by updateDuk after a failure and by btnRetry3. Only
        /// buttonRetry_click clears it, so otherwise it stays set across retries.
        /// </summary>
        private bool _internForce = false;
        /// <summary>
        /// Reports whether the current Windows identity belongs to the built-in Administrators
        /// role.
        /// </summary>
        public static bool IsAdministrator()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Runs before Window_Loaded, so it uses no install paths. It resets every shared Extra
        /// collection, deletes leftover comm.txt and debug.log, merges an old config file and fills
        /// the certificate list through getCerts.
        /// </summary>
        public login()
        {
            {
                InitializeComponent();
                // Sets the current thread's culture to en-US. Number and date formatting for code
                // on this thread then uses a decimal dot and US date order, whatever the regional
                // settings are.
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);
                System.Diagnostics.Process curp = System.Diagnostics.Process.GetCurrentProcess();
                bool isrunning = false;
                // The current process always matches its own name, so this block always runs. When
                // no other copy exists, the first recount inside the loop ends it at once.
                if (System.Diagnostics.Process.GetProcesses().Count(p => p.ProcessName == curp.ProcessName) >= 1)
                {
                    isrunning = true;
                    // Up to three rounds. Each round kills every other process with the same name
                    // and then recounts. The loop stops as soon as only this process remains;
                    // otherwise it waits 500 ms, so it spends at most about 1.5 s.
                    for (int fcount = 3; fcount > 0; fcount--)
                    {
                        foreach (System.Diagnostics.Process srp in System.Diagnostics.Process.GetProcessesByName(curp.ProcessName))
                        {
                            if (srp.Id != curp.Id)
                            {
                                try
                                {
                                    // Kill can fail, for example for a process that is already
                                    // exiting or belongs to another user. Such failures are
                                    // ignored and the recount decides.
                                    srp.Kill();
                                }
                                catch { }
                            }
                        }
                        if (System.Diagnostics.Process.GetProcesses().Count(p => p.ProcessName == curp.ProcessName) <= 1)
                        {
                            isrunning = false;
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    // After three rounds with another copy still alive, the user is told to end it
                    // from Task Manager and this instance exits.
                    if (isrunning)
                    {
                        MessageBox.Show("Aplicatia obdelix rulează deja! Dacă nu apare deschisă pe desktop, vă rugam să o închideți din Task Manager (CTRL-ALT-DEL).", "obdelix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        System.Environment.Exit(0);
                        return;
                    }
                }
            }

            // Restores the checkbox from the registry; only the exact string 1 counts as checked.
            if (((string)(Microsoft.Win32.Registry.GetValue(regPath, "cbCheckSpvOnStart", ""))) == "1")
            {
                cbCheckSpvOnStart.IsChecked = true;
            }
            // Extra holds static state shared with the rest of the application, so each field is
            // reset here before any certificate is chosen. limita4200 and mRecp start at 190 and
            // 1, and the server reply in checkUpdate may replace them.
            Extra.store = null;
            Extra.limita4200 = 190;
            Extra.certUid = "";
            Extra.lastSpvGetList = "";
            Extra.mRecp = 1;
            Extra.semnareHash = new Dictionary<string, string>();
            // Ensures doTSync is 1, writing it only when it holds anything else.
            if (((string)(Microsoft.Win32.Registry.GetValue(regPath, "doTSync", ""))) != "1")
            {
                Microsoft.Win32.Registry.SetValue(regPath, "doTSync", "1");
            }
            // When cbEvidentaHash is 1, semnareLink.txt is read as a JSON object of string pairs
            // into Extra.semnareHash. A malformed file is logged, and the empty dictionary created
            // just above is kept.
            if (((string)(Microsoft.Win32.Registry.GetValue(regPath, "cbEvidentaHash", ""))) == "1")
            {
                try
                {
                    if (File.Exists("semnareLink.txt"))
                    {
                        Extra.semnareHash = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText("semnareLink.txt"));
                    }
                }
                catch (Exception ehash)
                {
                    Extra.ev_log(ehash.ToString(), true);
                }
            }
            Extra.cuiNuiInfo = new Extra.CuiNuiInfo();
            Extra.cuiNuiInfo.cuiInfo = new Dictionary<string, Extra.CuiInfo>();
            Extra.cuiNuiInfo.nuiInfo = new Dictionary<string, Extra.NuiInfo>();
            Extra.cui_permis = new Dictionary<string, string>();
            Extra.certAlias = new Dictionary<string, string>();
            Extra.responsabilCui = new Dictionary<string, List<string>>();
            Extra.responsabilEmail = new Dictionary<string, string>();
            Extra.certs = new Dictionary<string, X509Certificate2>();
            startLog = "";
            forceUpdateDuk = forceJre = forceDuk = false;
            autoUpdateDuk = true;
            unread = 0;
            // Selects TLS 1.2 for all later WebClient requests in the process, including the
            // downloads, the update and the VAT queries in checkSpv.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                if (File.Exists("comm.txt"))
                {
                    File.Delete("comm.txt");
                }
            }
            catch { }
            try
            {
                if (File.Exists("debug.log"))
                {
                    File.Delete("debug.log");
                }
            }
            catch { }
            // Creates an empty n4s_local.db when it is missing. Close releases the stream that
            // File.Create returns, so the file is not left open.
            if (!File.Exists("n4s_local.db"))
            {
                File.Create("n4s_local.db").Close();
            }
            // Carries settings across an update. Each add element in <exe>.config.old adds or
            // overwrites the same key in the current exe config. The config is then saved and
            // appSettings refreshed, so ConfigurationManager.AppSettings, which checkCert reads,
            // sees the values. Finally the old file is deleted.
            try
            {
                if (System.IO.File.Exists(AppDomain.CurrentDomain.FriendlyName + ".config.old"))
                {
                    XmlDocument xmlD = new XmlDocument();
                    xmlD.Load(AppDomain.CurrentDomain.FriendlyName + ".config.old");
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    KeyValueConfigurationCollection cfgColl = config.AppSettings.Settings;
                    // This loop throws when the old file lacks configuration/appSettings, or when
                    // an add element lacks key or value. The catch then logs the error and the old
                    // file's text. The file is left in place, so the merge is tried again on the
                    // next start.
                    foreach (XmlNode node in xmlD["configuration"]["appSettings"].ChildNodes)
                    {
                        if (node.Name.ToLower() == "add")
                        {
                            if (cfgColl[node.Attributes["key"].Value] == null)
                            {
                                cfgColl.Add(node.Attributes["key"].Value, node.Attributes["value"].Value);
                            }
                            else
                            {
                                cfgColl[node.Attributes["key"].Value].Value = node.Attributes["value"].Value;
                            }
                        }
                    }
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
                    System.IO.File.Delete(AppDomain.CurrentDomain.FriendlyName + ".config.old");
                }
            }
            catch (Exception ecf)
            {
                Extra.ev_log(@"Eroare preluare config vechi " + ecf.ToString() + ":", true);
                try
                {
                    Extra.ev_log(File.ReadAllText(AppDomain.CurrentDomain.FriendlyName + ".config.old"), true);
                }
                catch { }
            }
            // Fills cbCertificat now; the selection handler then loads any saved PIN for the first
            // certificate.
            getCerts();

        }
        /// <summary>
        /// Persists the checkbox as the string 1 or 0; checkSpv reads the same value on each login.
        /// </summary>
        private void CbCheckSpvOnStart_Click(object sender, RoutedEventArgs e)
        {
            if (cbCheckSpvOnStart.IsChecked == true)
            {
                Microsoft.Win32.Registry.SetValue(regPath, "cbCheckSpvOnStart", "1", Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                Microsoft.Win32.Registry.SetValue(regPath, "cbCheckSpvOnStart", "0", Microsoft.Win32.RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Builds four unstarted tasks linked through ContinueWith and starts only the first. Each
        /// continuation starts the next task only on success, so a failure leaves the later steps
        /// unstarted and shows the retry controls. Continuations run on pool threads, so every UI
        /// change goes through Dispatcher.Invoke. A file named updatefailed in the working
        /// directory is checked first; it changes how a pending update is handled.
        /// </summary>
        public void doChecks()
        {
            // Task order is checkUpdate, then checkDuk, then checkJava, then updateDuk, then
            // loginOk.
            Task<int> t = new Task<int>(checkUpdate);
            Task<int> downloadJava = new Task<int>(checkJava);
            Task<int> downloadDuk = new Task<int>(checkDuk);
            Task<int> doUpdateDuk = new Task<int>(updateDuk);
            startLog = "v" + Application.Current.FindResource("appVersion") + " doChecks. ";
            bool lastUpdateFailed = false;
            if (File.Exists(Environment.CurrentDirectory + "\\" + "updatefailed"))
            {
                lastUpdateFailed = true;
            }
            try
            {
                // checkUpdate results: 0 continue, 1 server version differs, 2 not registered, 3
                // not activated, 4 blocked. 10 or any other value means the reply was unusable.
                t.ContinueWith((r) =>
                {
                    if (r.Result == 0 || r.Result == 1)
                    {
                        if (r.Result == 0)
                        {
                            downloadDuk.Start();
                        }
                        else
                        {
                            // If an earlier update left the updatefailed marker, its text is
                            // logged and the user may skip this update. No continues with the DUK
                            // check on the current version.
                            if (lastUpdateFailed)
                            {
                                Extra.ev_log("Update failed: " + File.ReadAllText(Environment.CurrentDirectory + "\\" + "updatefailed"), true);
                                if (MessageBox.Show("ATENTIE! Aplicația a detectat o actualizare nereușită. Doriți să reîncercați actualizarea ?\n\nDacă alegeți nu, se continuă cu deschiderea versiunii neactualizate.\n\nDacă problema persistă, contactați departamentul tehnic.", "Actualizare", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                                {
                                    downloadDuk.Start();
                                    return;
                                }
                            }
                            // Switches pb1 from indeterminate to a 0 to 100 scale, which
                            // DownloadProgressChanged then drives.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                tbInfoS2.Text = @"Actualizare aplicație. Vă rog așteptați.";
                                pb1.Maximum = 100;
                                pb1.IsIndeterminate = false;
                            });
                            try
                            {
                                // The marker is removed before downloading, so a failure in this
                                // attempt is not confused with an earlier one.
                                try
                                {
                                    File.Delete(Environment.CurrentDirectory + "\\updatefailed");
                                }
                                catch { }
                                // The archive URL is the appDownloadUrl resource followed by the
                                // server's version and .zip. For version 2.15 it ends in 2.15.zip.
                                Uri appUrl = new Uri((string)Application.Current.FindResource("appDownloadUrl") + appVer + ".zip");
                                WebClient client1 = new WebClient(100000)
                                {
                                    CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore)
                                };
                                client1.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        pb1.Value = e.ProgressPercentage;
                                    });
                                };
                                // DownloadFileAsync returns at once. The completion handler sets
                                // this event whatever the outcome, and WaitOne blocks the pool
                                // thread until then while progress goes to pb1 on the UI thread.
                                // The completion arguments are not read, so a failed download
                                // shows up only when update.zip is extracted.
                                System.Threading.ManualResetEvent downloadDone = new System.Threading.ManualResetEvent(false);
                                client1.DownloadFileCompleted += (object s, System.ComponentModel.AsyncCompletedEventArgs e) =>
                                {
                                    downloadDone.Set();
                                };

                                string zipTo = Environment.CurrentDirectory + "\\update";
                                client1.DownloadFileAsync(appUrl, Environment.CurrentDirectory + "\\update.zip");
                                downloadDone.WaitOne();
                                // Removes any earlier update folder, trying up to 10 times 250 ms
                                // apart. If the folder still exists the attempt is abandoned,
                                // because ExtractToDirectory will not write over existing files.
                                int ddflag = 10;
                                while (Directory.Exists(zipTo))
                                {
                                    Directory.Delete(zipTo, true);
                                    Thread.Sleep(250);
                                    --ddflag;
                                    if (ddflag <= 0)
                                        break;
                                }
                                if (Directory.Exists(zipTo))
                                {
                                    throw new Exception("Nu am putut sterge dir " + zipTo);
                                }
                                ZipFile.ExtractToDirectory(Environment.CurrentDirectory + "\\update.zip", zipTo);
                                File.Delete(Environment.CurrentDirectory + "\\update.zip");
                                // Starts 4supdate.exe from the working directory and exits at
                                // once, so nothing after this line runs on success.
                                System.Diagnostics.Process.Start("4supdate.exe");
                                System.Environment.Exit(0);

                            }
                            catch (Exception eeuu)
                            {
                                Extra.ev_log("update " + eeuu.ToString(), true);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // A full disk is recognised only by the words not enough space
                                    // in the lower-cased exception text; every other failure gets
                                    // the generic message.
                                    if (eeuu.ToString().ToLower().Contains("not enough space"))
                                    {
                                        MessageBox.Show("Aplicația nu a putut fi actualizată deoarece nu aveți suficient spațiu pe disc!");
                                    }
                                    tbInfoS2.Text = @"Eroare la actualizarea aplicației!";
                                    tbInfoS2.Foreground = new SolidColorBrush(Colors.DarkRed);
                                    tbInfoS2.FontWeight = FontWeights.DemiBold;
                                    pb1.Visibility = Visibility.Collapsed;
                                    tbInfoS3.Text = @"Verificați conexiunea la internet și încercați din nou. Daca eroarea persistă, contactați departamentul tehnic 4 secunde.";
                                    btnRetry.Visibility = Visibility.Visible;
                                });
                            }
                        }
                    }
                    else if (r.Result == 2 || r.Result == 3 || r.Result == 4)
                    {
                        // For 2, NewCert is shown so the user can register; for 3 and 4 only a
                        // message is shown. All three return to the login panel with the button
                        // enabled again. Setting IsChecked in code does not raise Click, so the
                        // registry value stays unchanged while the checkbox is forced on and
                        // hidden.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (r.Result == 2)
                            {
                                NewCert nc = new NewCert();
                                nc.ShowDialog();
                                if (nc.regFinished) { MessageBox.Show("Utilizator creat/actualizat cu succes, închideți acest pop-up și intrați în aplicație.\n\nPentru asistență sau mai multe informații, contactați departamentul tehnic.", "Confirmare înregistrare", MessageBoxButton.OK, MessageBoxImage.Asterisk); }
                            }
                            if (r.Result == 3) { MessageBox.Show("Nu ați activat certificatul. Vă rugăm sa vă verificați adresa de email și să urmați instrucțiunile din mesajul de activare.\n\nDacă problema persistă, contactați departamentul tehnic.", "Activare certificat", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
                            if (r.Result == 4) { MessageBox.Show("Contul dumneavoastră este blocat. Motivul blocării\n\n" + loginMsg + "\n\nPentru mai multe informații, contactați departamentul comercial.", "Cont blocat", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
                            spUpdate.Visibility = Visibility.Collapsed;
                            spLogin.Visibility = Visibility.Visible;
                            cbCheckSpvOnStart.IsChecked = true;
                            cbCheckSpvOnStart.Visibility = Visibility.Hidden;
                            btnLogin.Content = @"Deschide aplicația";
                            btnLogin.IsEnabled = true;
                            btnLogin.Opacity = 100;
                        });
                    }
                    else
                    {
                        // Result 10 or any other value: the server reply could not be used, so
                        // only the retry button is offered.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            btnRetry.IsEnabled = true;
                            tbInfoS2.Text = @"Nu am putut contacta serverul obdelix!";
                            tbInfoS2.Foreground = new SolidColorBrush(Colors.DarkRed);
                            tbInfoS2.FontWeight = FontWeights.DemiBold;
                            pb1.Visibility = Visibility.Collapsed;
                            tbInfoS3.Text = @"Verificați conexiunea la internet și încercați din nou. Daca eroarea persistă, contactați departamentul tehnic 4 secunde.";
                            btnRetry.Visibility = Visibility.Visible;
                        });
                    }
                });
                // checkDuk returns 0 or 2, and only 0 moves on to checkJava. checkDuk may itself
                // run Download.jar with javapath, which is checked only in the next step.
                downloadDuk.ContinueWith((r) =>
                {
                    if (r.Result == 0)
                    {
                        downloadJava.Start();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            tbInfoS2.Text = @"Nu am putut instala DUKIntegrator!";
                            tbInfoS2.Foreground = new SolidColorBrush(Colors.DarkRed);
                            tbInfoS2.FontWeight = FontWeights.DemiBold;
                            pb1.Visibility = Visibility.Collapsed;
                            tbInfoS3.Text = @"Verificați conexiunea la internet și încercați din nou. Daca eroarea persistă, contactați departamentul tehnic 4 secunde.";
                            btnRetry.Visibility = Visibility.Visible;
                        });
                    }
                });
                // checkJava returns 0 or 2; on 0 the DUK version check runs.
                downloadJava.ContinueWith((r) =>
                {
                    if (r.Result == 0)
                    {
                        doUpdateDuk.Start();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            tbInfoS2.Text = @"Nu am putut instala Java!";
                            tbInfoS2.Foreground = new SolidColorBrush(Colors.DarkRed);
                            tbInfoS2.FontWeight = FontWeights.DemiBold;
                            pb1.Visibility = Visibility.Collapsed;
                            tbInfoS3.Text = @"Verificați conexiunea la internet și încercați din nou. Daca eroarea persistă, contactați departamentul tehnic 4 secunde.";
                            btnRetry.Visibility = Visibility.Visible;
                        });
                    }
                });
                // updateDuk returns 100 when the published version list could not be downloaded.
                // Login then continues after a notice; on 0 it continues silently.
                doUpdateDuk.ContinueWith((r) =>
                {
                    if (r.Result == 100)
                    {
                        MessageBox.Show("Validare versiuni DUK Integrator pe site-ul ANAF eșuată. Aplicația va porni normal și veți putea actualiza manual validatoarele, daca este cazul.", "obdeLix", MessageBoxButton.OK);
                        loginOk();
                    }
                    else if (r.Result == 0)
                    {
                        loginOk();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            tbInfoS1.Visibility = Visibility.Collapsed;
                            tbInfoS2.Text = @"Nu am putut actualiza DUKIntegrator!";
                            tbInfoS2.Foreground = new SolidColorBrush(Colors.DarkRed);
                            tbInfoS2.FontWeight = FontWeights.DemiBold;
                            pb1.Visibility = Visibility.Collapsed;
                            tbInfoS3.Text = @"Această situație poate fi cauzată de indisponbilitatea serverelor ANAF, probleme la accesul internet sau de antivirusul local. Puteți continua fără actualizare însă este recomandat să re-încercați actualizarea sau să actualizați manual din secțiunea 'Setări'.";
                            btnRetry.Visibility = Visibility.Visible;
                            btnRetry2.Visibility = Visibility.Visible;
                            btnRetry3.Visibility = Visibility.Visible;
                        });
                    }
                });
                // Only now does the chain begin; creating the tasks above runs nothing.
                t.Start();
            }
            catch (Exception e)
            {
                Extra.ev_log("Init: " + e.ToString() + "\n", true);
            }
        }
        /// <summary>
        /// Runs on a pool thread from loginOk and always returns 0. When the registry flag is 1, it
        /// asks Extra.getSpvListR for the permitted CUI list and replaces Extra.cui_permis with it.
        /// It then sends those CUIs in batches to the public ANAF VAT-payer REST service and
        /// forwards each answer to the application's pushInfo endpoint. Extra.reloadCui runs
        /// whatever happens.
        /// </summary>
        private int checkSpv()
        {
            if (((string)(Microsoft.Win32.Registry.GetValue(regPath, "cbCheckSpvOnStart", ""))) != "1")
            {
                return (0);
            }
            try
            {
                // Sets Extra.reqFullSpv before calling Extra.getSpvListR, whose outcome text is
                // then read from Extra.lastSpvError.
                Extra.reqFullSpv = true;
                if (Extra.getSpvListR())
                {
                    Extra.ev_log("login/checkSPV, lista cui permise de la SPV ANAF: " + Extra.lastSpvError, false);
                    // A usable reply contains ##OK##. The list is taken from character 6 onward,
                    // so the marker must open the text: ##OK##123,456 gives the CUIs 123 and 456.
                    if (Extra.lastSpvError.Contains("##OK##"))
                    {
                        string cerere = "";
                        string fdate;
                        DateTime dtNow = DateTime.Now;
                        fdate = dtNow.ToString("yyyy-MM-dd");
                        int cflag = 1, spcheck = 0;
                        // Split always yields at least one element, so the Length test below
                        // always passes and cui_permis is always replaced. An empty list becomes a
                        // single empty entry.
                        string[] lista = Extra.lastSpvError.Substring(6).Split(',');
                        Extra.ev_log("login/checkSPV, Compunere cerere pentru nr cui: " + lista.Length.ToString(), false);
                        if (lista.Length > 0)
                        {
                            Extra.cui_permis.Clear();
                        }
                        // Builds JSON arrays of up to 90 {cui, data} objects dated today. cflag
                        // counts the position in the current batch and spcheck the position
                        // overall; a batch closes at its 90th item or at the last item. With 200
                        // CUIs, requests go out after items 90, 180 and 200, holding 90, 90 and 20
                        // objects. CUIs of 10 or more characters are left out of the request but
                        // still counted.
                        foreach (string ls in lista)
                        {
                            // Add throws on a repeated CUI. The outer catch then logs it and the
                            // rest of the list is dropped, though reloadCui still runs.
                            Extra.cui_permis.Add(ls, ls);
                            if (cflag == 1)
                            {
                                cerere = " [ ";
                            }
                            if (ls.Length < 10)
                            {
                                cerere = cerere + "{ \"cui\":" + ls + ", \"data\":\"" + fdate + "\"},";
                            }
                            spcheck++;
                            cflag++;
                            if (cflag > 90 || (spcheck == lista.Length))
                            {
                                cflag = 1;
                                // Drops the trailing comma and closes the array. If every CUI in a
                                // batch was skipped, ' [ ' becomes ' []'.
                                cerere = cerere.Substring(0, cerere.Length - 1) + "]";
                                Extra.ev_log("login/checkSPV,cerere tva: " + cerere, false);
                                try
                                {
                                    WebClient wc = new WebClient
                                    {
                                        Headers = { [HttpRequestHeader.ContentType] = "application/json" }

                                    };
                                    // Each batch is one POST. A failure is logged and the loop
                                    // goes on with the next batch.
                                    string retTvaAnaf = wc.UploadString(@"https://webservicesp.anaf.ro/PlatitorTvaRest/api/v8/ws/tva", cerere);
                                    System.Collections.Specialized.NameValueCollection formd = new System.Collections.Specialized.NameValueCollection();
                                    formd.Add("certUid", Extra.certUid);
                                    formd.Add("action", "anafTva");
                                    formd.Add("data", retTvaAnaf);
                                    formd.Add("tvarequest", cerere);
                                    WebClient wcc = new WebClient();
                                    wcc.UploadValues((string)Application.Current.FindResource("appUrl") + "/api/pushInfo", "POST", formd);
                                }
                                catch (Exception spv1ee)
                                {
                                    Extra.ev_log(@"login/cerereTva " + spv1ee.ToString(), true);
                                }
                            }
                        }
                    }

                }
                else
                {
                    Extra.ev_log(@"checkSPV " + Extra.lastSpvError, true);
                    MessageBox.Show("Nu s-a putut descărca lista de mesaje SPV de la ANAF.\r\n\r\n" +
                   "Verificați dacă aveți o aplicație antivirus care blochează accesul aplicației obdelix la internet. Aplicația obdelix trebuie să fie în lista de permisiuni a antivirusului.\r\n\r\n" +
                   "Dacă problema persistă, contactați departamentul tehnic.\r\n\r\nDetalii suplimentare:\r\n" + Extra.lastSpvError, "obdelix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception eee)
            {
                Extra.ev_log(@"checkSPV " + eee.ToString(), true);
            }
            Extra.reloadCui();
            return (0);
        }
        /// <summary>
        /// Last step of the login chain. It is reached from the updateDuk continuation on a pool
        /// thread, or from btnRetry2 on the UI thread. It adds every loaded certificate to startLog
        /// with serial, label and hash, marks Extra.mycert with ***, and logs the whole startup
        /// trace. It then runs checkSpv and finally opens MainWindow and closes this window.
        /// </summary>
        void loginOk()
        {
            startLog = startLog + "<br>";
            foreach (KeyValuePair<string, X509Certificate2> certkey in Extra.certs)
            {
                startLog = startLog + "\n\n" + certkey.Value.GetSerialNumberString() + " : " + certkey.Key + " (" + certkey.Value.GetCertHashString().ToUpper() + ")";
                // Reference comparison. ButtonLogin_Click takes mycert from Extra.certs, so the
                // matching entry is the same object.
                if (certkey.Value == Extra.mycert)
                {
                    startLog = startLog + "***";
                }
            }
            Extra.ev_log(startLog, false);
            try
            {
                // The rest is queued on the UI thread. checkSpv runs in its own task, and its
                // continuation marshals back before any window is created.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    tbInfoS2.Text = @"Verificare mesaje noi SPV...";
                    Task<int> t = new Task<int>(checkSpv);
                    t.ContinueWith((r) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (r.Result == 10)
                            {
                                MessageBox.Show("A apărut o problema la selectarea certificatului. Vă rugăm să încercați din nou.\r\n\r\nDacă problema persistă, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Stop);
                                throw new Exception("setLocalCert failed");
                            }
                            else
                            {
                                // Unread messages are shown first, in a modal Mesagerie window,
                                // with this window hidden meanwhile.
                                if (unread > 0)
                                {
                                    Visibility = Visibility.Hidden;
                                    Mesagerie msgcri = new Mesagerie(false);
                                    msgcri.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                    msgcri.ShowDialog();
                                }
                                // Any exception while building or showing MainWindow is reported,
                                // logged and ends the process.
                                try
                                {
                                    MainWindow mwnd = new MainWindow();
                                    mwnd.Show();
                                    this.Close();
                                }
                                catch (Exception te)
                                {
                                    MessageBox.Show("A apărut o problema la deschiderea aplicației. Vă rugăm să încercați din nou.\r\n\r\nDacă problema persistă, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Stop);
                                    Extra.ev_log("loginOk " + te.ToString(), true, true);
                                    System.Environment.Exit(0);
                                }

                            }
                        });
                    });
                    t.Start();
                });

            }
            catch (Exception e)
            {
                MessageBox.Show("A apărut o problema la deschiderea aplicației. Vă rugăm să încercați din nou.\r\n\r\nDacă problema persistă, contactați departamentul tehnic.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Stop);
                Extra.ev_log("loginOk " + e.ToString(), true);
                System.Environment.Exit(0);
            }

        }
        /// <summary>
        /// Parses servResponse, filled by checkCert, into Extra fields and this window's flags, and
        /// returns the code that doChecks branches on. Lines are split on ':' and used only when
        /// they have exactly two parts, so a value containing a colon is ignored. The result is 1
        /// when the version differs, replaced by 2, 3 or 4 for the userEmail markers NOTREGISTERED,
        /// NOTACTIVATED and BLOCAT, and 10 when a required value is missing or anything throws.
        /// </summary>
        private int checkUpdate()
        {
            int retv = 0;
            appVer = "";
            Extra.certUid = "";
            startLog += "checkUpdate. ";
            Application.Current.Dispatcher.Invoke(() =>
            {
                tbInfoS2.Text = @"Verificare versiuni noi aplicație.";
            });

            try
            {
                // Defaults before parsing: zileSpv stays 4 if the reply has no spvLastSync line.
                Extra.userMail = "";
                Extra.zileSpv = 4;
                string[] lines = servResponse.Split('\n');
                foreach (string line in lines)
                {
                    string[] twopart = line.Split(':');
                    if (twopart.Length == 2)
                    {
                        if (twopart[0] == "spvLastSync")
                        {
                            // spvLastSync is a Unix time in seconds; a value that does not parse
                            // counts as 0.
                            long lts = 0;
                            try
                            {
                                lts = Convert.ToInt64(twopart[1]);
                            }
                            catch
                            {
                                lts = 0;
                            }
                            // Whole days since that time: the seconds difference is divided by
                            // 86400 and truncated. zileSpv is that count plus one, but 10 when
                            // fewer than 10 days have passed and 59 when more than 59 have. So 3
                            // days gives 10, 20 gives 21, 59 gives 60, and 100 or an unparsable
                            // value gives 59.
                            int uts = (int)((long)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds) - lts) / (60 * 60 * 24);
                            Extra.zileSpv = uts + 1;
                            if (uts < 10)
                            {
                                Extra.zileSpv = 10;
                            }
                            if (uts > 59)
                            {
                                Extra.zileSpv = 59;
                            }
                        }
                        // spvListaAzi becomes 0 when the value is not an integer.
                        if (twopart[0] == "spvListaAzi")
                        {
                            try
                            {
                                Extra.spvListaAzi = Convert.ToInt32(twopart[1]);
                            }
                            catch
                            {
                                Extra.spvListaAzi = 0;
                            }
                        }
                        if (twopart[0] == "mobile_id")
                        {
                            Extra.contabilId = twopart[1];
                        }
                        if (twopart[0] == "certUid")
                        {
                            Extra.certUid = twopart[1];
                        }
                        if (twopart[0] == "userEmail")
                        {
                            Extra.userMail = twopart[1];
                        }
                        if (twopart[0] == "mesaj")
                        {
                            loginMsg = twopart[1];
                        }
                        if (twopart[0] == "clientcui")
                        {
                            Extra.cui = twopart[1];
                        }
                        // limita4200 keeps the constructor's 190 when the value is empty or not an
                        // integer.
                        if (twopart[0] == "limita4200" && twopart[1] != "")
                        {
                            try
                            {
                                Extra.limita4200 = Convert.ToInt32(twopart[1]);
                            }
                            catch { }
                        }
                        // unread becomes 0 when the value is not an integer.
                        if (twopart[0] == "unread")
                        {
                            int i = 0;
                            try
                            {
                                i = Convert.ToInt32(twopart[1]);
                            }
                            catch { }
                            unread = i;
                        }
                        // Both versions are parsed as float and compared as numbers. So 2.1 and
                        // 2.10 are equal and need no update, while 2.15 against a local 2.14 gives
                        // 1. An unparsable version throws and yields 10. appVer keeps the server's
                        // text for the download URL.
                        if (twopart[0] == "version")
                        {
                            appVer = twopart[1];
                            if (Convert.ToSingle(twopart[1]) != Convert.ToSingle(Application.Current.FindResource("appVersion")))
                            {
                                retv = 1;
                            }
                        }
                        if (twopart[0] == "lastspv")
                        {
                            Extra.lastSpvGetList = twopart[1];
                        }
                        // mRecp becomes 2 only for the value 2; otherwise it keeps the
                        // constructor's 1.
                        if (twopart[0] == "mRecp" && twopart[1] == "2")
                        {
                            Extra.mRecp = 2;
                        }
                        // The force flags are only ever switched on here, and autoUpdateDuk only
                        // off. They are not reset at the start of this method, so a retry in the
                        // same window keeps what an earlier reply set.
                        if (twopart[0] == "forceJre")
                        {
                            if (twopart[1] == "1")
                            {
                                forceJre = true;
                            }
                        }
                        if (twopart[0] == "forceDuk")
                        {
                            if (twopart[1] == "1")
                            {
                                forceDuk = true;
                            }
                        }
                        if (twopart[0] == "autoUpdateDuk")
                        {
                            if (twopart[1] == "0")
                            {
                                autoUpdateDuk = false;
                            }
                        }
                        if (twopart[0] == "forceUpdateDuk")
                        {
                            if (twopart[1] == "1")
                            {
                                forceUpdateDuk = true;
                            }
                        }
                        // pcui adds comma-separated CUIs to cui_permis, skipping empty parts and
                        // ones already present. checkSpv may later replace the whole dictionary.
                        if (twopart[0] == "pcui")
                        {
                            foreach (string pcui in twopart[1].Split(','))
                            {
                                if (pcui != "")
                                {
                                    if (!Extra.cui_permis.ContainsKey(pcui))
                                        Extra.cui_permis.Add(pcui, pcui);
                                }
                            }
                        }
                        if (twopart[0] == "extra")
                        {
                            Extra.clientExtra = twopart[1].Trim();
                        }
                    }
                }
                // userEmail must be present. When certUid is missing, userEmail must be one of the
                // three status markers; anything else yields 10.
                if (Extra.userMail == "")
                {
                    throw new Exception("Credential not present");
                }
                if (Extra.certUid == "")
                {
                    if (Extra.userMail != "NOTREGISTERED" && Extra.userMail != "NOTACTIVATED" && Extra.userMail != "BLOCAT")
                    {
                        throw new Exception("Credential not present(2)");
                    }
                }
                // A status marker replaces a pending version update, so an unregistered user gets
                // 2 even when the version differs.
                if (Extra.userMail == "NOTREGISTERED")
                {
                    retv = 2;
                }
                if (Extra.userMail == "NOTACTIVATED")
                {
                    retv = 3;
                }
                if (Extra.userMail == "BLOCAT")
                {
                    retv = 4;
                }
                // A missing version line yields 10 even with a status marker, since this check
                // comes last.
                if (appVer == "")
                {
                    throw new Exception("Wrong version syntax");
                }
            }
            catch (Exception e)
            {
                retv = 10;
                Extra.ev_log("checkUpdate: " + e.ToString() + "\n", true);
            }

            startLog = startLog + " i: " + retv.ToString() + "; forceJre " + forceJre.ToString() + "; forceDuk " + forceDuk.ToString() + "; autoUpdateDuk " + autoUpdateDuk.ToString() + "; forceUpdateDuk " + forceUpdateDuk.ToString();
            return retv;
        }

        /// <summary>
        /// Returns 0 when the runtime at jrepath, with java.exe under bin, is present and not
        /// forced, or after a successful download and extraction. Returns 2 when the download or
        /// extraction fails.
        /// </summary>
        private int checkJava()
        {
            int rv = 0;
            startLog = startLog + " checkJava. ";
            Application.Current.Dispatcher.Invoke(() =>
            {
                tbInfoS2.Text = @"Verificare instalare Java.";
            });
            if ((forceJre) || (!Directory.Exists(jrepath)) || (!File.Exists(javapath)))
            {
                // Removes an existing JRE folder, trying up to 10 times 250 ms apart. Unlike the
                // application update, a folder that will not delete does not stop the download
                // here.
                int dflag = 10;
                while (Directory.Exists(jrepath))
                {
                    Directory.Delete(jrepath, true);
                    Thread.Sleep(250);
                    --dflag;
                    if (dflag == 0)
                        break;
                }
                try
                {
                    Directory.CreateDirectory(jrepath);
                }
                catch { }
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        tbInfoS2.Text = @"Descărcare Java JRE. Vă rog așteptați.";
                        pb1.Maximum = 100;
                        pb1.IsIndeterminate = false;
                    });
                    Uri jreUrl = new Uri((string)Application.Current.FindResource("jreDownloadUrl"));
                    WebClient client2 = new WebClient(100000)
                    {
                        CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore)
                    };
                    client2.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            pb1.Value = e.ProgressPercentage;
                        });
                    };
                    System.Threading.ManualResetEvent downloadDone = new System.Threading.ManualResetEvent(false);
                    client2.DownloadFileCompleted += (object s, System.ComponentModel.AsyncCompletedEventArgs e) =>
                    {
                        downloadDone.Set();
                    };

                    // Same blocking pattern as the application update: the event is set whatever
                    // the outcome, so a failed download shows up as an extraction error and
                    // returns 2.
                    client2.DownloadFileAsync(jreUrl, jrepath + "\\jre.zip");
                    downloadDone.WaitOne();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb1.IsIndeterminate = true;
                        tbInfoS2.Text = @"Dezarhivare Java.";
                    });
                    // The archive is extracted into the folder it was downloaded to, then removed;
                    // a failed delete is ignored.
                    ZipFile.ExtractToDirectory(jrepath + "\\jre.zip", jrepath);
                    try
                    {
                        File.Delete(jrepath + "\\jre.zip");
                    }
                    catch { }
                }
                catch (Exception e)
                {
                    Extra.ev_log("checkJava: " + e.ToString() + "\n", true);
                    rv = 2;
                }
            }
            return rv;
        }
        /// <summary>
        /// Makes sure the DUK install under dukpath is complete: every file in krequired, plus
        /// dukjar, must exist. If the folder exists but files are missing, the user is warned and
        /// the method calls itself once with _internForce set, which leads to a reinstall. A
        /// reinstall deletes the folder, downloads and extracts dukDownloadUrl, sets
        /// dukManualUpdate and runs Download.jar, waiting for it to exit. Returns 0, or 2 when the
        /// reinstall throws.
        /// </summary>
        private int checkDuk()
        {
            int rv = 0;
            startLog = startLog + " checkDuk. ";
            Application.Current.Dispatcher.Invoke(() =>
            {
                tbInfoS2.Text = @"Verificare instalare DUKIntegrator.";
            });
            bool lipsescFisiere = false;
            // Paths relative to dukpath; each missing one is added to fmissing for the warning.
            string[] krequired = { @"\Download.jar", @"\lib\bcmail-jdk15-145.jar", @"\lib\bcprov-jdk15-145.jar", @"\lib\D112Pdf.jar", @"\lib\D112Validator.jar", @"\lib\DecPdf.jar", @"\lib\DecValidation.jar", @"\lib\iText-5.0.4.jar", @"\lib\Validator.jar", @"\config\aladdin.cfg", @"\config\athena.cfg", @"\config\config.properties", @"\config\cryptoID.cfg", @"\config\epass3000.cfg", "\\config\\gemalto.cfg", @"\config\oberthur.cfg", @"\config\safeNet.cfg", @"\config\schlumberger.cfg" };
            string fmissing = "";
            foreach (string krf in krequired)
            {
                if (!File.Exists(dukpath + krf))
                {
                    fmissing += krf + "\r\n";
                    lipsescFisiere = true;
                }
            }
            if (!File.Exists(dukjar))
            {
                fmissing += dukjar + "\r\n";
                lipsescFisiere = true;
            }
            // Only an existing but incomplete folder brings the warning. A missing folder or a
            // missing dukjar reinstalls silently through the next condition.
            if ((!forceDuk) && (!_internForce) && Directory.Exists(dukpath) && lipsescFisiere)
            {
                startLog = startLog + "Fisiere lipsa DUK! Se va descarca copia noastra si se va lansa updater-ul DUK\n";
                MessageBox.Show("Atentie! Lipsesc unele fisiere din DUKIntegrator:\r\n " + fmissing + "\r\nVa rugam sa va asigurati ca antivirusul dumneavoastra este configurat sa evite folderul " + dukpath + "\r\n\r\nAplicatia o sa reinstaleze acum DUKIntegrator si il va porni pentru update manual!", "obdeLix", MessageBoxButton.OK, MessageBoxImage.Exclamation);



                // The recursive call sees _internForce set, so this condition is false there and
                // the recursion stops after one level.
                _internForce = true;
                return checkDuk();
            }
            // Reinstall when forced by the server or internally, or when the folder or dukjar is
            // missing. Deleting dukpath also removes jrepath, which lies inside it.
            if ((_internForce) || (forceDuk) || (!Directory.Exists(dukpath)) || (!File.Exists(dukjar)))
            {
                //sterg cu forta
                int dflag = 10;
                while (Directory.Exists(dukpath))
                {
                    Directory.Delete(dukpath, true);
                    Thread.Sleep(250);
                    --dflag;
                    if (dflag == 0)
                        break;
                }
                try
                {
                    Directory.CreateDirectory(dukpath);
                }
                catch { }
                try
                {
                    startLog = startLog + "Descarcare si dezarhivare DUK\n";
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        tbInfoS2.Text = @"Descărcare DUKIntegrator. Vă rog așteptați.";
                        pb1.Maximum = 100;
                        pb1.IsIndeterminate = false;
                    });
                    Uri dukUrl = new Uri((string)Application.Current.FindResource("dukDownloadUrl"));
                    WebClient client3 = new WebClient(100000)
                    {
                        CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore)
                    };
                    client3.DownloadProgressChanged += (object s, DownloadProgressChangedEventArgs e) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            pb1.Value = e.ProgressPercentage;
                        });
                    };
                    System.Threading.ManualResetEvent downloadDone = new System.Threading.ManualResetEvent(false);
                    client3.DownloadFileCompleted += (object s, System.ComponentModel.AsyncCompletedEventArgs e) =>
                    {
                        downloadDone.Set();
                    };
                    client3.DownloadFileAsync(dukUrl, dukpath + "\\duk.zip");
                    downloadDone.WaitOne();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb1.IsIndeterminate = true;
                        tbInfoS2.Text = @"Dezarhivare DUKIntegrator.";
                    });
                    ZipFile.ExtractToDirectory(dukpath + "\\duk.zip", dukpath);
                    try
                    {
                        File.Delete(dukpath + "\\duk.zip");
                    }
                    catch { }
                    // Tells updateDuk that the new copy was just updated by hand, so its automatic
                    // version check is skipped.
                    dukManualUpdate = true;
                    startLog = startLog + "Lansare updater manual\n";
                    System.Diagnostics.Process p = new System.Diagnostics.Process
                    {
                        EnableRaisingEvents = true
                    };
                    System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                    info.FileName = javapath;
                    // Runs Download.jar with the java executable at javapath in a visible window
                    // and blocks until it exits.
                    info.Arguments = " -jar \"" + dukpath + "\\Download.jar";
                    p.StartInfo = info;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = false;
                    p.Start();
                    p.WaitForExit();
                }
                catch (Exception e)
                {
                    rv = 2;
                    Extra.ev_log("checkDuk: " + e.ToString() + "\n", true);
                }
            }


            return rv;
        }
        /// <summary>
        /// Set by checkDuk after a reinstall; updateDuk then returns 0 at once.
        /// </summary>
        private bool dukManualUpdate = false;
        /// <summary>
        /// Compares the DUK install with the published version list and downloads changed files. It
        /// deletes config\versiuniCurente.txt, runs dukjar with -f twice to rebuild it, downloads
        /// the dukVersiuniUrl XML and compares versions. Returns 100 when the list cannot be
        /// downloaded; every other path ends in 0. Failures 2 and 5 first rebuild the install
        /// through checkDuk. A failed file download (444) opens Download.jar instead.
        /// </summary>
        private int updateDuk()
        {
            if (dukManualUpdate)
            {
                return 0;
            }
            int rv = 0;
            Application.Current.Dispatcher.Invoke(() =>
            {
                tbInfoS2.Text = @"Verificare actualizări DUKIntegrator.";
            });
            if (!(autoUpdateDuk || forceUpdateDuk))
            {
                return rv;
            }
            startLog = startLog + " updateDuk. \n";
            string resp = "";
            try
            {
                System.Diagnostics.Process curd = new System.Diagnostics.Process
                {
                    EnableRaisingEvents = true
                };

                string output = "";
                string err = "";
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                info.FileName = javapath;
                startLog = startLog + " stergereJar. \n";
                try
                {
                    File.Delete(dukpath + "\\config\\versiuniCurente.txt");
                }
                catch { }
                startLog = startLog + " pornireDuk-1: ";
                // Because versiuniCurente.txt was deleted first, its presence afterwards shows the
                // jar rewrote it. Standard error is read asynchronously while standard output is
                // read to the end, so neither pipe fills and stalls the child process. The second
                // run repeats the first with the same settings.
                info.Arguments = " -jar \"" + dukjar + @""" -f";
                curd.StartInfo = info;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                curd.Start();
                Task<string> errTask = curd.StandardError.ReadToEndAsync();
                output = curd.StandardOutput.ReadToEnd();
                err = errTask.Result;
                curd.WaitForExit();
                // ReadLines throws when the jar did not write the file. The outer catch then sets
                // 2, and the install is rebuilt.
                startLog = startLog + " linii versiuniCurente " + File.ReadLines(dukpath + "\\config\\versiuniCurente.txt").Count();
                startLog = startLog + "\n pornireDuk-2: ";
                info.Arguments = " -jar \"" + dukjar + @""" -f";
                curd.StartInfo = info;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                curd.Start();
                errTask = curd.StandardError.ReadToEndAsync();
                output = curd.StandardOutput.ReadToEnd();
                err = errTask.Result;
                curd.WaitForExit();
                startLog = startLog + " linii versiuniCurente " + File.ReadLines(dukpath + "\\config\\versiuniCurente.txt").Count();
                startLog = startLog + "\n Incep update din " + (string)Application.Current.FindResource("dukVersiuniUrl") + "\n";
                // Caching is turned off so each login fetches the current list.
                Uri dukRepoUrl = new Uri((string)Application.Current.FindResource("dukVersiuniUrl"));
                WebClient client4 = new WebClient
                {
                    CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore)
                };
                try
                {
                    // The published list is also saved as ANAF_VERSIUNI_DISPONIBILE.txt. If it
                    // cannot be downloaded, the method returns 100 at once and leaves the install
                    // untouched.
                    resp = Encoding.UTF8.GetString(client4.DownloadData(dukRepoUrl));
                    File.WriteAllText(dukpath + "\\config\\ANAF_VERSIUNI_DISPONIBILE.txt", resp);
                }
                catch (Exception)
                {
                    startLog = startLog + "\n Eroare descarcare versiuniCurente din ANAF!\n";
                    return 100;
                }
                if (rv == 0)
                {
                    // Only the second run counts: it must print nothing on either stream and leave
                    // versiuniCurente.txt behind. Anything else logs both outputs and sets 5.
                    if (output == "" && err == "" && File.Exists(dukpath + "\\config\\versiuniCurente.txt"))
                    {
                        XmlDocument xd = new XmlDocument();
                        xd.LoadXml(resp);
                        XmlNode xversiuni = xd.FirstChild;
                        //versiuni
                        string dukFLine;
                        IDictionary<string, string> fversiuni = new Dictionary<string, string>();
                        // In versiuniCurente.txt, the first line is the integrator version. Each
                        // later line with three ';' parts is name;J;P, and one leading # is
                        // removed from the name. So #abc;1.2;1.3 stores abc_J=1.2 and abc_P=1.3;
                        // lines with any other number of parts are ignored.
                        using (System.IO.StreamReader vfile2 = new System.IO.StreamReader(dukpath + "\\config\\versiuniCurente.txt"))
                        {
                            int vfileln = 0;
                            while ((dukFLine = vfile2.ReadLine()) != null)
                            {
                                if (vfileln == 0)
                                {
                                    fversiuni["integrator"] = dukFLine;
                                }
                                else
                                {
                                    string[] ptss = dukFLine.Split(';');
                                    if (ptss.Length == 3)
                                    {
                                        string pts = ptss[0];
                                        if (pts[0] == '#')
                                        {
                                            pts = pts.Remove(0, 1);
                                        }
                                        fversiuni[pts + "_J"] = ptss[1];
                                        fversiuni[pts + "_P"] = ptss[2];
                                    }
                                }
                                vfileln++;
                            }
                            vfile2.Close();
                        }
                        //fversiuni cache ok
                        bool dukDoUpdate = false;
                        List<string> dtyps = new List<string>();
                        List<string> dvtyps = new List<string>();
                        // Declaration types are the distinct element names under declaratii in the
                        // published XML. xversiuni is the document's first child, which must be
                        // named versiuni.
                        foreach (XmlNode rn in xversiuni.SelectSingleNode("declaratii").ChildNodes)
                        {
                            if (!dtyps.Contains(rn.Name)) { dtyps.Add(rn.Name); }
                        }
                        if (xversiuni.Name == "versiuni")
                        {
                            XmlNode rn = xversiuni.SelectSingleNode("integrator/versiune");
                            // An integrator version that differs from the first local line, or
                            // forceDuk or forceUpdateDuk, calls for an update. fversiuni must hold
                            // the integrator key here, so an empty versiuniCurente.txt throws and
                            // is handled as 2.
                            if (forceDuk || forceUpdateDuk || rn.InnerText != fversiuni["integrator"])
                            {
                                dukDoUpdate = true;
                            }
                            foreach (string dt in dtyps)
                            {
                                // bilant types are never compared. Any other type that is missing
                                // locally, or whose versiuneJ or versiuneP text differs, is queued
                                // in dvtyps.
                                if (dt.ToLower() != "bilant")
                                {
                                    if ((!fversiuni.ContainsKey(dt + "_J") || !fversiuni.ContainsKey(dt + "_P")) || (fversiuni[dt + "_J"] != xversiuni.SelectSingleNode("declaratii/" + dt + "/versiuneJ").InnerText || fversiuni[dt + "_P"] != xversiuni.SelectSingleNode("declaratii/" + dt + "/versiuneP").InnerText))
                                    {
                                        dukDoUpdate = true;
                                        dvtyps.Add(dt);
                                    }
                                }
                            }
                            if (dukDoUpdate)
                            {
                                // ddl maps each download URL to its subfolder under dist\duk.
                                // iJars and sJars go to lib, zJars and dJars to the folder itself,
                                // and cFisiere to config. All integrator files are fetched
                                // whenever any update is needed. A URL listed twice keeps the last
                                // folder assigned.
                                IDictionary<string, string> ddl = new Dictionary<string, string>();
                                startLog = startLog + "\nActualizare DUK. Vers curenta " + fversiuni["integrator"] + "; disponibila: " + rn.InnerText + "\n";
                                //add files
                                foreach (XmlNode rn2 in xversiuni.SelectSingleNode("integrator").ChildNodes)
                                {
                                    if (rn2.Name == "iJars" || rn2.Name == "sJars")
                                    {
                                        foreach (XmlNode rn3 in rn2.ChildNodes)
                                        {
                                            ddl[rn3.InnerText] = "lib";
                                        }
                                    }
                                    if (rn2.Name == "zJars" || rn2.Name == "dJars")
                                    {
                                        foreach (XmlNode rn3 in rn2.ChildNodes)
                                        {
                                            ddl[rn3.InnerText] = "";
                                        }
                                    }
                                    if (rn2.Name == "cFisiere")
                                    {
                                        foreach (XmlNode rn3 in rn2.ChildNodes)
                                        {
                                            ddl[rn3.InnerText] = "config";
                                        }
                                    }
                                }
                                foreach (string dt in dtyps)
                                {
                                    // Only outdated types add their JURL and PURL files, found
                                    // among the direct children of declaratii/<type>.
                                    if (xversiuni.SelectSingleNode("declaratii/" + dt) != null && dvtyps.Contains(dt))
                                    {
                                        foreach (XmlNode rn2 in xversiuni.SelectSingleNode("declaratii/" + dt))
                                        {
                                            if (rn2.Name == "JURL" || rn2.Name == "PURL")
                                            {
                                                ddl[rn2.InnerText] = "lib";
                                            }
                                        }
                                    }
                                }

                                foreach (KeyValuePair<string, string> ddlp in ddl)
                                {
                                    // The file name is the last '/' segment of the URL, so a URL
                                    // ending in /x.jar that maps to lib is saved as
                                    // dist\duk\lib\x.jar.
                                    string[] urlo = ddlp.Key.Split('/');
                                    string fname = urlo[urlo.Length - 1];
                                    string caleDestinatie = distpath + "\\duk\\" + ddlp.Value;
                                    if (!Directory.Exists(caleDestinatie))
                                    {
                                        Directory.CreateDirectory(caleDestinatie);
                                    }
                                    caleDestinatie = caleDestinatie + "\\" + fname;
                                    startLog = startLog + "Descarcare " + ddlp.Key + " in " + caleDestinatie + "\n";
                                    // The current file is kept as .old before downloading. If the
                                    // download fails, it is moved back, rv becomes 444 and the
                                    // throw reaches the outer catch, which runs Download.jar
                                    // instead of a reinstall. rv is set before the move, so the
                                    // same path follows even when there is no .old to restore.
                                    try
                                    {
                                        File.Delete(caleDestinatie + ".old");
                                    }
                                    catch { }
                                    if (File.Exists(caleDestinatie))
                                    {
                                        File.Move(caleDestinatie, caleDestinatie + ".old");
                                    }
                                    try
                                    {
                                        WebClient downer = new WebClient();
                                        downer.DownloadFile(new Uri(ddlp.Key), caleDestinatie);
                                    }
                                    catch (Exception eddl)
                                    {
                                        rv = 444;
                                        File.Move(caleDestinatie + ".old", caleDestinatie);
                                        throw new Exception("Eroare descarcare " + ddlp.Key + "\n" + eddl.ToString());
                                    }
                                }

                            }
                        }
                        else
                        {
                            throw new Exception("Invalid xml - versiuni");
                        }
                    }
                    else
                    {
                        Extra.ev_log("Eroare apel initial DUK \n" + output + "\n" + err + "\ngenerare versiuniCurente:" + File.Exists(dukpath + "\\config\\versiuniCurente.txt"), true);
                        rv = 5;
                    }
                }
            }
            catch (Exception e)
            {
                Extra.ev_log("updateDuk, r=444: " + e.ToString() + "\nsret:\n" + resp, true);
                // 444 means a file download failed: the manual updater is opened and the result
                // becomes 0. Any other exception gives 2.
                if (rv == 444)
                {
                    startLog = startLog + "Lansare updater manual,r=444\n";
                    System.Diagnostics.Process p = new System.Diagnostics.Process
                    {
                        EnableRaisingEvents = true
                    };
                    System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                    info.FileName = javapath;
                    info.Arguments = " -jar \"" + dukpath + "\\Download.jar";
                    p.StartInfo = info;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = false;
                    p.Start();
                    p.WaitForExit();
                    rv = 0;
                }
                else
                {
                    rv = 2;
                }
            }
            // The install is rebuilt through checkDuk, whose own result is not used, and 0 is
            // returned so that login goes on.
            if (rv != 0) //probleme cu verificarile duk => copie inapoi, update manual.
            {
                Extra.ev_log("A aparut o problema in procesul de update => aduc copia DUK si lansez updater manual; r= " + rv.ToString(), true);
                startLog = startLog + "A aparut o problema in procesul de update => aduc copia DUK si lansez updater manual\r\n";
                _internForce = true;
                checkDuk();
                return 0;
            }
            return rv;
        }
        /// <summary>
        /// Fills cbCertificat with usable certificates from the current user's personal store and
        /// records them in Extra.certs under their display labels. certificate.xml caches labels
        /// and serials by thumbprint. Each certificate with a saved PIN is also registered through
        /// addExtraCert. Notes on every certificate, including rejections and errors, go to
        /// certlog.txt.
        /// </summary>
        private void getCerts()
        {
            // eAll runs before Extra.certs is cleared, so on a repeat call from BtnCerts_Click it
            // still converts the saved PINs of the certificates listed before.
            eAll();
            Extra.store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            Extra.store.Open(OpenFlags.ReadOnly);
            cbCertificat.Items.Clear();
            Extra.certs.Clear();
            XmlDocument xcdoc = new XmlDocument();
            // A missing or unreadable certificate.xml leaves an empty document, to which a
            // certificate root element is added.
            if (File.Exists("certificate.xml"))
            {
                try
                {
                    xcdoc.Load("certificate.xml");
                }
                catch { }
            }
            XmlNode rootNode;
            if (xcdoc["certificate"] == null)
            {
                rootNode = xcdoc.CreateElement("certificate");
                xcdoc.AppendChild(rootNode);
            }
            else
            {
                rootNode = xcdoc["certificate"];
            }
                if (Extra.store.Certificates.Count == 0)
            {
                spPin.IsEnabled = false;
                spPin.Opacity = 0.5;
                btnLogin.Visibility = Visibility.Collapsed;
                btnLogin.IsEnabled = false;
                tbInfoErr.Text = "\nNu am găsit nici un certificat utilizabil. Fără un certificat valid nu puteți accesa aplicația.";
                tbInfo2.Text = "Verificați dacă ați instalat corect certificatul, conform instrucțiunilor puse la dispoziție de furnizorul dumneavoastră.";
                tbInfo2.Visibility = tbInfoErr.Visibility = Visibility.Visible;
                btnCerts.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                // If allowedSN cannot be downloaded, the array holds only nulls, so no serial
                // matches and only certificates from the listed issuers are accepted. The server
                // list is split on ';'.
                string[] csn = new string[100];
                try
                {
                    WebClient client5 = new WebClient();
                    csn = client5.DownloadString(new Uri((string)Application.Current.FindResource("appUrl") + "/allowedSN")).Split(';');
                }
                catch { }
                X509Certificate2Enumerator enumerator = Extra.store.Certificates.GetEnumerator();
                string contents = "";
                while (enumerator.MoveNext())
                {
                    X509Certificate2 currentCertificate = enumerator.Current;
                    string isss = currentCertificate.IssuerName.Name.ToUpper();
                    contents += "issuer: " + isss + " ; subject: " + currentCertificate.SubjectName.Name;
                    // A certificate is rejected when it is outside its validity period right now.
                    // It is also rejected when its upper-cased issuer name contains none of the
                    // listed fragments and its serial, exactly as SerialNumber returns it, is not
                    // in the server list.
                    if ((!((currentCertificate.NotAfter >= DateTime.Now) && (currentCertificate.NotBefore <= DateTime.Now))) || (!isss.Contains("CERTSIGN") && !isss.Contains("DIGISIGN") && !isss.Contains("TRANS SPED") && !isss.Contains("ALFASIGN") && !isss.Contains("CERT DIGITAL") && !isss.Contains("CERTDIGITAL") && !isss.Contains("IGCTI") && !csn.Contains<string>(currentCertificate.SerialNumber)))
                    {
                        contents = contents + ", neacceptat, notBefore " + currentCertificate.NotBefore.ToLongDateString() + ", notAfter " + currentCertificate.NotAfter.ToLongDateString() + "\r\n\r\n\r\n";
                        continue;
                    }
                    try
                    {
                        // Certificates without a CN in the subject are noted in certlog.txt but
                        // not offered.
                        Dictionary<string, string> dn = Extra.getCertCN(currentCertificate.SubjectName.Name);
                        bool cfound = false;
                        string cfriendly = "";
                            if (dn.ContainsKey("CN"))
                                    {
                            cfriendly = dn["CN"] + " (Exp: " + currentCertificate.GetExpirationDateString() + ")";
                                        // A certificat element with the same thumbprint supplies
                                        // the label in place of CN plus expiry. Its missing serial
                                        // attribute is filled in, with leading zeros removed and
                                        // upper-cased, so 00ab12 becomes AB12.
                                        foreach (XmlNode xcrl in xcdoc["certificate"].ChildNodes)
                                        {
                                            if (xcrl.Name == "certificat")
                                            {
                                                if (xcrl.Attributes["id"] != null && xcrl.Attributes["value"] != null)
                                                    if (xcrl.Attributes["id"].Value == currentCertificate.Thumbprint)
                                                {

                                                    cfound = true;
                                                    cfriendly = xcrl.Attributes["value"].Value;
                                                    if(xcrl.Attributes["serial"]==null || xcrl.Attributes["serial"].Value == "")
                                                    {
                                                        XmlAttribute xseria = xcdoc.CreateAttribute("serial");//caching old certificat
                                                        xseria.Value = currentCertificate.SerialNumber.TrimStart(new char[] { '0' }).ToUpper();
                                                        xcrl.Attributes.Append(xseria);
                                                    }
                                                }
                                            }
                                        }
                                        // New certificates get an element with thumbprint, label
                                        // and serial, so a label edited in certificate.xml is used
                                        // on later runs.
                                        if (!cfound)
                                        {
                                            XmlNode xcert = xcdoc.CreateElement("certificat");
                                            XmlAttribute xid = xcdoc.CreateAttribute("id");
                                            xid.Value = currentCertificate.Thumbprint;
                                            xcert.Attributes.Append(xid);
                                            XmlAttribute xvalue = xcdoc.CreateAttribute("value");
                                            xvalue.Value = cfriendly;
                                            xcert.Attributes.Append(xvalue);
                                            XmlAttribute xser = xcdoc.CreateAttribute("serial"); //caching old certificat
                                            xser.Value = currentCertificate.SerialNumber.TrimStart(new char[] { '0' }).ToUpper();
                                            xcert.Attributes.Append(xser);
                                            rootNode.AppendChild(xcert);
                                        }
                                        cbCertificat.Items.Add(cfriendly);
                                        // Keyed by label. If two certificates share a label, both
                                        // appear in the list, but the later one replaces the first
                                        // in Extra.certs, so both entries resolve to it.
                                        Extra.certs[cfriendly] = currentCertificate;
                                        try
                                        {
                                            // A saved PIN is stored as 32 filler characters
                                            // followed by Base64 of its ASCII text, and decoding
                                            // skips the first 32. An error asking the user to
                                            // re-enter the PIN is raised when the decoded PIN has
                                            // 14 or more characters, or when the saved value has
                                            // 32 characters or fewer. Otherwise the certificate is
                                            // registered with its lower-case hash, PIN and CN.
                                            string pinSalvat = (string)Microsoft.Win32.Registry.GetValue(regPath, currentCertificate.Thumbprint, "");
                                            string pp = "";
                                            if (pinSalvat != "")
                                            {
                                                if (pinSalvat.Length > 32)
                                                {
                                                    pp = Encoding.ASCII.GetString(System.Convert.FromBase64String(pinSalvat.Substring(32)));
                                                }
                                                if (pp.Length >= 14)
                                                {
                                                    throw new Exception("Nu am putut adauga certificatul " + cfriendly + " pentru semnari paralele(1). Pentru a corecta aceasta eroare, va rugam sa il selectati, sa reintroduceti pinul si sa va logati cu acesta. Daca problema persista, contactati-ne.");
                                                }
                                                else if (pp != "")
                                                {
                                                    addExtraCert(currentCertificate.GetCertHashString().ToLower(), pp, dn["CN"]);
                                                }
                                                else
                                                {
                                                    throw new Exception("Nu am putut adauga certificatul " + cfriendly + " pentru semnari paralele(2). Pentru a corecta aceasta eroare, va rugam sa il selectati, sa reintroduceti pinul si sa va logati cu acesta. Daca problema persista, contactati-ne.");
                                                }
                                            }
                                        }
                                        catch (Exception p)
                                    {
                                        // Errors are shown right away, one dialog per certificate,
                                        // and added to the log; the certificate stays in the list.
                                        MessageBox.Show(p.ToString());
                                        contents = contents + p.ToString() + "\r\n";
                                        }
                                }
                                else
                                {
                                        contents += ", eroare lipsa CN";
                                }                             
                        // Saved after each certificate, so cached labels persist even if a later
                        // one fails.
                        xcdoc.Save("certificate.xml");
                    }
                    catch (Exception e)
                    {
                        contents = contents + ", eroare: " + e.ToString();
                    }
                    contents += "\r\n\r\n\r\n";
                }
                File.WriteAllText("certlog.txt", contents);
                // Selecting the first usable certificate raises CbCertificat_SelectionChanged,
                // which fills the PIN box.
                if (cbCertificat.Items.Count > 0)
                {
                    cbCertificat.SelectedIndex = 0;
                }
                else
                {
                    btnLogin.Visibility = Visibility.Collapsed;
                    btnLogin.IsEnabled = false;
                    tbInfoErr.Text = "\nNu am găsit nici un certificat utilizabil(2). Fără un certificat valid nu puteți accesa aplicația.";
                    tbInfo2.Text = "\nVerificați dacă ați instalat corect certificatul, conform instrucțiunilor puse la dispoziție de furnizorul dumneavoastră.";
                    tbInfo2.Visibility = tbInfoErr.Visibility = Visibility.Visible;
                }
            }
            Extra.store.Close();
        }
        /// <summary>
        /// Checks the chosen certificate through setLocalCert with its PIN and any proxy_host and
        /// proxy_userpass from appSettings, and keeps the reply in servResponse for checkUpdate.
        /// Returns 0 on success and 9 when lib4s.dll cannot be loaded. Any other failure returns
        /// 10, after a message for NOCERT, INITERR or CERTERR, or one showing the raw reply.
        /// </summary>
        private int checkCert(string cert, string pin, string sUid)
        {
            try
            {
                string proxyH = "", proxyUP = ""; ;
                //verificam daca exista config proxy
                try
                {
                    // Missing proxy keys become empty strings, which are passed to the native call
                    // unchanged.
                    System.Collections.Specialized.NameValueCollection appSettings = ConfigurationManager.AppSettings;
                    string proxyHost = appSettings["proxy_host"] ?? "";
                    string proxyUserPass = appSettings["proxy_userpass"] ?? "";
                    if (proxyHost.Length > 0)
                    {
                        proxyH = proxyHost;
                    }
                    if (proxyUserPass.Length > 0)
                    {
                        proxyUP = proxyUserPass;
                    }
                }
                catch { }

                // The buffer holds up to 1,048,576 characters, and the same figure is passed as
                // its length.
                StringBuilder message = new StringBuilder(1048576);
                {
                    bool operationSucceeded = setLocalCert(cert, pin, proxyH, proxyUP, message, 1048576);
                    servResponse = message.ToString();
                if (!operationSucceeded)
                    {
                        if (servResponse == "NOCERT")
                        {
                            MessageBox.Show("Certificatul ales nu a putut fi deschis! Verificați token-ul și încercați din nou.\r\n\r\nDacă problema persistă, contactați departamenul tehnic!", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        if (servResponse == "INITERR" || servResponse == "CERTERR")
                        {
                            MessageBox.Show("Nu s-a putut deschide conexiunea cu serverul obdelix. Verificați următoarele:\r\n\r\n- Dacă aveți conexiune la internet\r\n\r\n- Dacă antivirusul permite aplicației obdelix să acceseze internetul\r\n\r\n- Dacă PIN-ul introdus este corect. ATENTIE. Introducerea repetată a unui cod PIN greșit poate duce la blocarea tokenului !.\r\n\r\nDacă problema persistă, contactați departamenul tehnic!", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        if (servResponse != "INITERR" && servResponse != "NOCERT" && servResponse != "CERTERR")
                        {
                            MessageBox.Show("Nu s-a putut deschide modulul de comunicații. Problema:\r\n" + message.ToString() + "\r\n\r\nDacă problema persistă, contactați departamenul tehnic!", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        return (0);
                    }
                }
            }
            catch (Exception ee)
            {
                // A missing or unloadable native library is recognised from the exception text. It
                // is logged together with whether lib4s.dll exists in the working directory.
                if (ee.ToString().Contains("DllNotFoundException"))
                {
                    Extra.ev_log("checkCert DllNotFoundException; file_exists:" + File.Exists("lib4s.dll") + "\n" + ee.ToString(), true);
                    return (9);
                }
                else
                {
                    Extra.ev_log("checkCert " + ee.ToString(), true);
                }
            }
            return (10);
        }
        /// <summary>
        /// Converts plain values under regPath into the stored form: SpvMailPass, 4200pass and the
        /// thumbprint entry of every certificate in Extra.certs. A value counts as plain when it is
        /// non-empty and shorter than 32 characters. It becomes the first 32 characters of a new
        /// GUID with '-' replaced by 'r', followed by Base64 of its ASCII bytes, so 1234 becomes
        /// those 32 characters plus MTIzNA==. Longer values are left as they are.
        /// </summary>
        private void eAll()
        {
            try
            {
                List<string> toenc = new List<string>();
                toenc.Add("SpvMailPass");
                toenc.Add("4200pass");
                foreach (string eecrt in Extra.certs.Keys)
                {
                    string eecrks = Extra.certs[eecrt].Thumbprint;
                    toenc.Add(eecrks);
                }
                foreach (string enc in toenc)
                {
                    string pval = (string)Microsoft.Win32.Registry.GetValue(regPath, enc, "");
                    if (pval.Length > 0 && pval.Length < 32)
                    {
                        string fkey = System.Guid.NewGuid().ToString().Replace('-', 'r').Substring(0, 32);
                        string netpval = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(pval));
                        string finalpval = fkey + netpval;
                        Microsoft.Win32.Registry.SetValue(regPath, enc, finalpval);
                    }
                }
            }
            catch (Exception e)
            {
                Extra.ev_log("eALL:" + e.ToString(), true);
            }
        }
        /// <summary>
        /// Loads the saved value for the selected certificate's thumbprint. Any value ticks
        /// cbSavePin, and the part after the first 32 characters is decoded into the PIN box.
        /// Errors are ignored, such as having no selection while the list is being cleared.
        /// </summary>
        private void CbCertificat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            eAll();
            try
            {
                string cThumb = Extra.certs[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()].Thumbprint;
                string value = (string)Microsoft.Win32.Registry.GetValue(regPath, cThumb, "");
                if (value == "")
                {
                    cbSavePin.IsChecked = false;
                }
                else
                {
                    cbSavePin.IsChecked = true;
                }
                string valNormal = "";
                if (value.Length > 32)
                {
                    valNormal = Encoding.ASCII.GetString(System.Convert.FromBase64String(value.Substring(32)));
                }
                if (valNormal.Length >= 16)
                {
                    tbPin.Password = "";
                    MessageBox.Show("ATENȚIE! Din motive de securitate este necesar să reintroduceți PIN-ul pentru certificatul selectat!", "obdeLix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                tbPin.Password = valNormal;
            }
            catch { }
        }

        /// <summary>
        /// Saves the current PIN under the certificate's thumbprint in the prefixed Base64 form,
        /// with a fresh random prefix each time, or clears it when unticked. ButtonLogin_Click
        /// calls this first, so the stored PIN follows the checkbox before each attempt.
        /// </summary>
        private void CbSavePin_Click(object sender, RoutedEventArgs e)
        {
            string pinName = Extra.certs[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()].Thumbprint;
            if (cbSavePin.IsChecked == true)
            {
                Microsoft.Win32.Registry.SetValue(regPath, pinName, System.Guid.NewGuid().ToString().Replace('-', 'r').Substring(0, 32) + Convert.ToBase64String(Encoding.ASCII.GetBytes(tbPin.Password)));
            }
            else
            {
                Microsoft.Win32.Registry.SetValue(regPath, pinName, "");
            }
        }

        /// <summary>
        /// Derives every install path from the registry value root, and ends the application when
        /// that value is missing. Each working folder in xf is created and tested by writing and
        /// deleting a small file. Then the Extra path fields and some extra subfolders are set. If
        /// anything throws, the user may quit or retry; Yes calls this method again, repeating
        /// until the checks pass or the user answers No.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string sval = (string)Microsoft.Win32.Registry.GetValue(regPath, "root", "");
            if (sval == "")
            {
                MessageBox.Show("Aplicația nu este instalată corect. Lipsesc setări din registrul windows al utilizatorului curent.\r\nDescărcați kitul de instalare și reinstalați aplicația.\r\n\r\nArătați acest mesaj administratorului de retea: Pentru rezolvarea acestei probleme, la momentul instalării trebuie că utilizatorul de Windows pe care se face instalarea sa aibă PROPRIILE drepturi de administrator și nu sa introducă un Administrator credentialele in acel moment. Ulterior instalării se pot retrage aceste drepturi respectivului utilizator.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Stop);
                Environment.Exit(0);
                return;
            }
            path = sval;
            distpath = path + "\\dist";
            dukpath = distpath + "\\duk";
            // jrepath lies inside dukpath, so a DUK reinstall also removes the Java runtime.
            jrepath = dukpath + "\\jre6";

            javapath = jrepath + "\\bin\\java.exe";
            Extra.java = javapath;
            dukjar = dukpath + "\\DUKIntegrator.jar";
            Extra.dukjar = dukjar;
            string[] xf = { @"1.De_semnat", @"1.De_semnat\Extensie.neacceptata", @"1.De_semnat\Procesate.originale", @"1.De_semnat\Erori.Semnare", @"1.De_semnat\Altele", @"1.De_semnat\Altele\Semnate", @"1.De_semnat\Altele\Originale", @"2.Semnat.De_depus", @"3.Depuse", @"3.Depuse\Depuse.Erori", @"4.Recipise", @"8.Spv", @"9.Rapoarte", @"10.OP", @"12.Documente", @"13.Resurse Umane", @"20.EFacturi_DeIncarcat", @"21.EFacturi_Descarcate" };
            try
            {

                if (!System.IO.Directory.Exists(sval))
                {
                    System.IO.Directory.CreateDirectory(sval);
                }
                foreach (string xfd in xf)
                {
                    if (!System.IO.Directory.Exists(sval + @"\" + xfd))
                    {
                        System.IO.Directory.CreateDirectory(sval + @"\" + xfd);
                    }
                    // Creating, writing and deleting 4stest.test proves read and write access to
                    // each folder. The first failure jumps to the permission prompt.
                    FileStream rnd = new FileStream(sval + @"\" + xfd + @"\4stest.test", FileMode.Create);
                    rnd.Write(Encoding.ASCII.GetBytes("4stest"), 0, 6);
                    rnd.Close();
                    System.IO.File.Delete(sval + @"\" + xfd + @"\4stest.test");
                }
                Extra.rootPath = path;
                Extra.semnarePath = Extra.rootPath + @"\1.De_semnat";
                Extra.semnatePath = Extra.rootPath + @"\2.Semnat.De_depus";
                Extra.depusePath = Extra.rootPath + @"\3.Depuse";
                Extra.depuseEroriPath = Extra.rootPath + @"\3.Depuse\Depuse.Erori";
                Extra.recipisePath = Extra.rootPath + @"\4.Recipise";
                Extra.procesatePath = Extra.rootPath + @"\1.De_semnat\Procesate.originale";
                Extra.extensieneacceptataPath = Extra.rootPath + @"\1.De_semnat\Extensie.neacceptata";
                Extra.eroriSemnarePath = Extra.semnarePath + @"\Erori.Semnare";
                Extra.rapoartePath = Extra.rootPath + @"\9.Rapoarte";
                Extra.spvPath = Extra.rootPath + @"\8.Spv";
                Extra.opPath = Extra.rootPath + @"\10.OP";
                Extra.documentePath = Extra.rootPath + @"\12.Documente";
                Extra.resursePath = Extra.rootPath + @"\13.Resurse Umane";
                Extra.efacturaUploadPath = Extra.rootPath + @"\20.EFacturi_DeIncarcat";
                Extra.efacturaDownloadPath = Extra.rootPath + @"\21.EFacturi_Descarcate";
                // Optional archive and grouped e-invoice locations are read straight from the
                // registry; each is an empty string when unset.
                Extra.arhivarePath = (string)Microsoft.Win32.Registry.GetValue(regPath, "arhivarePath", "");
                Extra.arhivarePath2 = (string)Microsoft.Win32.Registry.GetValue(regPath, "arhivarePath2", "");
                Extra.arhivarePath3 = (string)Microsoft.Win32.Registry.GetValue(regPath, "arhivarePath3", "");
                Extra.efacturaGrupatPath= (string)Microsoft.Win32.Registry.GetValue(regPath, "efacturaGrupatPath", "");
                if (!System.IO.Directory.Exists(Extra.rapoartePath + @"\Arhivare"))
                {
                    System.IO.Directory.CreateDirectory(Extra.rapoartePath + @"\Arhivare");
                }
                if (!System.IO.Directory.Exists(Extra.rapoartePath + @"\Depuneri"))
                {
                    System.IO.Directory.CreateDirectory(Extra.rapoartePath + @"\Depuneri");
                }
                if (!System.IO.Directory.Exists(Extra.rapoartePath + @"\Previzualizari"))
                {
                    System.IO.Directory.CreateDirectory(Extra.rapoartePath + @"\Previzualizari");
                }
                if (!System.IO.Directory.Exists(Extra.efacturaDownloadPath))
                {
                    System.IO.Directory.CreateDirectory(Extra.efacturaDownloadPath);
                }
                if (!System.IO.Directory.Exists(Extra.efacturaUploadPath))
                {
                    System.IO.Directory.CreateDirectory(Extra.efacturaUploadPath);
                }
                if (!System.IO.Directory.Exists(Extra.efacturaUploadPath + @"\Incarcate"))
                {
                    System.IO.Directory.CreateDirectory(Extra.efacturaUploadPath + @"\Incarcate");
                }
                if (!System.IO.File.Exists(Extra.rapoartePath))
                {
                    System.IO.File.WriteAllText(Extra.rapoartePath + @"\1. NU DESCHIDETI RAPOARTELE CU ADOBE READER - CITITI IN INTERIOR.txt", "Fisierele din acest folder sunt create la fiecare lot de descarcare Recipise, indiderent de optiunea dvs.de printare.Cele cu D in coada contin numai declaratii, cele cu R numai Recipise, cele cu RD contin toate fisierele, ordonate in pereche.\r\n\r\nAtentie!!!\r\nLa deschiderea acestor fisiere cu Adobe Reader, exista o problema de afisare a datelor, cam de la pagina 10 incolo.Se afiseaza numai tabelele, fara date in ele.Daca aveti nevoie, deschideti fisierele cu Google Chrome, Edge sau Firefox si se vor afisa corect si se pot si printa manual.Deschiderea se face cu click dreapta pe fisier si alegeti optiunea Open with...\r\nNe puteti contacta daca aveti probleme.\r\nEchipa obdeLix");
                }
            }
            catch
            {
                if (MessageBox.Show("Nu am putut verifica permisiunile pe locația " + sval + ".\r\n\r\nEste necesar să vă asigurați că puteți scrie și citi în această locație. Corectați permisiunile și încercați din nou. Dacă problema persistă, contactați departamentul tehnic\r\n\r\nDoriți să continuați ?", "obdelix - permisiuni", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    System.Environment.Exit(0);
                }
                Window_Loaded(sender, e);
            }
        }
        /// <summary>
        /// Once the Certs dialog closes, the list is rebuilt, which may change the selection and
        /// the PIN.
        /// </summary>
        private void BtnCerts_Click(object sender, RoutedEventArgs e)
        {
            Certs par = new Certs();
            par.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            par.ShowDialog();
            getCerts();
        }

        private void TbPin_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Retries login with _internForce set, so checkDuk deletes and reinstalls DUK during the
        /// chain. The retry buttons are hidden when ButtonLogin_Click returns, which is before the
        /// background check finishes.
        /// </summary>
        private void btnRetry3_Click(object sender, RoutedEventArgs e)
        {
            _internForce = true;
            tbInfoS2.Foreground = new SolidColorBrush(Colors.Black);
            tbInfoS2.FontWeight = FontWeights.Normal;
            tbInfoS2.Text = tbInfoS3.Text = "";
            pb1.Visibility = Visibility.Visible;
            btnRetry.Visibility = Visibility.Collapsed;
            btnRetry.IsEnabled = false;
            ButtonLogin_Click(sender, e);
            btnRetry.Visibility = btnRetry2.Visibility = btnRetry3.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// On a single click, after confirmation, deletes any old dist\tvqs.exe and lets DownloadTV
        /// fetch it to that path in a modal dialog. The program is started only if the file then
        /// exists.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                if (MessageBox.Show("Această acțiune va lansa aplicația de suport de la distanță, va trebui să comunicați ID și parola colegului nostru care vă ajută prin telefon.\r\nDoriți să continuați?", "Suport obdelix", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    string sval = (string)Microsoft.Win32.Registry.GetValue(regPath, "root", "");
                    if (sval == "")
                    {
                        MessageBox.Show("Aplicația nu este instalată corect. Lipsesc setări din registrul windows al utilizatorului curent.\r\nDescărcați kitul de instalare și reinstalați aplicația.\r\n\r\nArătați acest mesaj administratorului de retea: Pentru rezolvarea acestei probleme, la momentul instalării trebuie că utilizatorul de Windows pe care se face instalarea sa aibă PROPRIILE drepturi de administrator și nu sa introducă un Administrator credentialele in acel moment. Ulterior instalării se pot retrage aceste drepturi respectivului utilizator.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                        return;
                    }
                    string tvpath = sval + @"\dist\tvqs.exe";
                    try
                    {
                        File.Delete(tvpath);
                    }
                    catch { }
                    DownloadTV dtv = new DownloadTV(tvpath);
                    dtv.ShowDialog();
                    if (File.Exists(tvpath))
                    {
                        System.Diagnostics.Process.Start(tvpath);
                    }
                    else
                    {
                        MessageBox.Show("Aplicația de suport nu a putut fi descărcată. Verificați dacă există permisiuni în folderul 'dist' din carea unde este instalată aplicația.", "obdelix", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Saves or clears the PIN, disables the button and checks the selected certificate on a
        /// pool thread. Result 0 stores the certificate and PIN in Extra, switches to the progress
        /// panel and starts doChecks on the UI thread. Results 9 and 10 show an error and enable
        /// the button again.
        /// </summary>
        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            CbSavePin_Click(sender, e);
            try
            {
                tbInfoS2.Foreground = new SolidColorBrush(Colors.Black);
                tbInfoS2.FontWeight = FontWeights.Normal;
                tbInfo2.Visibility = tbInfoErr.Visibility = Visibility.Hidden;
                btnLogin.Content = "Validare certificat...";
                btnLogin.IsEnabled = false;
                btnLogin.Opacity = 0.75;
                // The hash and PIN are read here on the UI thread; the task works only with these
                // copies.
                string certificatH = Extra.certs[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()].GetCertHashString().ToLower();
                string certificatP = tbPin.Password;
                Task.Factory.StartNew(() => checkCert(certificatH, certificatP, "")).ContinueWith((r) =>
                {
                    if (r.Result == 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Extra.mycert = Extra.certs[cbCertificat.Items[cbCertificat.SelectedIndex].ToString()];
                            Extra.certpin = tbPin.Password;
                            spUpdate.Visibility = Visibility.Visible;
                            spLogin.Visibility = Visibility.Collapsed;
                            // getCerts lists only certificates whose subject has a CN, so the CN
                            // lookup finds a value here.
                            Extra.certInfo = "Certificat: " + Extra.getCertCN(Extra.mycert.SubjectName.Name)["CN"] + " (Valid până la " + Extra.mycert.GetExpirationDateString() + ")";
                            doChecks();
                        });
                    }
                    else if (r.Result == 10 || r.Result == 9)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            btnRetry.IsEnabled = true;
                        if (r.Result == 10)
                        {
                            tbInfoErr.Text = "\nA apărut o eroare la conectare.";
                            tbInfo2.Text = @"Verificați conexiunea la internet și token-ul USB și încercați din nou. Dacă problema persistă, contactați departamentul tehnic.";
                        }
                        if (r.Result == 9)
                        {
                            tbInfoErr.Text = "\nA apărut o eroare la pornire.";
                                tbInfo2.Text = @"Nu s-a putut deschide modulul de comunicații. Dacă problema persistă, contactați departamentul tehnic.";
                            }
                            tbInfo2.Visibility = tbInfoErr.Visibility = Visibility.Visible;
                            btnLogin.Content = "Deschide aplicația";
                            btnLogin.IsEnabled = true;
                            btnLogin.Opacity = 100;
                        });
                    }
                });
            }
            catch (Exception et)
            {
                Extra.mycert = null;
                Extra.ev_log(et.ToString(), true);
                btnLogin.Content = "Deschide aplicația";
                btnLogin.IsEnabled = true;
                btnLogin.Opacity = 100;
                tbInfoErr.Text = "\nA apărut o eroare la conectare.";
                tbInfo2.Text = @"Verificați conexiunea la internet și token-ul USB și încercați din nou. Dacă problema persistă, contactați departamentul tehnic.";
                tbInfo2.Visibility = tbInfoErr.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears _internForce and restarts from the certificate check, so the whole chain runs
        /// again with a new server reply.
        /// </summary>
        private void buttonRetry_click(object sender, RoutedEventArgs e)
        {
            _internForce = false;
            tbInfoS2.Foreground = new SolidColorBrush(Colors.Black);
            tbInfoS2.FontWeight = FontWeights.Normal;
            btnRetry.Visibility = btnRetry2.Visibility = btnRetry3.Visibility = Visibility.Collapsed;
            tbInfoS2.Text = tbInfoS3.Text = "";
            pb1.Visibility = Visibility.Visible;
            btnRetry.Visibility = Visibility.Collapsed;
            btnRetry.IsEnabled = false;
            ButtonLogin_Click(sender, e);
        }

        /// <summary>
        /// Skips the remaining DUK steps and goes straight to loginOk with the state gathered so
        /// far.
        /// </summary>
        private void buttonRetry2_click(object sender, RoutedEventArgs e)
        {
            loginOk();
        }
    }
}
