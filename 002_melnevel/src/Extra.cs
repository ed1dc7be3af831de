/*
 * Keeps the process-wide state and the helpers that windows and background tasks share. A
 * declaration travels from its PDF through atasamentePdf and getXmlFromPdf into an XmlDocument.
 * There, tipDeclaratie, atribut and faraRO read the type, CUI and period, and getXmlFromDoc,
 * genereazaOP and the report scans all use them. Files are placed by getDstPathArhivare with
 * getFinalDirectory, and MoveFile and printPdf pick free names through GetFileName while holding
 * fileLock. reloadCui publishes company data by replacing whole objects, so readers take the
 * reference once and keep using it. Network calls go to the product server through postForm, and
 * most of them send certUid, so they belong after login.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using iTextSharp.text.pdf;
using Microsoft.Win32;
using MimeKit;
using Newtonsoft.Json;

namespace melnevel
{
    /// <summary>
    /// Settings, session state and shared helpers of the application. Everything is static; login fills the
    /// paths and the account fields, the rest is used from the UI thread and from worker threads.
    /// WPF is touched only by serverUrl and showServerStatus, called only by the members that talk to the
    /// product server, and by doRaportSaga1 and doScanRaportD112, which take the main window for progress.
    /// </summary>
    public static class Extra
    {
        /// <summary>
        /// regString reads every value under this key. Because the key is under the current user,
        /// each Windows account keeps its own settings.
        /// </summary>
        private const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";

        /// <summary>
        /// Per-company record taken from the reloadCui JSON. reloadCui replaces null strings with
        /// "" and trims persoanaContact, so data it loaded needs no null checks.
        /// </summary>
        public class CuiInfo
        {
            public bool activ;
            public string certSerial = "";
            public string denumire = "";
            public string persoanaContact = "";
            public string emailPersoanaContact = "";
            public string emaileFactura = "";
            public string emailSpv = "";
            public string emailOp = "";
            public string emailTermene = "";
            public string judet = "";
        }

        /// <summary>
        /// Has no fields. A JSON object under nuiInfo deserialises to an empty instance, so only
        /// its dictionary key is kept.
        /// </summary>
        public class NuiInfo
        {
        }

        /// <summary>
        /// Root of the reloadCui reply. cuiInfo is keyed by CUI, which is the key getCuiName uses
        /// for its lookup.
        /// </summary>
        public class CuiNuiInfo
        {
            public Dictionary<string, CuiInfo> cuiInfo = new Dictionary<string, CuiInfo>();
            public Dictionary<string, NuiInfo> nuiInfo = new Dictionary<string, NuiInfo>();
        }

        // Work folders; login sets them from the registry value root. None ends with a separator.
        public static string rootPath = "", semnarePath = "", semnatePath = "", depusePath = "", depuseEroriPath = "",
            recipisePath = "", procesatePath = "", extensieneacceptataPath = "", eroriSemnarePath = "", rapoartePath = "",
            spvPath = "", opPath = "", documentePath = "", resursePath = "", efacturaUploadPath = "", efacturaDownloadPath = "",
            arhivarePath = "", arhivarePath2 = "", arhivarePath3 = "", efacturaGrupatPath = "", java = "", dukjar = "";

        // Saved by tab4200 under these registry values and read back from them here at start.
        public static string caleSaga = regString("lbSagaPath");
        /// <summary>
        /// Like caleSaga, these are read once, on the class's first use. A later registry change
        /// takes effect only when the field is assigned again.
        /// </summary>
        public static string caleCiel = regString("lbCielPath");
        public static string caleMentor = regString("lbMentorPath");

        // Account and session.
        public static string certUid = "", certpin = "", certInfo = "", userMail = "", cui = "", contabilId = "",
            clientExtra = "", token = "", lastSpvGetList = "", lastSpvError = "";
        /// <summary>
        /// zileSpv is the widest window, in days, that getSpvListR asks for. spvListaAzi counts its
        /// calls during the current day.
        /// </summary>
        public static int limita4200 = 190, mRecp = 1, zileSpv = 4, spvListaAzi = 0;
        /// <summary>
        /// reqFullSpv makes the next getSpvListR ask for the full zileSpv window, and its first
        /// success clears the flag. lastSpvRequestSuccess holds the outcome of the latest call.
        /// </summary>
        public static bool reqFullSpv = false, lastSpvRequestSuccess = false;
        // ListaSPV fills its per-client mail lists only inside this flag.
        public static bool sendMailMesaje = true;

        public static X509Store store = null;
        public static X509Certificate2 mycert = null;
        public static Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();
        public static Dictionary<string, string> cui_permis = new Dictionary<string, string>();
        public static Dictionary<string, string> certAlias = new Dictionary<string, string>();
        /// <summary>
        /// reloadCui replaces responsabilEmail and responsabilCui as whole objects. Take the
        /// reference into a local variable once before reading, as sendRaportFisaRol does.
        /// </summary>
        public static Dictionary<string, string> responsabilEmail = new Dictionary<string, string>();
        public static Dictionary<string, string> semnareHash = new Dictionary<string, string>();
        public static Dictionary<string, List<string>> responsabilCui = new Dictionary<string, List<string>>();
        /// <summary>
        /// reloadCui replaces this object but never edits it in place. getCuiName reads it through
        /// a local copy of the reference.
        /// </summary>
        public static CuiNuiInfo cuiNuiInfo = new CuiNuiInfo();

        /// <summary>
        /// Each lock guards one resource. They cover appends to debug.log, the daily e-Factura log,
        /// reloadCui, getSpvListR, and free-name selection in MoveFile and printPdf.
        /// </summary>
        private static readonly object logLock = new object();
        private static readonly object efacturaLogLock = new object();
        private static readonly object cuiLock = new object();
        private static readonly object spvLock = new object();
        private static readonly object fileLock = new object();
        /// <summary>
        /// Time of the last successful getSpvListR. It is null until then, so the first call asks
        /// for the full zileSpv window.
        /// </summary>
        private static DateTime? lastSpvOk = null;
        /// <summary>
        /// The day that spvListaAzi counts for. getSpvListR resets the counter when the date
        /// changes.
        /// </summary>
        private static DateTime spvListaZi = DateTime.Today;

        /// <summary>
        /// Public VAT register endpoint. verificaParteneri394 posts JSON batches of CUIs, each with
        /// a date, to it.
        /// </summary>
        private const string anafTvaUrl = "https://webservicesp.anaf.ro/PlatitorTvaRest/api/v8/ws/tva";

        #region lib4s.dll

        // Signs the PDF src into dst with the certificate whose hash is certHash ("" = the login certificate).
        // r receives "OK" or the error text.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool semneaza([MarshalAs(UnmanagedType.LPStr)] string src, [MarshalAs(UnmanagedType.LPStr)] string dst, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen, [MarshalAs(UnmanagedType.LPStr)] string certHash);

        // Files the signed PDF with ANAF; r receives the index or an ERRANAFn code / error text.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool doDepunere([MarshalAs(UnmanagedType.LPStr)] string file, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen);

        // Downloads the receipt of filing index for cui into dstPdf; r receives the error text.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool doDescarcare(int index, [MarshalAs(UnmanagedType.LPStr)] string cui, [MarshalAs(UnmanagedType.LPStr)] string dstPdf, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen);

        // Sends one SPV request; r receives the request index or the error text.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool doCerere(int tip, [MarshalAs(UnmanagedType.LPStr)] string cui, [MarshalAs(UnmanagedType.LPStr)] string an, [MarshalAs(UnmanagedType.LPStr)] string luna, [MarshalAs(UnmanagedType.LPStr)] string extra, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen);

        // Imports the downloaded SPV message spvId (file r) into the product system; same shape as getSpvMessage.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool sendSpv(int index, [MarshalAs(UnmanagedType.LPWStr)] string r);

        // Asks ANAF for the SPV message list of the last zile days; r receives the CUIs the certificate may
        // access (comma separated) or the error text. Wrapped by getSpvListR.
        [DllImport("lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool getSpvList(int zile, [MarshalAs(UnmanagedType.LPStr)] StringBuilder r, int rLen);

        #endregion

        #region registry, server

        /// <summary>
        /// Registry.GetValue returns null for a missing key and the "" default for a missing value.
        /// A value that is not a string, such as a DWORD, also ends as "" through the as-cast. Any
        /// exception, such as denied access, also gives "".
        /// </summary>
        private static string regString(string name)
        {
            try
            {
                return (Registry.GetValue(regPath, name, "") as string) ?? "";
            }
            catch
            {
                return "";
            }
        }

        // The only place that reads an App resource (WPF). Callers catch what it throws, e.g. under a host
        // without WPF.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string serverUrl(string key)
        {
            // Throws when the resource key is absent, and throws NullReferenceException when there
            // is no WPF Application.Current. Both reach the caller.
            return (string)System.Windows.Application.Current.FindResource(key);
        }

        /// <summary>
        /// NoInlining keeps the WPF MessageBox reference inside this method. Callers can then be
        /// compiled without loading WPF types until this method actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void showServerStatus(string text)
        {
            System.Windows.MessageBox.Show(text, "obdelix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Decodes the reply bytes as UTF-8 whatever charset the server declares. Exceptions reach
        /// the caller, and every caller here catches them.
        /// </summary>
        private static string postForm(string url, NameValueCollection form, int timeout)
        {
            using (WebClient wc = new WebClient(timeout))
            {
                return Encoding.UTF8.GetString(wc.UploadValues(new Uri(url), "POST", form));
            }
        }

        #endregion

        #region logging

        /// <summary>
        /// Appends the line to debug.log in the working directory and, once signed in (certUid set), sends it to
        /// the product log (appLogUrl) in the background, or before returning when sincron is true. Never throws.
        /// </summary>
        public static void ev_log(string text, bool eroare = true, bool sincron = false)
        {
            try
            {
                // The timestamp uses the invariant culture, so the log format does not depend on
                // the user's regional settings. [E] or [I] reflects eroare.
                string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + (eroare ? " [E] " : " [I] ") + text + "\r\n";
                // Serialises appends from several threads of this process, so lines do not
                // interleave in debug.log.
                lock (logLock)
                {
                    File.AppendAllText("debug.log", line, Encoding.UTF8);
                }
            }
            catch
            {
            }

            try
            {
                // certUid is copied once, so the background send uses the account that was active
                // when the line was logged.
                string uid = certUid;
                if (string.IsNullOrEmpty(uid))
                    return;
                // With sincron the caller blocks until sendLog finishes, up to its 30000 form
                // timeout. Otherwise the send is queued on the thread pool.
                if (sincron)
                    sendLog(uid, text, eroare);
                else
                    Task.Run(() => sendLog(uid, text, eroare));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failures are dropped here without logging. Reporting them through ev_log would post
        /// again and could repeat without end.
        /// </summary>
        private static void sendLog(string uid, string text, bool eroare)
        {
            try
            {
                NameValueCollection ns = new NameValueCollection();
                ns.Add("mesaj", "ev_log");
                ns.Add("certUid", uid);
                ns.Add("eroare", eroare ? "1" : "0");
                ns.Add("info", text ?? "");
                postForm(serverUrl("appLogUrl"), ns, 30000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Local e-Factura trace: rapoartePath\e-Factura\efactura_yyyyMMdd.log (the folder is created, also for
        /// the report that EFacturiStatus writes there). Never throws.
        /// </summary>
        public static void efacturaLocalLog(string text)
        {
            try
            {
                // If rapoartePath is still "", the folder is created relative to the working
                // directory.
                string dir = Path.Combine(rapoartePath ?? "", "e-Factura");
                lock (efacturaLogLock)
                {
                    Directory.CreateDirectory(dir);
                    // Writes one file per calendar day, named from the local date. Several
                    // processes can therefore write to the same file.
                    File.AppendAllText(Path.Combine(dir, "efactura_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + "\r\n", Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region files

        /// <summary>
        /// A path that does not exist yet: path itself, or "name (n).ext" beside it. Creates the parent folder.
        /// </summary>
        public static string GetFileName(string path)
        {
            // Example: if C:\x\a.pdf and C:\x\a (1).pdf exist, the result is C:\x\a (2).pdf. A
            // folder with the candidate name also counts as taken.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Checking a name and then using it are separate steps. Callers that need the name to
            // stay free hold fileLock, as MoveFile and printPdf do.
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // The loop only ends when a free name is found, and n has no upper limit.
            for (int n = 1; ; n++)
            {
                string p = Path.Combine(dir ?? "", name + " (" + n + ")" + ext);
                if (!File.Exists(p) && !Directory.Exists(p))
                    return p;
            }
        }

        /// <summary>
        /// Moves src to dst, or to a free name beside dst when dst exists (never overwrites); creates the folder
        /// and returns the final path. Throws on failure.
        /// </summary>
        public static string MoveFile(string src, string dst)
        {
            // Makes at most six attempts, for i from 0 to 5. The name is chosen under fileLock,
            // but the move runs outside it, so a parallel move can take the same name first.
            for (int i = 0; ; i++)
            {
                string final;
                lock (fileLock)
                {
                    final = GetFileName(dst);
                }
                // An IOException is retried only when src still exists and the chosen target now
                // exists too, which indicates a name clash. Any other cause, or the sixth failure,
                // is rethrown.
                try
                {
                    File.Move(src, final);
                    return final;
                }
                catch (IOException)
                {
                    // Another thread took the name in the meantime: try the next free one.
                    if (i >= 5 || !File.Exists(src) || !File.Exists(final))
                        throw;
                }
            }
        }

        /// <summary>Copies src to dst, overwriting dst; creates the folder. Throws on failure.</summary>
        public static void CopyFile(string src, string dst)
        {
            // Unlike MoveFile, this overwrites an existing dst and does not look for a free name.
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// Name (relative to basePath) of the company folder: an existing sub-folder whose name ends with "_cui"
        /// (or "_cui "), so a renamed company keeps its folder; otherwise "nume_cui". Creates nothing.
        /// </summary>
        public static string getFinalDirectory(string basePath, string cui, string nume)
        {
            try
            {
                // A null or empty basePath, an empty cui, or a basePath that does not exist all
                // fall through to the default name.
                if (!string.IsNullOrEmpty(basePath) && !string.IsNullOrEmpty(cui) && Directory.Exists(basePath))
                {
                    List<string> dirs = Directory.GetDirectories(basePath).Select(s => Path.GetFileName(s)).ToList();
                    // Sorting ordinally makes the choice stable when several folders end with the
                    // same CUI: the first one in ordinal order wins.
                    dirs.Sort(StringComparer.Ordinal);
                    foreach (string d in dirs)
                    {
                        // Example: cui 123 matches "ALFA_123" and "BETA SRL_123 " but not
                        // "ALFA_1234". Only the end of the folder name is compared.
                        if (d.EndsWith("_" + cui) || d.EndsWith("_" + cui + " "))
                            return d;
                    }
                }
            }
            catch (Exception ex)
            {
                ev_log("getFinalDirectory " + ex.ToString(), true);
            }
            // Example: nume "ALFA" and cui "123" give "ALFA_123". The caller creates that folder
            // when it needs it.
            return nume + "_" + cui;
        }

        /// <summary>
        /// Archive folder of a declaration or receipt, always under root. structura (registry arhivareOpt):
        /// 1 root\FIRMA_CUI\an\luna, 2 root\FIRMA_CUI\an\tip, 3 root\an\luna\FIRMA_CUI, 4 root\an\FIRMA_CUI\luna,
        /// 5 root\FIRMA_CUI\tip\an, 6 the registry template tbArhivareFormat ({FIRMA} {CUI} {AN} {LUNA} {TIP},
        /// folders separated by \ or /; empty = layout 1). The company folder is found by CUI (getFinalDirectory;
        /// in layout 6 {FIRMA} is the name known for the CUI, getCuiName).
        /// alternativ adds the sub-folder Rectificative.
        /// </summary>
        public static string getDstPathArhivare(int structura, string root, string firma, string cui, string luna, string an, string tip, bool alternativ)
        {
            // Every part goes through curataNume, so a slash or colon inside firma, tip or the
            // other values cannot add folder levels.
            root = root ?? "";
            string c = curataNume(cui);
            string f = curataNume(firma).ToUpper();
            string a = curataNume(an);
            string t = curataNume(tip).ToUpper();
            string l = curataNume(luna);
            int li;
            // Months from 1 to 12 are written with two digits, so luna "3" becomes "03". Any other
            // text is kept as cleaned.
            if (int.TryParse(l, out li) && li >= 1 && li <= 12)
                l = li.ToString("00");

            string rez;
            try
            {
                // Example for layout 3 with root D:\A, cui 123, firma Alfa, an 2024, luna 3 and no
                // existing match: the result is D:\A\2024\03\ALFA_123.
                switch (structura)
                {
                    case 2:
                        rez = Path.Combine(root, getFinalDirectory(root, c, f), a, t);
                        break;
                    case 3:
                        rez = Path.Combine(root, a, l);
                        // In layouts 3 and 4 the company folder is looked up inside the year (and
                        // month) folder, not in root. Each period can therefore hold its own
                        // match.
                        rez = Path.Combine(rez, getFinalDirectory(rez, c, f));
                        break;
                    case 4:
                        rez = Path.Combine(root, a);
                        rez = Path.Combine(rez, getFinalDirectory(rez, c, f), l);
                        break;
                    case 5:
                        rez = Path.Combine(root, getFinalDirectory(root, c, f), t, a);
                        break;
                    case 6:
                        rez = root;
                        int parti = 0;
                        // The template is read from the registry on every call. It is split on
                        // both slash kinds and empty segments are dropped.
                        foreach (string seg in regString("tbArhivareFormat").Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Placeholders are replaced before cleaning. Example:
                            // "{AN}\{FIRMA}_{CUI}" with an 2024, cui 123 and known name Alfa gives
                            // root\2024\ALFA_123.
                            string s = curataNume(seg.Replace("{FIRMA}", getCuiName(c, firma).ToUpper()).Replace("{CUI}", c).Replace("{AN}", a).Replace("{LUNA}", l).Replace("{TIP}", t));
                            // Segments that end up empty, "." or ".." are skipped, so the template
                            // cannot point above root.
                            if (s == "" || s == "." || s == "..")
                                continue;
                            rez = Path.Combine(rez, s);
                            parti++;
                        }
                        // A template with no usable segment falls back to layout 1.
                        if (parti == 0)
                            rez = Path.Combine(root, getFinalDirectory(root, c, f), a, l);
                        break;
                    default:
                        rez = Path.Combine(root, getFinalDirectory(root, c, f), a, l);
                        break;
                }
                // Rectificative is appended after any of the layouts above, including the
                // fallbacks.
                if (alternativ)
                    rez = Path.Combine(rez, "Rectificative");
            }
            catch (Exception ex)
            {
                ev_log("getDstPathArhivare " + ex.ToString(), true);
                // On any exception the path becomes root\FIRMA_CUI, with no period folders.
                rez = Path.Combine(root, f + "_" + c);
            }
            return rez;
        }

        // A file-name part: invalid characters removed, trimmed; null gives "".
        private static string curataNume(string s)
        {
            // Example: " A/B: C? " gives "AB C". Spaces and dots inside the text are kept.
            if (s == null)
                return "";
            StringBuilder sb = new StringBuilder();
            char[] inv = Path.GetInvalidFileNameChars();
            foreach (char ch in s)
            {
                // The explicit list repeats characters that GetInvalidFileNameChars also returns
                // on Windows, so they are removed whatever the platform returns.
                if (Array.IndexOf(inv, ch) < 0 && ch != '\\' && ch != '/' && ch != ':' && ch != '*' && ch != '?' && ch != '"' && ch != '<' && ch != '>' && ch != '|')
                    sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        #endregion

        #region companies

        /// <summary>
        /// Company name for file names: the name known for cui, else denumireImplicita; without characters
        /// invalid in file names and with '_' replaced by a space (the archive splits file names on '_').
        /// </summary>
        public static string getCuiName(string cui, string denumireImplicita)
        {
            // Example: a known name "Alfa_Beta  SRL" gives "Alfa Beta SRL". '_' becomes a space,
            // runs of whitespace collapse, and case is kept.
            string den = denumireImplicita ?? "";
            try
            {
                CuiNuiInfo info = cuiNuiInfo;
                CuiInfo ci;
                // cuiNuiInfo is read once into info, so a concurrent swap by reloadCui cannot mix
                // old and new data within this lookup.
                if (cui != null && info != null && info.cuiInfo != null && info.cuiInfo.TryGetValue(cui, out ci) && ci != null && !string.IsNullOrEmpty(ci.denumire))
                    den = ci.denumire;
            }
            catch
            {
            }
            return Regex.Replace(curataNume(den).Replace('_', ' '), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Reloads the account's companies from the product server ({appUrl}/reloadCui, form certUid, JSON
        /// CuiNuiInfo) and rebuilds responsabilCui and responsabilEmail. The new objects replace the old ones in
        /// one step; on failure the previous data stays. Never throws.
        /// </summary>
        public static void reloadCui()
        {
            // cuiLock serialises reloads. Readers do not take it; they rely on the reference swap
            // at the end.
            lock (cuiLock)
            {
                try
                {
                    // Without a login there is nothing to ask for, and the current data are kept.
                    if (string.IsNullOrEmpty(certUid))
                        return;
                    NameValueCollection ns = new NameValueCollection();
                    ns.Add("certUid", certUid);
                    string rsp = postForm(serverUrl("appUrl") + "/reloadCui", ns, 120000);
                    // A reply that is not valid JSON throws and lands in the catch, which leaves
                    // the previous data in place.
                    CuiNuiInfo n = JsonConvert.DeserializeObject<CuiNuiInfo>(rsp);
                    if (n == null)
                        throw new Exception("raspuns gol");
                    if (n.cuiInfo == null)
                        n.cuiInfo = new Dictionary<string, CuiInfo>();
                    if (n.nuiInfo == null)
                        n.nuiInfo = new Dictionary<string, NuiInfo>();

                    Dictionary<string, List<string>> rc = new Dictionary<string, List<string>>();
                    Dictionary<string, string> re = new Dictionary<string, string>();
                    // The keys are copied to a list because a null entry is replaced in the
                    // dictionary during the loop.
                    foreach (string k in n.cuiInfo.Keys.ToList())
                    {
                        CuiInfo ci = n.cuiInfo[k];
                        if (ci == null)
                            ci = n.cuiInfo[k] = new CuiInfo();
                        ci.certSerial = ci.certSerial ?? "";
                        ci.denumire = ci.denumire ?? "";
                        ci.persoanaContact = (ci.persoanaContact ?? "").Trim();
                        ci.emailPersoanaContact = ci.emailPersoanaContact ?? "";
                        ci.emaileFactura = ci.emaileFactura ?? "";
                        ci.emailSpv = ci.emailSpv ?? "";
                        ci.emailOp = ci.emailOp ?? "";
                        ci.emailTermene = ci.emailTermene ?? "";
                        ci.judet = ci.judet ?? "";

                        string p = ci.persoanaContact;
                        // Companies with no contact person, or with TOTI, are not assigned to
                        // anyone in the two maps.
                        if (p == "" || p == "TOTI")
                            continue;
                        if (!rc.ContainsKey(p))
                            rc[p] = new List<string>();
                        rc[p].Add(k);
                        // Example: two companies of contact X with "e1; e2" and "e2" give
                        // responsabilEmail[X] = "e1;e2". Addresses are trimmed, empty parts are
                        // skipped, duplicates are dropped, and first-seen order is kept.
                        foreach (string e in ci.emailPersoanaContact.Split(';'))
                        {
                            string em = e.Trim();
                            if (em == "")
                                continue;
                            if (!re.ContainsKey(p))
                                re[p] = em;
                            else if (!re[p].Split(';').Contains(em))
                                re[p] += ";" + em;
                        }
                    }

                    // The new objects are published only here, after every step above has
                    // succeeded.
                    cuiNuiInfo = n;
                    responsabilCui = rc;
                    responsabilEmail = re;
                }
                catch (Exception ex)
                {
                    ev_log("reloadCui " + ex.ToString(), true);
                }
            }
        }

        #endregion

        #region certificates, token

        /// <summary>
        /// Attributes of an X.500 name ("CN=..., O=\"X, SRL\", C=RO"): upper-case type -> unquoted value, first
        /// occurrence kept. Never throws; null or empty gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> getCertCN(string dn)
        {
            // Example: "CN=A, O=\"X, SRL\", C=RO" gives CN=A, O=X, SRL and C=RO, because the comma
            // inside the quotes does not split.
            Dictionary<string, string> rez = new Dictionary<string, string>();
            try
            {
                if (string.IsNullOrEmpty(dn))
                    return rez;
                List<string> parti = new List<string>();
                StringBuilder cur = new StringBuilder();
                bool ghilimele = false;
                for (int i = 0; i < dn.Length; i++)
                {
                    char ch = dn[i];
                    // A backslash is kept together with the next character, so an escaped comma or
                    // quote neither splits nor toggles the quote state. The pair is unescaped at
                    // the end.
                    if (ch == '\\' && i + 1 < dn.Length)
                    {
                        cur.Append(ch).Append(dn[++i]);
                        continue;
                    }
                    if (ch == '"')
                        ghilimele = !ghilimele;
                    // " + " separates the parts of a multi-valued name; a '+' inside a value stays.
                    bool plus = ch == '+' && i > 0 && dn[i - 1] == ' ' && i + 1 < dn.Length && dn[i + 1] == ' ';
                    // Outside quotes, a comma, a semicolon, a line break or " + " ends the current
                    // part.
                    if (!ghilimele && (ch == ',' || ch == ';' || plus || ch == '\r' || ch == '\n'))
                    {
                        parti.Add(cur.ToString());
                        cur.Clear();
                        continue;
                    }
                    cur.Append(ch);
                }
                parti.Add(cur.ToString());

                foreach (string p in parti)
                {
                    int k = p.IndexOf('=');
                    // Parts with no '=', or with '=' as the first character, are skipped.
                    if (k <= 0)
                        continue;
                    string cheie = p.Substring(0, k).Trim().ToUpper();
                    string val = p.Substring(k + 1).Trim();
                    // Quoted values lose their outer quotes, and doubled quotes inside become
                    // single ones.
                    if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                        val = val.Substring(1, val.Length - 2).Replace("\"\"", "\"");
                    val = Regex.Replace(val, @"\\(.)", "$1");
                    // The first occurrence wins: "OU=A, OU=B" keeps A.
                    if (cheie != "" && !rez.ContainsKey(cheie))
                        rez[cheie] = val;
                }
            }
            catch
            {
            }
            return rez;
        }

        /// <summary>
        /// Gets the e-Factura (ANAF OAuth) access token of the account from the product server
        /// ({appUrl}/efactura/checkToken, form certUid) into token. false (token "") on any failure.
        /// </summary>
        public static bool checkToken()
        {
            try
            {
                NameValueCollection ns = new NameValueCollection();
                ns.Add("certUid", certUid);
                string t = postForm(serverUrl("appUrl") + "/efactura/checkToken", ns, 60000).Trim();
                // A reply with inner whitespace, such as an error sentence, is not taken as a
                // token.
                if (t == "" || t.Any(char.IsWhiteSpace))
                {
                    token = "";
                    efacturaLocalLog("checkToken: raspuns invalid: " + t);
                    return false;
                }
                token = t;
                return true;
            }
            catch (Exception ex)
            {
                // token is cleared on failure, so no caller keeps using an earlier token.
                token = "";
                efacturaLocalLog("checkToken " + ex.ToString());
                ev_log("checkToken " + ex.ToString(), true);
                return false;
            }
        }

        #endregion

        #region SPV

        /// <summary>
        /// Asks ANAF (lib4s) for the SPV message list. true: lastSpvError = "##OK##" + the CUIs the certificate
        /// may access, comma separated; false: lastSpvError = the error. The first call after reqFullSpv asks for
        /// zileSpv days, later ones for the days since the last success. Never throws.
        /// </summary>
        public static bool getSpvListR()
        {
            lock (spvLock)
            {
                bool ok = false;
                try
                {
                    // The per-day counter restarts when the date has changed since the previous
                    // call.
                    if (spvListaZi != DateTime.Today)
                    {
                        spvListaZi = DateTime.Today;
                        spvListaAzi = 0;
                    }
                    int zile = zileSpv;
                    // Example: with zileSpv 4 and the last success 30 hours ago, 1.25 days rounds
                    // up to 2, plus 1 gives 3. That is below 4, so 3 days are requested. The extra
                    // day overlaps the previous window.
                    if (!reqFullSpv && lastSpvOk.HasValue)
                        zile = Math.Min(zileSpv, (int)Math.Ceiling((DateTime.Now - lastSpvOk.Value).TotalDays) + 1);
                    // Whatever zileSpv holds, the request is kept between 1 and 60 days.
                    zile = Math.Max(1, Math.Min(60, zile));

                    // lib4s writes into this 1 MiB buffer, and rLen passes the same capacity.
                    StringBuilder sb = new StringBuilder(1048576);
                    ok = getSpvList(zile, sb, 1048576);
                    // Counted after the call, whether it succeeded or not.
                    spvListaAzi++;
                    string r = sb.ToString().Trim();
                    if (ok)
                    {
                        // The ##OK## prefix is added only when lib4s did not already return it.
                        // Readers test the prefix to tell the CUI list from an error text.
                        lastSpvError = r.StartsWith("##OK##") ? r : "##OK##" + r;
                        lastSpvOk = DateTime.Now;
                        lastSpvGetList = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                        // A success ends the full-window request. A failure leaves reqFullSpv and
                        // lastSpvOk unchanged, so the next call's window grows from the older
                        // success.
                        reqFullSpv = false;
                    }
                    else
                    {
                        lastSpvError = r != "" ? r : "Eroare preluare lista mesaje SPV";
                    }
                }
                catch (Exception ex)
                {
                    ok = false;
                    lastSpvError = ex.Message;
                }
                // Also set to false when the call itself throws, for example when lib4s.dll cannot
                // be loaded.
                lastSpvRequestSuccess = ok;
                return ok;
            }
        }

        #endregion

        #region declarations

        /// <summary>
        /// Text of the first XML file attached to the PDF (null when there is none); when dst is not empty the
        /// attachment's bytes are also written there. Throws when the file cannot be read as a PDF.
        /// </summary>
        public static string getXmlFromPdf(string pdf, string dst)
        {
            // Attachments come in name-tree order. The first one whose name ends in .xml, in any
            // case, is used and later ones are ignored.
            foreach (KeyValuePair<string, byte[]> a in atasamentePdf(pdf))
            {
                if (Path.GetExtension(a.Key).ToUpper() != ".XML")
                    continue;
                // An existing dst is overwritten.
                if (!string.IsNullOrEmpty(dst))
                    File.WriteAllBytes(dst, a.Value);
                return xmlText(a.Value);
            }
            return null;
        }

        /// <summary>
        /// Writes the .xls(x) attachment of an ANAF statement PDF to xlsOut and its .xml attachment to xmlOut.
        /// A missing or empty pdf is ignored.
        /// </summary>
        public static void getXlsFromExtras(string pdf, string xlsOut, string xmlOut)
        {
            // Only the first .xls or .xlsx and the first .xml attachment are written. An empty
            // output path skips that kind.
            if (string.IsNullOrEmpty(pdf) || !File.Exists(pdf))
                return;
            bool xls = false, xml = false;
            foreach (KeyValuePair<string, byte[]> a in atasamentePdf(pdf))
            {
                string ext = Path.GetExtension(a.Key).ToUpper();
                if (!xls && (ext == ".XLS" || ext == ".XLSX") && !string.IsNullOrEmpty(xlsOut))
                {
                    File.WriteAllBytes(xlsOut, a.Value);
                    xls = true;
                }
                if (!xml && ext == ".XML" && !string.IsNullOrEmpty(xmlOut))
                {
                    File.WriteAllBytes(xmlOut, a.Value);
                    xml = true;
                }
            }
        }

        // Embedded files of a PDF (name, bytes) in document order: Catalog/Names/EmbeddedFiles name tree.
        private static List<KeyValuePair<string, byte[]>> atasamentePdf(string pdf)
        {
            List<KeyValuePair<string, byte[]>> rez = new List<KeyValuePair<string, byte[]>>();
            // PdfReader throws for a file that is missing or not a PDF, and the exception reaches
            // the caller.
            PdfReader reader = new PdfReader(pdf);
            try
            {
                // The bytes are copied into rez while the reader is open, so the list stays usable
                // after it is closed.
                PdfDictionary names = PdfReader.GetPdfObject(reader.Catalog.Get(PdfName.Names)) as PdfDictionary;
                if (names != null)
                {
                    PdfDictionary embedded = PdfReader.GetPdfObject(names.Get(PdfName.Embeddedfiles)) as PdfDictionary;
                    if (embedded != null)
                        atasamenteNod(embedded, rez, 0);
                }
            }
            finally
            {
                // Closed in finally, so the file is released even when the tree walk throws.
                reader.Close();
            }
            return rez;
        }

        private static void atasamenteNod(PdfDictionary nod, List<KeyValuePair<string, byte[]>> rez, int nivel)
        {
            PdfArray a = nod.GetAsArray(PdfName.Names);
            if (a != null)
            {
                // The Names array alternates keys and file specifications. The j + 1 < Size test
                // ignores a trailing key that has no value.
                for (int j = 0; j + 1 < a.Size; j += 2)
                {
                    PdfDictionary filespec = a.GetAsDict(j + 1);
                    if (filespec == null)
                        continue;
                    PdfDictionary refs = filespec.GetAsDict(PdfName.EF);
                    if (refs == null)
                        continue;
                    // The name comes from the UF entry first, then F, then the tree key itself.
                    PdfString ns = filespec.GetAsString(PdfName.Uf) ?? filespec.GetAsString(PdfName.F) ?? a.GetAsString(j);
                    string nume = ns != null ? ns.ToUnicodeString() : "";
                    // The embedded stream is looked up under EF/F first and EF/UF second. Entries
                    // without a stream are skipped.
                    PrStream stream = PdfReader.GetPdfObject(refs.Get(PdfName.F) ?? refs.Get(PdfName.Uf)) as PrStream;
                    if (stream != null)
                        rez.Add(new KeyValuePair<string, byte[]>(nume, PdfReader.GetStreamBytes(stream)));
                }
            }
            PdfArray kids = nod.GetAsArray(PdfName.Kids);
            // Kids are visited after this node's own entries and at most 20 levels deep. This also
            // stops a tree that refers back to itself.
            if (kids != null && nivel < 20)
            {
                for (int k = 0; k < kids.Size; k++)
                {
                    PdfDictionary kid = kids.GetAsDict(k);
                    if (kid != null)
                        atasamenteNod(kid, rez, nivel + 1);
                }
            }
        }

        // XML bytes to text, honouring the encoding of the XML declaration.
        private static string xmlText(byte[] b)
        {
            try
            {
                XmlDocument x = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the attachment are
                // not fetched.
                x.XmlResolver = null;
                using (MemoryStream ms = new MemoryStream(b))
                {
                    x.Load(ms);
                }
                // The result is the parsed document written out again, not a byte-for-byte copy of
                // the attachment.
                return x.OuterXml;
            }
            catch
            {
                // Bytes that do not parse as XML are returned as UTF-8 text with a leading
                // byte-order mark removed.
                return Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
            }
        }

        /// <summary>
        /// Fills d from a declaration XML: the text xml when given, else the file fisier (full path), else
        /// d.cale\fisier.xml. Sets tip (DUK type code from the root element), cui, denumire, luna (as written), an
        /// and the declarant/contact fields; for D100 hasd100suma/hasd604cod, for D394 the partners' VAT check
        /// (erori394, d394rez). false, with d.stare/d.eroare_detalii set, when the XML cannot be read or lacks
        /// type, CUI or period. Never throws.
        /// </summary>
        public static bool getXmlFromDoc(Document d, string fisier, string xml)
        {
            if (d == null)
                return false;
            string sursa = "";
            try
            {
                XmlDocument x = new XmlDocument();
                x.XmlResolver = null;
                if (!string.IsNullOrEmpty(xml))
                {
                    sursa = "XML";
                    // LoadXml rejects a byte-order mark or whitespace before the XML declaration,
                    // so both are trimmed first.
                    string t = xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                    try
                    {
                        x.LoadXml(t);
                    }
                    catch (XmlException)
                    {
                        // Second attempt for text stored escaped, such as the Regex.Escape form
                        // that processA4200 returns.
                        x.LoadXml(Regex.Unescape(t));
                    }
                }
                else
                {
                    string f = fisier ?? "";
                    // Example: fisier "decl" that is neither an existing file nor a rooted path,
                    // with cale C:\d, is read from C:\d\decl.xml. A rooted path that does not
                    // exist is kept, and Load throws.
                    if (f == "" || !(File.Exists(f) || Path.IsPathRooted(f)))
                        f = Path.Combine(d.cale ?? "", f + ".xml");
                    // sursa names the source in the error texts set below.
                    sursa = f;
                    x.Load(f);
                }

                XmlElement root = x.DocumentElement;
                // Fields are set as they are read, so a read that fails later can leave d partly
                // filled.
                d.tip = tipDeclaratie(root);
                // A D406 (AuditFile) keeps its header data in child elements, while the other
                // declarations keep it in attributes.
                if (root.LocalName == "AuditFile")
                {
                    d.cui = faraRO(textElement(root, "RegistrationNumber"));
                    d.denumire = textElement(root, "Name");
                    d.luna = textElement(root, "PeriodEnd");
                    d.an = textElement(root, "PeriodEndYear");
                }
                else
                {
                    d.cui = faraRO(atribut(root, "cui", "cif", "CUI", "CIF", "cod_fiscal"));
                    d.denumire = atribut(root, "den", "denumire");
                    d.luna = atribut(root, "luna", "luna_r");
                    d.an = atribut(root, "an", "an_r");
                }

                d.nume_declar = atribut(root, "nume_declar");
                d.prenume_declar = atribut(root, "prenume_declar");
                d.functie_declar = atribut(root, "functie_declar");
                d.adresaD = atribut(root, "adresa", "adrSoc", "adrFisc");
                d.telefon = atribut(root, "telefon", "telSoc", "telFisc");
                d.fax = atribut(root, "fax", "faxSoc", "faxFisc");
                d.mail = atribut(root, "mail", "mailSoc", "mailFisc", "email");
                d.regCom = atribut(root, "rgCom", "nrRegCom", "nr_reg_com", "regCom");
                d.nume_admin = atribut(root, "nume_admin");
                // When there is no nume_admin, the declarant's last and first name are used,
                // joined by a space.
                if (d.nume_admin == "")
                    d.nume_admin = (d.nume_declar + " " + d.prenume_declar).Trim();

                int sume = 0, c604 = 0;
                // hasd100suma counts obligatie elements with at least one non-zero suma attribute,
                // and the break counts each element once. hasd604cod counts obligatie elements
                // with code 604.
                foreach (XmlElement o in elemente(root, "obligatie"))
                {
                    if (o.GetAttribute("cod_oblig").Trim() == "604")
                        c604++;
                    foreach (XmlAttribute at in o.Attributes)
                    {
                        decimal v;
                        // Amounts are parsed with the invariant culture, so '.' is the decimal
                        // point.
                        if (at.LocalName.StartsWith("suma") && decimal.TryParse(at.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out v) && v != 0)
                        {
                            sume++;
                            break;
                        }
                    }
                }
                d.hasd100suma = sume;
                d.hasd604cod = c604;

                // Reset first, so a Document read again does not keep the result of an earlier
                // D394.
                d.erori394 = false;
                d.d394rez = "";
                if (d.tip == "D394")
                    verificaParteneri394(d, root);

                // This check runs last, so a rejected document still shows every field that was
                // found.
                if (d.tip == "" || d.cui == "" || d.an == "" || d.luna == "")
                {
                    d.stare = "XML nerecunoscut.";
                    d.eroare_detalii = "Nu am gasit tipul declaratiei, CUI-ul sau perioada in XML (" + sursa + ").";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Parse errors and a missing file end up here. false is returned with the message
                // in eroare_detalii.
                d.stare = "Eroare citire XML.";
                d.eroare_detalii = "Eroare citire XML (" + sursa + "): " + ex.Message;
                return false;
            }
        }

        // DUK type code from the root element: declaratieUnica -> D112, AuditFile -> D406, declaratieNNN -> DNNN,
        // bilantNNNN -> SNNNN, other letters+digits -> first letter + digits, otherwise the name in upper case.
        private static string tipDeclaratie(XmlElement root)
        {
            // Examples: declaratie100 gives D100, bilant1002 gives S1002, abc_394 gives A394, and
            // an unmatched name such as foo is returned as FOO.
            string n = root.LocalName;
            if (n == "declaratieUnica")
                return "D112";
            if (n == "AuditFile")
                return "D406";
            Match m = Regex.Match(n, @"^declaratie\D*(\d+)$", RegexOptions.IgnoreCase);
            if (m.Success)
                return "D" + m.Groups[1].Value;
            m = Regex.Match(n, @"^bilant\D*(\d+)$", RegexOptions.IgnoreCase);
            if (m.Success)
                return "S" + m.Groups[1].Value;
            // The middle part is lazy, so the code is the first letter plus the trailing digits.
            // Letters and underscores in between are dropped.
            m = Regex.Match(n, @"^([A-Za-z])[A-Za-z_]*?(\d+)$");
            if (m.Success)
                return m.Groups[1].Value.ToUpper() + m.Groups[2].Value;
            return n.ToUpper();
        }

        // First non-empty attribute among the names, on the root and then on the elements in document order.
        private static string atribut(XmlElement root, params string[] nume)
        {
            // Example: with names "cui" and "cif", a root carrying only cif returns cif before any
            // child is examined. Among descendants, the first element that carries any of the
            // names wins, regardless of which name it carries.
            foreach (string n in nume)
            {
                if (root.HasAttribute(n) && root.GetAttribute(n).Trim() != "")
                    return root.GetAttribute(n).Trim();
            }
            // Covers descendants at any depth, in document order.
            foreach (XmlNode nod in root.GetElementsByTagName("*"))
            {
                XmlElement e = nod as XmlElement;
                if (e == null)
                    continue;
                foreach (string n in nume)
                {
                    if (e.HasAttribute(n) && e.GetAttribute(n).Trim() != "")
                        return e.GetAttribute(n).Trim();
                }
            }
            return "";
        }

        private static IEnumerable<XmlElement> elemente(XmlElement root, string localName)
        {
            // Matches by local name, so namespace prefixes do not matter. The root element itself
            // is not included.
            return root.GetElementsByTagName("*").OfType<XmlElement>().Where(e => e.LocalName == localName);
        }

        private static string textElement(XmlElement root, string localName)
        {
            XmlElement e = elemente(root, localName).FirstOrDefault();
            return e != null ? e.InnerText.Trim() : "";
        }

        private static string faraRO(string c)
        {
            // Example: "RO 12 345" gives "12345". The prefix test ignores case.
            c = (c ?? "").Replace(" ", "").Trim();
            if (c.StartsWith("RO", StringComparison.OrdinalIgnoreCase))
                c = c.Substring(2);
            return c;
        }

        private static string tipPartener(string tp)
        {
            // Any code other than "1" gives the unregistered text.
            return tp == "1" ? "inregistrat in scopuri de TVA" : "neinregistrat in scopuri de TVA";
        }

        // D394: partners declared as VAT registered (tip_partener 1) or not registered (2) are checked against
        // ANAF's VAT register at the end of the period; every difference goes into d394rez and sets erori394.
        // When ANAF cannot be asked, the check is logged and nothing is reported.
        private static void verificaParteneri394(Document d, XmlElement root)
        {
            try
            {
                Dictionary<string, Partener394> parteneri = new Dictionary<string, Partener394>();
                Dictionary<string, string> denumiri = new Dictionary<string, string>();
                // Only op1 entries of type 1 or 2 whose CUI is 2 to 10 digits after faraRO are
                // checked. A CUI seen again keeps its first type and name.
                foreach (XmlElement op in elemente(root, "op1"))
                {
                    string tp = op.GetAttribute("tip_partener").Trim();
                    string c = faraRO(op.GetAttribute("cuiP"));
                    if ((tp == "1" || tp == "2") && Regex.IsMatch(c, @"^\d{2,10}$") && !parteneri.ContainsKey(c))
                    {
                        parteneri[c] = new Partener394 { tip = tipPartener(tp), tip_partener = tp, tip_anaf = "", tip_partener_anaf = "" };
                        denumiri[c] = op.GetAttribute("denP").Trim();
                    }
                }
                if (parteneri.Count == 0)
                    return;

                DateTime data = DateTime.Today;
                int an, luna;
                // Example: an 2024 and luna 2 give 2024-02-29. A period that has not ended yet
                // uses today instead.
                if (int.TryParse(d.an, out an) && int.TryParse(d.luna, out luna) && luna >= 1 && luna <= 12 && an > 2000)
                {
                    DateTime sf = new DateTime(an, luna, 1).AddMonths(1).AddDays(-1);
                    if (sf < data)
                        data = sf;
                }
                string sdata = data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                List<string> cuiuri = parteneri.Keys.ToList();
                // CUIs are sent in batches of 90, with a 1 s pause between batches. The regex
                // above guarantees digits only, which are written as JSON numbers.
                for (int i = 0; i < cuiuri.Count; i += 90)
                {
                    if (i > 0)
                        Thread.Sleep(1000);
                    string cerere = "[" + string.Join(",", cuiuri.Skip(i).Take(90).Select(c => "{ \"cui\":" + c + ", \"data\":\"" + sdata + "\"}")) + "]";
                    string rsp;
                    using (WebClient wc = new WebClient(30000))
                    {
                        wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        // A failed request throws and ends the whole check in the catch below,
                        // with no result reported.
                        rsp = wc.UploadString(anafTvaUrl, cerere);
                    }
                    rspAnafTvaMain r = JsonConvert.DeserializeObject<rspAnafTvaMain>(rsp);
                    if (r == null || r.found == null)
                        continue;
                    foreach (rspAnafTva f in r.found)
                    {
                        if (f == null || f.date_generale == null || f.date_generale.cui == null)
                            continue;
                        Partener394 p;
                        // Entries for CUIs that are not in the declaration are ignored.
                        if (!parteneri.TryGetValue(f.date_generale.cui.Trim(), out p))
                            continue;
                        // Missing registration data counts as not registered.
                        bool scp = f.inregistrare_scop_Tva != null && f.inregistrare_scop_Tva.scpTVA;
                        p.tip_partener_anaf = scp ? "1" : "2";
                        p.tip_anaf = tipPartener(p.tip_partener_anaf);
                    }
                }

                StringBuilder rez = new StringBuilder();
                foreach (KeyValuePair<string, Partener394> kv in parteneri)
                {
                    Partener394 p = kv.Value;
                    // Partners that ANAF did not return keep tip_partener_anaf "" and are not
                    // reported.
                    if (p.tip_partener_anaf != "" && p.tip_partener_anaf != p.tip_partener)
                        rez.Append("CUI " + kv.Key + " " + denumiri[kv.Key] + ": in declaratie tip partener " + p.tip_partener + " (" + p.tip + "), la ANAF " + p.tip_anaf + " la data " + sdata + "\r\n");
                }
                d.d394rez = rez.ToString();
                d.erori394 = d.d394rez != "";
            }
            catch (Exception ex)
            {
                ev_log("verificare parteneri D394 " + d.cui + " " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Record sent to the product server (action depasireBilant) for a signed financial statement, which the
        /// server compares with the company's category: "cui###denumire###tip###luna###an$$$"; "" when the
        /// document has no CUI. Never throws.
        /// </summary>
        public static string getBilantChangeInfo(Document d)
        {
            try
            {
                if (d == null || string.IsNullOrEmpty(d.cui))
                    return "";
                // Example: cui 123, denumire ALFA, tip S1002, luna 12, an 2024 give
                // "123###ALFA###S1002###12###2024$$$".
                return d.cui + "###" + (d.denumire ?? "") + "###" + (d.tip ?? "") + "###" + (d.luna ?? "") + "###" + (d.an ?? "") + "$$$";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The Z report element (rB/rT) in the escaped form that the server stores and tab4200 reads back with
        /// Regex.Unescape; it never contains "###" or "|||". "INVALID" when rXml is not XML. Never throws.
        /// </summary>
        public static string processA4200(string rXml)
        {
            try
            {
                XmlDocument x = new XmlDocument();
                x.XmlResolver = null;
                x.LoadXml(rXml);
                // OuterXml of the root leaves out any XML declaration. Regex.Escape puts a
                // backslash before '#', '|' and whitespace, which is what keeps "###" and "|||"
                // out of the result.
                return Regex.Escape(x.DocumentElement.OuterXml);
            }
            catch
            {
                return "INVALID";
            }
        }

        /// <summary>
        /// One payment order (PDF) per obligation with an amount to pay in the declaration attached to the PDF
        /// declaratie (D100-like obligatie elements, D112 angajatorA), written to dirOP; when centralizatorCsv is
        /// not empty a row per order is appended to it. Returns the paths written. p3 is not used. Throws on error.
        /// </summary>
        public static List<string> genereazaOP(string declaratie, string dirOP, string p3, string centralizatorCsv)
        {
            List<string> rez = new List<string>();
            // A PDF without an XML attachment returns an empty list and writes nothing, not even
            // the CSV header.
            string xml = getXmlFromPdf(declaratie, "");
            if (xml == null)
                return rez;
            XmlDocument x = new XmlDocument();
            x.XmlResolver = null;
            x.LoadXml(xml);
            XmlElement root = x.DocumentElement;
            string tip = tipDeclaratie(root);
            string cuiD = faraRO(atribut(root, "cui", "cif", "CUI", "CIF", "cod_fiscal"));
            string den = atribut(root, "den", "denumire");
            string luna = atribut(root, "luna", "luna_r");
            string an = atribut(root, "an", "an_r");
            int li, ai;
            // A period that cannot be parsed leaves li or ai at 0, which turns off the computed
            // evidence number below.
            int.TryParse(luna, out li);
            int.TryParse(an, out ai);

            List<string[]> obligatii = new List<string[]>();
            foreach (XmlElement e in root.GetElementsByTagName("*").OfType<XmlElement>())
            {
                // Any element with cod_oblig counts, whatever its name. suma_plata is used over
                // suma_dat when both are present.
                if (e.HasAttribute("cod_oblig"))
                    obligatii.Add(new string[] { e.GetAttribute("cod_oblig").Trim(), e.GetAttribute("cod_bugetar").Trim(), e.GetAttribute("nr_evid").Trim(), e.HasAttribute("suma_plata") ? e.GetAttribute("suma_plata") : e.GetAttribute("suma_dat") });
                else if (e.LocalName == "angajatorA")
                    obligatii.Add(new string[] { e.GetAttribute("A_codOblig").Trim(), e.GetAttribute("A_codBugetar").Trim(), "", e.GetAttribute("A_plata") });
            }

            // The header is written only for a new file; later calls append rows to the same CSV.
            if (!string.IsNullOrEmpty(centralizatorCsv) && !File.Exists(centralizatorCsv))
                File.AppendAllText(centralizatorCsv, "CUI;Denumire;Declaratie;Luna;An;Cod obligatie;Cod bugetar;Numar evidenta;Suma;Fisier\r\n", Encoding.UTF8);

            foreach (string[] o in obligatii)
            {
                decimal suma;
                // Obligations with nothing to pay, a negative amount or an unreadable amount
                // produce no order.
                if (!decimal.TryParse(o[3], NumberStyles.Number, CultureInfo.InvariantCulture, out suma) || suma <= 0)
                    continue;
                string nrEvid = o[2];
                // An evidence number given in the XML is kept. Otherwise one is computed, but only
                // for a three-digit code and a valid period.
                if (nrEvid == "" && li >= 1 && li <= 12 && ai > 2000 && Regex.IsMatch(o[0], @"^\d{3}$"))
                    nrEvid = numarEvidenta(o[0], li, ai);
                // Example: luna 3 and an 2024 give the period 032024. A month that cannot be
                // parsed is kept as written.
                string perioada = (li >= 1 && li <= 12 ? li.ToString("00") : luna) + an;
                // Example file name: OP_D100_123_032024_456.pdf. scrieOP replaces an existing file
                // with the same name.
                string fisier = Path.Combine(dirOP, curataNume("OP_" + tip + "_" + o[0] + "_" + perioada + "_" + cuiD) + ".pdf");

                scrieOP(fisier, new string[][] {
                    new string[] { "Plătitor", den },
                    new string[] { "Cod fiscal plătitor", cuiD },
                    new string[] { "Beneficiar", "Trezoreria Statului" },
                    new string[] { "Cod bugetar", o[1] },
                    new string[] { "Suma (lei)", suma.ToString("0.00", CultureInfo.InvariantCulture) },
                    new string[] { "Număr de evidență a plății", nrEvid },
                    new string[] { "Reprezentând", tip + " " + perioada + ", cod obligație " + o[0] }
                });
                rez.Add(fisier);

                // ';' in the company name becomes ',', so the row keeps its ten columns.
                if (!string.IsNullOrEmpty(centralizatorCsv))
                    File.AppendAllText(centralizatorCsv, string.Join(";", new string[] { cuiD, den.Replace(";", ","), tip, luna, an, o[0], o[1], nrEvid, suma.ToString("0.00", CultureInfo.InvariantCulture), fisier }) + "\r\n", Encoding.UTF8);
            }
            return rez;
        }

        // "10" + obligation code + "01" + MMYY of the period + due date DDMMYY (25th of the next month) + "0000"
        // + check digits (sum of the digits, last two), as GD100 builds it.
        private static string numarEvidenta(string cod, int luna, int an)
        {
            // The due date is the 25th of the following month. AddMonths carries December into
            // January of the next year.
            DateTime scadenta = new DateTime(an, luna, 25).AddMonths(1);
            string t = "10" + cod + "01" + luna.ToString("00") + (an % 100).ToString("00") + scadenta.ToString("ddMMyy", CultureInfo.InvariantCulture) + "0000";
            int s = 0;
            foreach (char ch in t)
                s += ch - '0';
            string ss = s.ToString();
            // Example: cod 123, luna 3, an 2024 give t = 101230103242504240000, with digit sum 34,
            // so the result is 10123010324250424000034. A sum above 99 keeps only its last two
            // digits.
            return t + (s > 99 ? ss.Substring(ss.Length - 2) : ss);
        }

        private static void scrieOP(string fisier, string[][] randuri)
        {
            // Uses standard Helvetica in CP1250, not embedded, so textPdf must map letters outside
            // that code page.
            BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1250, BaseFont.NOT_EMBEDDED);
            BaseFont bfb = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1250, BaseFont.NOT_EMBEDDED);
            // FileMode.Create replaces an existing file. The document is closed before the stream
            // is disposed, which completes the PDF.
            using (FileStream fs = new FileStream(fisier, FileMode.Create))
            {
                iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 40, 40, 40, 40);
                PdfWriter.GetInstance(doc, fs);
                doc.Open();
                doc.Add(new iTextSharp.text.Paragraph(textPdf("ORDIN DE PLATĂ"), new iTextSharp.text.Font(bfb, 16)));
                doc.Add(new iTextSharp.text.Paragraph(" "));
                foreach (string[] r in randuri)
                    doc.Add(new iTextSharp.text.Paragraph(textPdf(r[0] + ": " + r[1]), new iTextSharp.text.Font(bf, 11)));
                doc.Close();
            }
        }

        // Text for the CP1250 standard fonts: s/t with comma below become their cedilla forms.
        private static string textPdf(string s)
        {
            return (s ?? "").Replace('\u0219', '\u015F').Replace('\u021B', '\u0163').Replace('\u0218', '\u015E').Replace('\u021A', '\u0162');
        }

        #endregion

        #region printing, documents, text

        /// <summary>
        /// Merges the existing PDFs (Item1) in order into rapoartePath\Raport_ddMMyyyy_HHmmss{sufix}.pdf and
        /// returns its path; Item2, when not empty, is written at the top of every page of that document. With
        /// registry cbPrintPaginaAlba "1" every document is padded to an even page count. "" when none of the
        /// files exists, "ERR" on failure or when none could be read. Never throws.
        /// </summary>
        public static string printPdf(List<Tuple<string, string>> fisiere, string sufix)
        {
            try
            {
                if (fisiere == null)
                    return "";
                // Null entries and empty or missing paths are dropped without a log entry. The
                // remaining files keep their order.
                List<Tuple<string, string>> deUnit = fisiere.Where(t => t != null && !string.IsNullOrEmpty(t.Item1) && File.Exists(t.Item1)).ToList();
                if (deUnit.Count == 0)
                    return "";

                if (!string.IsNullOrEmpty(rapoartePath) && !Directory.Exists(rapoartePath))
                    Directory.CreateDirectory(rapoartePath);
                string iesire;
                lock (fileLock)
                {
                    iesire = GetFileName(Path.Combine(rapoartePath ?? "", "Raport_" + DateTime.Now.ToString("ddMMyyyy_HHmmss", CultureInfo.InvariantCulture) + (sufix ?? "") + ".pdf"));
                    // The empty file reserves the name while fileLock is held, so a parallel call
                    // picks another name.
                    File.WriteAllBytes(iesire, new byte[0]);
                }
                bool paginaAlba = regString("cbPrintPaginaAlba") == "1";
                int pagini = 0;
                BaseFont bf = null;

                // FileMode.Create truncates the empty file that reserved the name.
                using (FileStream fs = new FileStream(iesire, FileMode.Create))
                {
                    iTextSharp.text.Document doc = new iTextSharp.text.Document();
                    PdfCopy copy = new PdfCopy(doc, fs);
                    doc.Open();
                    foreach (Tuple<string, string> t in deUnit)
                    {
                        PdfReader reader;
                        try
                        {
                            // A file PdfReader cannot open is logged and skipped, and the others
                            // are still merged.
                            reader = new PdfReader(t.Item1);
                        }
                        catch (Exception ex)
                        {
                            ev_log("printPdf " + t.Item1 + " " + ex.ToString(), true);
                            continue;
                        }
                        int n = reader.NumberOfPages;
                        for (int p = 1; p <= n; p++)
                        {
                            PdfImportedPage pag = copy.GetImportedPage(reader, p);
                            // The header is drawn over each imported page through a page stamp, 20
                            // points from the left edge and 16 below the top. The font is created
                            // once, when first needed.
                            if (!string.IsNullOrEmpty(t.Item2))
                            {
                                if (bf == null)
                                    bf = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1250, BaseFont.NOT_EMBEDDED);
                                iTextSharp.text.Rectangle r = reader.GetPageSize(p);
                                PdfCopy.PageStamp st = copy.CreatePageStamp(pag);
                                PdfContentByte cb = st.GetOverContent();
                                cb.BeginText();
                                cb.SetFontAndSize(bf, 10);
                                cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, textPdf(t.Item2), r.Left + 20, r.Top - 16, 0);
                                cb.EndText();
                                st.AlterContents();
                            }
                            copy.AddPage(pag);
                            pagini++;
                        }
                        // The blank page takes the size of that document's last page. Each
                        // document therefore starts on an odd page of the merged file.
                        if (paginaAlba && n % 2 == 1)
                        {
                            copy.AddPage(reader.GetPageSize(n), 0);
                            pagini++;
                        }
                        // FreeReader releases what PdfCopy still holds from this reader before the
                        // reader is closed.
                        copy.FreeReader(reader);
                        reader.Close();
                    }
                    // iText refuses to close a document that has no pages, so Close is skipped in
                    // that case and the file is deleted below.
                    if (pagini > 0)
                        doc.Close();
                }
                if (pagini == 0)
                {
                    try
                    {
                        File.Delete(iesire);
                    }
                    catch
                    {
                    }
                    return "ERR";
                }
                return iesire;
            }
            catch (Exception ex)
            {
                ev_log("printPdf " + ex.ToString(), true);
                return "ERR";
            }
        }

        /// <summary>
        /// Fills the placeholders {Angajator.Prop} and {Angajat.Prop} of the document, as GenerareSelectie.h217
        /// does: strings as they are, dates as dd.MM.yyyy, anything else or null as a dotted blank. Does not save.
        /// </summary>
        public static void docReplace(Xceed.Words.NET.DocX doc, Angajat ng, Angajator ang)
        {
            string replace = "";
            // Every public property of Angajator is processed, including ones the template lacks;
            // ReplaceText then simply finds nothing.
            foreach (System.Reflection.PropertyInfo pi in typeof(Angajator).GetProperties())
            {
                replace = ".............";
                if (pi.GetValue(ang) != null)
                {
                    // Only string and DateTime values, including DateTime?, are written. A
                    // non-null number or bool keeps the dotted blank.
                    if (pi.PropertyType.Name.ToLower() == "string")
                        replace = (string)pi.GetValue(ang);
                    if (pi.PropertyType.FullName.ToLower().Contains("datetime"))
                        replace = ((DateTime)pi.GetValue(ang)).ToString("dd.MM.yyyy");
                }
                doc.ReplaceText("{Angajator." + pi.Name + "}", replace, false, RegexOptions.None,
                    null, null, Xceed.Document.NET.MatchFormattingOptions.SubsetMatch);
            }

            foreach (System.Reflection.PropertyInfo pi in typeof(Angajat).GetProperties())
            {
                // The blank used for Angajat is one dot longer than the one used for Angajator.
                replace = "..............";
                if (pi.GetValue(ng) != null)
                {
                    if (pi.PropertyType.Name.ToLower() == "string")
                        replace = (string)pi.GetValue(ng);
                    if (pi.PropertyType.FullName.ToLower().Contains("datetime"))
                        replace = ((DateTime)pi.GetValue(ng)).ToString("dd.MM.yyyy");
                }
                doc.ReplaceText("{Angajat." + pi.Name + "}", replace, false, RegexOptions.None,
                    null, null, Xceed.Document.NET.MatchFormattingOptions.SubsetMatch);
            }
        }

        /// <summary>
        /// Text between the first start and the next end after it; the rest of s when end does not follow; ""
        /// when s is empty or start is missing. Never throws.
        /// </summary>
        public static string firstOccurence(string s, string start, string end)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(start))
                return "";
            int i = s.IndexOf(start, StringComparison.Ordinal);
            if (i < 0)
                return "";
            i += start.Length;
            int j = string.IsNullOrEmpty(end) ? -1 : s.IndexOf(end, i, StringComparison.Ordinal);
            // Example: "a[b]c" with "[" and "]" gives "b", and "a[bc" gives "bc". An empty end
            // also returns the rest of s.
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

        #endregion

        #region mail

        /// <summary>
        /// SMTP client connected and authenticated with the SpvMail settings (server "host" or "host:port",
        /// default port 587, security chosen by the server). Throws when the settings are missing or the
        /// connection/authentication fails.
        /// </summary>
        public static MailKit.Net.Smtp.SmtpClient getSmtpClient()
        {
            string user = regString("SpvMailUser").Trim();
            string pass = regString("SpvMailPass");
            // Only the text after the first 32 characters is base64-decoded as ASCII. A shorter
            // stored value throws here.
            if (pass != "")
                pass = Encoding.ASCII.GetString(Convert.FromBase64String(pass.Substring(32)));
            string server = regString("SpvMailServer").Trim();
            if (user == "" || pass == "" || server == "")
                throw new Exception("Setari email incomplete (SpvMailUser, SpvMailPass, SpvMailServer).");

            string host = server;
            int port = 587;
            int k = server.LastIndexOf(':');
            int p;
            // Example: "smtp.x:465" gives host smtp.x and port 465. Plain "smtp.x", or a tail that
            // is not a positive number, keeps the whole text as host with port 587.
            if (k > 0 && int.TryParse(server.Substring(k + 1), out p) && p > 0)
            {
                host = server.Substring(0, k).Trim();
                port = p;
            }

            MailKit.Net.Smtp.SmtpClient client = new MailKit.Net.Smtp.SmtpClient();
            try
            {
                // A server certificate is accepted only when the system reports no policy error.
                // Revocation lists are not checked.
                client.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                client.CheckCertificateRevocation = false;
                client.Connect(host, port, MailKit.Security.SecureSocketOptions.Auto);
                // SpvMailUser may list several addresses separated by ';'. The first one logs in,
                // and sendRaportFisaRol also uses it as the sender.
                client.Authenticate(user.Split(';')[0].Trim(), pass);
            }
            catch
            {
                // On failure the client is disposed here. On success the caller owns it and must
                // dispose it.
                client.Dispose();
                throw;
            }
            return client;
        }

        /// <summary>
        /// After a robot fișă-rol archive was unpacked into dir: mails every responsible person (responsabilEmail)
        /// the files of the newest arhiva_*.zip that belong to him (a top folder or a file named after him). Only
        /// when the SpvMail settings are complete; errors are logged.
        /// </summary>
        public static void sendRaportFisaRol(string dir)
        {
            try
            {
                string from = regString("SpvMailUser").Trim();
                // Applies the same completeness test as getSmtpClient, so nothing is read when
                // mail is not configured.
                if (from == "" || regString("SpvMailPass") == "" || regString("SpvMailServer").Trim() == "" || !Directory.Exists(dir))
                    return;
                // Takes the newest archive by last write time; older arhiva_*.zip files are
                // ignored.
                FileInfo zip = new DirectoryInfo(dir).GetFiles("arhiva_*.zip").OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                if (zip == null)
                    return;

                // The reference is taken once, so a reloadCui during the run cannot swap the map
                // partway through.
                Dictionary<string, string> emails = responsabilEmail;
                Dictionary<string, List<string>> fisiere = new Dictionary<string, List<string>>();
                using (SharpCompress.Archives.IArchive arh = SharpCompress.Archives.ArchiveFactory.Open(zip.FullName))
                {
                    foreach (SharpCompress.Archives.IArchiveEntry e in arh.Entries)
                    {
                        if (e.IsDirectory || string.IsNullOrEmpty(e.Key))
                            continue;
                        string[] parti = e.Key.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parti.Length == 0)
                            continue;
                        // Example: entry "X/a.pdf" belongs to X, and a top-level entry "X.pdf"
                        // also belongs to X. The match ignores case and surrounding spaces.
                        string resp = parti.Length > 1 ? parti[0] : Path.GetFileNameWithoutExtension(parti[0]);
                        string cheie = emails.Keys.FirstOrDefault(s => string.Equals(s.Trim(), resp.Trim(), StringComparison.OrdinalIgnoreCase));
                        // Only entries already present on disk under dir are attached. The archive
                        // is read just for its list of names.
                        string cale = Path.Combine(new string[] { dir }.Concat(parti).ToArray());
                        if (cheie == null || !File.Exists(cale))
                            continue;
                        if (!fisiere.ContainsKey(cheie))
                            fisiere[cheie] = new List<string>();
                        fisiere[cheie].Add(cale);
                    }
                }

                foreach (KeyValuePair<string, List<string>> kv in fisiere)
                {
                    // Address texts of two characters or fewer are treated as empty.
                    if (emails[kv.Key].Length <= 2)
                        continue;
                    try
                    {
                        // Opens one SMTP connection per person. A failure for one person is logged
                        // and the others are still sent.
                        using (MailKit.Net.Smtp.SmtpClient client = getSmtpClient())
                        {
                            MimeMessage m = new MimeMessage();
                            m.Subject = "Raport fișă rol - responsabil " + kv.Key + " (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ")";
                            m.From.Add(new MailboxAddress("", from.Split(';')[0].Trim()));
                            foreach (string em in emails[kv.Key].Split(';'))
                            {
                                if (em.Trim() != "")
                                    m.To.Add(new MailboxAddress("", em.Trim()));
                            }
                            BodyBuilder bb = new BodyBuilder();
                            bb.TextBody = "Raportul fișă rol pentru clienții dumneavoastră este atașat.";
                            foreach (string f in kv.Value)
                                bb.Attachments.Add(f);
                            m.Body = bb.ToMessageBody();
                            client.Send(m);
                            client.Disconnect(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ev_log("sendRaportFisaRol " + kv.Key + " " + ex.ToString(), true);
                    }
                }
            }
            catch (Exception ex)
            {
                ev_log("sendRaportFisaRol " + ex.ToString(), true);
            }
        }

        #endregion

        #region product server

        /// <summary>
        /// Asks the product server for the service status ({appUrl}/getServerStatus, form certUid, 5 s) and shows
        /// the notice it returns, if any, before the action starts. Errors are ignored.
        /// </summary>
        public static void getServerStatus()
        {
            try
            {
                NameValueCollection ns = new NameValueCollection();
                ns.Add("certUid", certUid);
                // An empty reply or OK, in any case, means there is no notice. Anything else is
                // shown as it is and blocks until the user closes the box.
                string r = postForm(serverUrl("appUrl") + "/getServerStatus", ns, 5000).Trim();
                if (r != "" && r.ToUpper() != "OK")
                    showServerStatus(r);
            }
            catch (Exception ex)
            {
                // Logged as information, not as an error.
                ev_log("getServerStatus " + ex.Message, false);
            }
        }

        /// <summary>Records a user action on the product server ({appUrl}/api/pushInfo) in the background.</summary>
        public static void sendAction(string actiune)
        {
            try
            {
                // certUid is copied before the task starts, as in ev_log.
                string uid = certUid;
                Task.Run(() =>
                {
                    try
                    {
                        NameValueCollection ns = new NameValueCollection();
                        ns.Add("certUid", uid);
                        ns.Add("action", actiune ?? "");
                        ns.Add("data", "");
                        // Runs on a pool thread with a 30000 form timeout. Failures are logged as
                        // information.
                        postForm(serverUrl("appUrl") + "/api/pushInfo", ns, 30000);
                    }
                    catch (Exception ex)
                    {
                        ev_log("sendAction " + actiune + " " + ex.Message, false);
                    }
                });
            }
            catch
            {
            }
        }

        #endregion

        #region SmartBill report

        /// <summary>
        /// One infoSB per company of SAGA (caleSaga\firme.dbf): the accounting notes of registru.dbf (total, and
        /// those outside the account pairs that make up 95% of them, listed in
        /// rapoartePath\SmartBill\Note_{cui}.txt), cost centres, and the suppliers of intrari.dbf.
        /// </summary>
        public static void doRaportSaga1(MainWindow mw, Dictionary<string, infoSB> list)
        {
            // Without the SAGA folder or its firme.dbf nothing happens, and this is logged only as
            // information.
            string firme = Path.Combine(caleSaga ?? "", "firme.dbf");
            if (caleSaga == "" || !File.Exists(firme))
            {
                ev_log("doRaportSaga1: nu exista " + firme, false);
                return;
            }
            List<string[]> companii = new List<string[]>();
            citesteDbf(caleSaga, "firme", r =>
            {
                // For each company this keeps the CUI without RO, its data folder relative to
                // caleSaga, and its name.
                companii.Add(new string[] { faraRO(valoare(r, "COD_FISCAL")), valoare(r, "CALE").Trim(), valoare(r, "DENUMIRE").Trim() });
            });

            string dirRaport = Path.Combine(rapoartePath ?? "", "SmartBill");
            Directory.CreateDirectory(dirRaport);
            int nr = 0;
            foreach (string[] c in companii)
            {
                // anulare is checked before each company, so the one in progress always finishes.
                if (mw != null && mw.anulare)
                    break;
                // nr also counts rows skipped for an empty CUI, so the progress reaches the total.
                nr++;
                if (c[0] == "")
                    continue;
                if (mw != null)
                {
                    mw.TabProcesare.setCurrentFile("SAGA " + c[0]);
                    mw.TabProcesare.setProgres(companii.Count, nr);
                }
                infoSB info;
                // Existing entries are updated in place, and new CUIs are added to list.
                if (!list.TryGetValue(c[0], out info))
                    list[c[0]] = info = new infoSB();
                info.denumire = getCuiName(c[0], c[2]);
                string dirFirma = Path.Combine(caleSaga, c[1]);
                try
                {
                    Dictionary<string, int> perechi = new Dictionary<string, int>();
                    bool centre = false;
                    if (File.Exists(Path.Combine(dirFirma, "registru.dbf")))
                    {
                        citesteDbf(dirFirma, "registru", r =>
                        {
                            // Example key "401=5311" for debit account 401 and credit account
                            // 5311; the count grows once per row.
                            string pereche = valoare(r, "CONT_D").Trim() + "=" + valoare(r, "CONT_C").Trim();
                            perechi[pereche] = perechi.ContainsKey(pereche) ? perechi[pereche] + 1 : 1;
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                // Any column whose name contains CENTR and holds a non-empty value
                                // marks cost centres as used.
                                if (r.GetName(i).ToUpper().Contains("CENTR") && r[i] != null && r[i].ToString().Trim() != "")
                                    centre = true;
                            }
                        });
                    }
                    int total = perechi.Values.Sum();
                    int cumulat = 0, inAfara = 0;
                    StringBuilder det = new StringBuilder();
                    // Example: pairs counted 50, 30, 15 and 5 give a total of 100. The running sum
                    // before each pair is 0, 50, 80 and 95. Only the last reaches 95, so inAfara
                    // is 5.
                    foreach (KeyValuePair<string, int> kv in perechi.OrderByDescending(k => k.Value))
                    {
                        if (cumulat >= total * 0.95)
                        {
                            inAfara += kv.Value;
                            det.Append(kv.Key + ": " + kv.Value + "\r\n");
                        }
                        cumulat += kv.Value;
                    }
                    info.nrNoteTotal = total;
                    info.nrNoteInAfaraTop = inAfara;
                    info.centreCostSaga = centre;
                    // The note file is written only when some pair lies outside the 95%. Otherwise
                    // a file from an earlier run stays as it was.
                    if (det.Length > 0)
                        File.WriteAllText(Path.Combine(dirRaport, "Note_" + c[0] + ".txt"), "Note contabile in afara top 95% (" + inAfara + " / " + total + "):\r\n" + det.ToString());

                    if (File.Exists(Path.Combine(dirFirma, "intrari.dbf")))
                    {
                        citesteDbf(dirFirma, "intrari", r =>
                        {
                            // Suppliers are keyed by fiscal code without RO, or by the COD column
                            // when that is empty. The counts add to those already in info.
                            string f = faraRO(valoare(r, "COD_FISCAL"));
                            if (f == "")
                                f = valoare(r, "COD").Trim();
                            if (f != "")
                                info.parteneri[f] = info.parteneri.ContainsKey(f) ? info.parteneri[f] + 1 : 1;
                        });
                    }
                    // True once info holds any partner.
                    info.gasitInSaga = info.parteneri.Count > 0;
                }
                catch (Exception ex)
                {
                    ev_log("doRaportSaga1 " + c[0] + " " + ex.ToString(), true);
                }
            }
        }

        private static void citesteDbf(string dir, string tabel, Action<OleDbDataReader> rand)
        {
            // The Visual FoxPro OLE DB provider opens the folder as a database. tabel is the .dbf
            // file name without its extension.
            using (OleDbConnection con = new OleDbConnection("Provider=VFPOLEDB.1;Data Source=" + dir + ";Collating Sequence=machine;"))
            {
                con.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT * FROM " + tabel, con))
                using (OleDbDataReader r = cmd.ExecuteReader())
                {
                    // The reader is open while rand runs, so values must be read inside the
                    // callback.
                    while (r.Read())
                        rand(r);
                }
            }
        }

        private static string valoare(OleDbDataReader r, string coloana)
        {
            // Column names are compared without case. A missing column or a null value gives "".
            for (int i = 0; i < r.FieldCount; i++)
            {
                if (string.Equals(r.GetName(i), coloana, StringComparison.OrdinalIgnoreCase))
                    return r[i] == null || r[i] == DBNull.Value ? "" : r[i].ToString();
            }
            return "";
        }

        /// <summary>
        /// Scans the declarations (path "4S" = the archive, its D112 folder arhivarePath3 when set and the filed
        /// folder, else the folder path): per CUI the
        /// D112 of the last 7 months (salary situations: 1 full-time contracts, 2 part-time, 3 other) and the
        /// D394 of the last 12 months (purchase invoices and distinct suppliers). Companies not yet in list are
        /// added. Each period is counted once.
        /// </summary>
        public static void doScanRaportD112(MainWindow mw, string path, Dictionary<string, infoSB> list)
        {
            List<string> files = new List<string>();
            // The path "4S" is a marker, not a folder.
            bool arhiva = path == "4S";
            if (arhiva)
            {
                if (arhivarePath != "" && Directory.Exists(arhivarePath))
                    files.AddRange(Directory.EnumerateFiles(arhivarePath, "*.*", SearchOption.AllDirectories));
                if (arhivarePath3 != "" && Directory.Exists(arhivarePath3))
                    files.AddRange(Directory.EnumerateFiles(arhivarePath3, "*.*", SearchOption.AllDirectories));
                if (Directory.Exists(depusePath))
                    files.AddRange(Directory.EnumerateFiles(depusePath, "*.*", SearchOption.AllDirectories));
            }
            else if (Directory.Exists(path))
            {
                files.AddRange(Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories));
            }

            // Months are counted as year * 12 + month, so differences work across year boundaries.
            int lunaAzi = DateTime.Now.Year * 12 + DateTime.Now.Month;
            HashSet<string> vazute = new HashSet<string>();
            Dictionary<string, HashSet<string>> furnizori = new Dictionary<string, HashSet<string>>();
            int nr = 0;
            foreach (string file in files)
            {
                if (mw != null && mw.anulare)
                    break;
                nr++;
                string ext = Path.GetExtension(file).ToLower();
                string nume = Path.GetFileName(file).ToUpper();
                if (ext != ".xml" && ext != ".pdf")
                    continue;
                // In archive mode only names that contain 112 or 394 and do not contain RECIPISA
                // are opened.
                if (arhiva && (nume.Contains("RECIPISA") || !(nume.Contains("112") || nume.Contains("394"))))
                    continue;
                if (mw != null)
                {
                    mw.TabProcesare.setCurrentFile(file);
                    mw.TabProcesare.setProgres(files.Count, nr);
                }
                try
                {
                    XmlDocument x = new XmlDocument();
                    x.XmlResolver = null;
                    if (ext == ".xml")
                    {
                        x.Load(file);
                    }
                    else
                    {
                        string xml = getXmlFromPdf(file, "");
                        if (xml == null)
                            continue;
                        x.LoadXml(xml);
                    }
                    XmlElement root = x.DocumentElement;
                    string tip = tipDeclaratie(root);
                    if (tip != "D112" && tip != "D394")
                        continue;
                    string c = faraRO(atribut(root, "cui", "cif"));
                    int luna, an;
                    if (c == "" || !int.TryParse(atribut(root, "luna", "luna_r"), out luna) || !int.TryParse(atribut(root, "an", "an_r"), out an))
                        continue;
                    // Example: a March declaration scanned in May gives vechime 2. The current
                    // month (0) and future periods are skipped. D112 goes back up to 7 months and
                    // D394 up to 12.
                    int vechime = lunaAzi - (an * 12 + luna);
                    if (vechime < 1 || vechime > (tip == "D112" ? 7 : 12))
                        continue;
                    // The key is CUI|type|year|month. The same declaration found in several
                    // folders, or as both XML and PDF, is counted once.
                    if (!vazute.Add(c + "|" + tip + "|" + an + "|" + luna))
                        continue;

                    infoSB info;
                    if (!list.TryGetValue(c, out info))
                    {
                        list[c] = info = new infoSB();
                        info.denumire = getCuiName(c, atribut(root, "den", "denumire"));
                    }
                    if (tip == "D112")
                    {
                        info.nrD112++;
                        foreach (XmlElement a in elemente(root, "asiguratA"))
                        {
                            // A_3 "N" marks full-time, a value starting with P marks part-time,
                            // and any other non-empty value marks other contracts. The flags are
                            // only ever turned on.
                            string contract = a.GetAttribute("A_3").Trim().ToUpper();
                            if (contract == "N")
                                info.salarii1 = true;
                            else if (contract.StartsWith("P"))
                                info.salarii2 = true;
                            else if (contract != "")
                                info.salarii3 = true;
                        }
                    }
                    else
                    {
                        info.nrD394++;
                        if (!furnizori.ContainsKey(c))
                            furnizori[c] = new HashSet<string>();
                        foreach (XmlElement op in elemente(root, "op1"))
                        {
                            // Only op1 entries whose tip starts with A count. nrFact values are
                            // added up across all periods.
                            if (!op.GetAttribute("tip").Trim().ToUpper().StartsWith("A"))
                                continue;
                            int nf;
                            if (int.TryParse(op.GetAttribute("nrFact").Trim(), out nf))
                                info.nrFactIntr += nf;
                            string fz = faraRO(op.GetAttribute("cuiP"));
                            if (fz != "")
                                furnizori[c].Add(fz);
                        }
                        // The number of distinct suppliers across all D394s of this CUI seen in
                        // this scan.
                        info.nrFurnizoriDinD394 = furnizori[c].Count;
                    }
                }
                catch (Exception ex)
                {
                    // A file that fails is logged as information, and the scan goes on.
                    ev_log("doScanRaportD112 " + file + " " + ex.Message, false);
                }
            }
        }

        #endregion
    }
}
