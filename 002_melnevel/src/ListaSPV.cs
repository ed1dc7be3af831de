/*
 * Keeps the list of SPV documents shown in the UI and drives their download from ANAF. A
 * background loop fetches the message list on a schedule, then downloads each queued document
 * through a native call into per-client folders, copies it to grouped folders, uploads or prints
 * it, and mails it. State is shared with the UI and other workers through the RunStatus object,
 * whose flags and wait handles order the steps: run waits on mreSpv, hands the list refresh to
 * another worker through mreMain and mreMainDone, and stays idle while cerereAnaf is sending
 * requests. update merges server rows and marks items for download, and the other methods serve
 * selection, printing and notice text. Items are tracked by forDownload: 1 queued, 2 pending, 3
 * handled in the current pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using MimeKit;

namespace melnevel
{
    /// <summary>
    /// The collection itself is the document store: every query, count and status check below runs
    /// over this list, and because it is an ObservableCollection, items added in update are seen by
    /// bound views.
    /// </summary>
    public class ListaSPV : ObservableCollection<DocumentSPV>
    {
        /// <summary>
        /// printFile holds the last merged print file path from Extra.printPdf; processQ prints
        /// automatically only while it is not null.
        /// </summary>
        public string eroare, printFile;
        public int erori, total;
        /// <summary>
        /// Deadline for robot jobs: processQ cancels a robot's pending downloads when the robot is
        /// cancelled, when this value is null, or once this time has passed.
        /// </summary>
        public DateTime? maxRobotRun;
        /// <summary>
        /// Run state shared with the UI and other workers. Only the constructor that takes it sets
        /// this field, so run, processQ and cerereAnaf need that constructor.
        /// </summary>
        RunStatus r;
        /// <summary>
        /// Documents still to be handled in the current processQ pass; each is removed as it is
        /// reached, so its count is the number left.
        /// </summary>
        List<DocumentSPV> downloadQueue;
        /// <summary>
        /// Files downloaded in the current pass that are to be printed; rebuilt at the start of
        /// each processQ call.
        /// </summary>
        List<Tuple<string, string>> toPrint;
        /// <summary>
        /// Cancel flag of the current cerereAnaf run; reset at its start and set when the robot
        /// asks to stop.
        /// </summary>
        public bool anulare;
        /// <summary>
        /// nextSpvRun is when refreshSPVList will next fetch the list; lastSpvRun and
        /// lastSpvSuccess feed the status text.
        /// </summary>
        private DateTime? nextSpvRun, lastSpvRun;
        private bool lastSpvSuccess;
        /// <summary>
        /// Each key is a CUI or CNP value that cerereAnaf sends one request for.
        /// </summary>
        public Dictionary<string, string> listaCereri = new Dictionary<string, string>();
        /// <summary>
        /// When false, processQ takes only items marked for download; when true, it takes every
        /// enabled item not yet downloaded.
        /// </summary>
        public bool withAutoDownload;

        /// <summary>
        /// Set by cerereAnaf when at least one request in the current run was accepted.
        /// </summary>
        private bool spvRequests;

        /// <summary>
        /// Native download call: it is given an SPV message index and a target path, and processQ
        /// takes a true result as the file having been written at that path. The path is marshalled
        /// as a UTF-16 string and the result as a one-byte bool.
        /// </summary>
        [DllImport(@"lib4s.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        public static extern bool getSpvMessage(int index, [MarshalAs(UnmanagedType.LPWStr)] string r);

        /// <summary>
        /// getSpvListCount counts list fetch attempts for the status text and goes back to 1 on
        /// success; currentRetryWait is the delay in minutes used while documents still lack an SPV
        /// index.
        /// </summary>
        int getSpvListCount = 1, currentRetryWait = 3;

        /// <summary>
        /// Builds an empty list without RunStatus, so it only holds data; the loop methods need the
        /// other constructor.
        /// </summary>
        public ListaSPV()
        {
            withAutoDownload = false;
        }

        /// <summary>
        /// The loop starts right away only if the "check on start" setting is "1". Otherwise the
        /// SPV loop does not run.
        /// </summary>
        public ListaSPV(ref RunStatus r)
        {
            // With ref only the reference is copied here; a later reassignment of the caller's
            // variable is not seen by this object.
            this.r = r;
            withAutoDownload = false;

            // The loop runs on a thread-pool task and never returns, so it holds that thread for
            // the life of the process. A missing registry key or value reads as null or empty and
            // keeps it from starting.
            if (((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbCheckSpvOnStart", "")) == "1")
                Task.Run(() => { run(); });
        }

        /// <summary>
        /// Endless polling loop. Each turn publishes the status line, then waits up to five seconds
        /// on mreSpv, so setting that event wakes it early. While canSpvRun is false nothing is
        /// done; while solicitariRunning is true the turn is skipped, so list refresh and downloads
        /// never overlap with cerereAnaf. Otherwise isSpvRunning is raised around a refresh and,
        /// only if the refresh succeeded or was not yet due, a download pass.
        /// </summary>
        public void run()
        {
            lastSpvSuccess = Extra.lastSpvRequestSuccess;
            // Setting nextSpvRun to now makes the first list fetch due on the next turn.
            lastSpvRun = nextSpvRun = DateTime.Now;
            while (true)
            {
                r.spvRunInfo = "Verificare la: " + lastSpvRun.Value.ToString("HH:mm") + " - " + (lastSpvSuccess? "SUCCES ": Extra.lastSpvError) + ". Urmatoarea la: " + nextSpvRun.Value.ToString("HH:mm") + ".Run: " + r.canSpvRun.ToString();
                r.mreSpv.WaitOne(5000);
                if (r.canSpvRun)
                {
                    if (r.solicitariRunning)
                    {
                        //wait solicitari
                    }
                    else
                    {
                        r.isSpvRunning = true;
                        if(refreshSPVList())
                            processQ();
                        r.isSpvRunning = false;
                        // If running was turned off during the pass, the progress text is cleared
                        // so no stale message remains.
                        if (!r.canSpvRun)
                            r.infoString = "";
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the SPV list only when nextSpvRun has passed; otherwise it returns true so
        /// processQ still runs on the data already held. When it does fetch, it returns the fetch
        /// result. The next due time depends on the outcome: success with documents still lacking
        /// an index uses a growing wait, other successes wait 15 minutes, the 100-request limit
        /// waits 20 minutes, and any other failure waits 5 minutes.
        /// </summary>
        private bool refreshSPVList()
        {
            r.progresSpvCurent = 0;
            r.progresSpvMaxim = 1;
            r.setBackGround(1);

            if (nextSpvRun < DateTime.Now)
            {
                r.spvRunInfo = r.currentSpvFile = r.infoString = "Descărcare listă mesaje de la ANAF (Încercarea nr. " + getSpvListCount.ToString() + ")...";
                lastSpvRun = DateTime.Now;
                // Extra.getSpvListR performs the fetch and leaves its error text in
                // Extra.lastSpvError, which is read below.
                lastSpvSuccess = Extra.getSpvListR();
                if (lastSpvSuccess)
                {
                    
                    // Wakes the main worker and blocks until it signals done, so that worker's
                    // handling of the new list is finished before the pending check below reads
                    // the collection.
                    r.mreMain.Set();
                    r.mreMainDone.WaitOne();                    
                    getSpvListCount = 1;
                    r.currentSpvFile = r.infoString = "";
                    // Worked backoff: with items still at spv_id 0 the waits go 3, 6, 12, 24, 48
                    // and then stay at 48 minutes, because doubling only happens while the value
                    // is below 30. After a round with none pending it is reset to 4, so the next
                    // sequence is 4, 8, 16, 32, 32.
                    if (this.Where(s => s.spv_id == 0 && (s.forDownload == 1 || s.forDownload == 2)).Count() > 0)
                    {
                        nextSpvRun = DateTime.Now.AddMinutes(currentRetryWait);
                        if (currentRetryWait < 30)
                            currentRetryWait = currentRetryWait * 2;
                    }
                    else
                    {
                        currentRetryWait = 4;
                        nextSpvRun = DateTime.Now.AddMinutes(15);
                    }
                    
                }
                else
                {
                    getSpvListCount++;
                    // The error text is matched for the 100-request limit; Extra.spvListaAzi
                    // supplies the count shown in the message.
                    if (Extra.lastSpvError.Contains("deja 100"))
                    {
                        r.currentSpvFile = r.infoString = "S-a depasit limita de 100 cereri (" + Extra.spvListaAzi.ToString() + ")";

                        nextSpvRun = DateTime.Now.AddMinutes(20);
                    }
                    else
                    {
                        r.currentSpvFile = r.infoString = "Se așteaptă lista SPV de la ANAF...";
                        nextSpvRun = DateTime.Now.AddMinutes(5);
                    }
                }
                r.spvRunInfo = "Ultima verificare SPV la " + lastSpvRun.Value.ToString("HH:mm") + " - " + (lastSpvSuccess ? "SUCCES " : "EROARE") + ". Urmatoarea la: " + nextSpvRun.Value.ToString("HH:mm") + ". Run: " + r.canSpvRun.ToString();
                return lastSpvSuccess;
            }
            else
                return true;
        }

        /// <summary>
        /// Download pass. It builds the queue, downloads each item that has an SPV index into its
        /// client folder, then handles robot cancellations, progress text, status flags, printing,
        /// robot reports, closing of finished robot jobs and mail. Items without an index return to
        /// state 2 for a later pass. Everything runs in one try block, so an unexpected exception
        /// ends the pass and is only logged.
        /// </summary>
        private void processQ()
        {
            if (!r.canSpvRun)
                return;
            try
            {
                downloadQueue = new List<DocumentSPV>();
                toPrint = new List<Tuple<string, string>>();
                // Mail attachments, grouped per CUI in mailData and per contact person in
                // responsabilData; both are filled only when Extra.sendMailMesaje is on.
                Dictionary<string, List<string>> mailData = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> responsabilData = new Dictionary<string, List<string>>();
                // Queue selection: in manual mode only items marked 1 or 2; in auto mode every
                // enabled item not yet downloaded, with RECIPISA items left out unless the
                // cbCuiRecipiseMS setting is 1.
                if (!withAutoDownload)
                    downloadQueue.AddRange(this.Where(s => s.forDownload == 1 || s.forDownload == 2));
                else if (((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbCuiRecipiseMS", "")) == "1")
                    downloadQueue.AddRange(this.Where(s => s.isEnabled && s.descarcat != 1));
                else
                    downloadQueue.AddRange(this.Where(s => s.isEnabled && s.tip != "RECIPISA" && s.descarcat != 1));

                if (downloadQueue.Count() > 0)
                {
                    r.setBackGround(0);
                    // Queued items at 1 move to 2, the state that the pending checks below count.
                    foreach (DocumentSPV d in downloadQueue.Where(s => s.forDownload == 1))
                        d.forDownload = 2;
                    r.infoString = "  Se descarcă documente din SPV. Rămase: " + downloadQueue.Count() + "  ";
                }

                // These two checks split pending non-robot items into request responses and other
                // messages and flag each kind as running in RunStatus; they are repeated after
                // each item.
                if (this.Where(s => s.forDownload == 2 && s.robot_id == 0 && s.tip.Contains("RASPUNS SOLICITARE")).Count() > 0)
                    r.setSolicitariRunning(1);

                if (this.Where(s => s.forDownload == 2 && s.robot_id == 0 && !s.tip.Contains("RASPUNS SOLICITARE")).Count() > 0)
                    r.setMesajeRunning(1);
               

                // A copy is iterated because items are removed from downloadQueue inside the loop.
                // Progress is the copy's size minus what is left, so 10 queued with 7 left gives
                // 3.
                List<DocumentSPV> fullDownloadQueue = new List<DocumentSPV>(downloadQueue);
                r.progresSpvMaxim = fullDownloadQueue.Count();
                
                // Each robot with queued items gets a detail line with its remaining count and how
                // many of those still lack an ANAF index.
                foreach(DocumentRobot rb in r.listaRobot)
                {
                    int ramase = downloadQueue.Where(x => x.robot_id == rb.id).Count();
                    if (ramase > 0)
                        rb.detalii = "Descărcare documente SPV. Rămase " + ramase.ToString() + "; fără ID ANAF: " + downloadQueue.Where(x => x.robot_id == rb.id && x.spv_id == 0).Count().ToString();
                }


                foreach (DocumentSPV d in fullDownloadQueue)
                {
                    r.infoString = "  Se descarcă documente din SPV. Rămase: " + downloadQueue.Count() + "  ";
                    r.progresSpvCurent = fullDownloadQueue.Count() - downloadQueue.Count();
                    // Stops mid-queue when running is turned off; items not yet reached keep their
                    // state and stay in downloadQueue.
                    if (!r.canSpvRun)
                        break;
                    downloadQueue.Remove(d);
                    // State 3 marks the item as reached in this pass; the no-index branch below
                    // sets it back to 2.
                    d.forDownload = 3;
                    if (d.robot_id > 0)
                    {
                        // An item of a cancelled robot is skipped and left at state 3 for the
                        // robot cleanup below. If the robot is not in the list, First throws, the
                        // exception is swallowed and the item is downloaded as usual.
                        try
                        {
                            if(r.listaRobot.Where(s => s.id == d.robot_id).First().anulare)
                            {
                                d.infoDownload += " Robot anulat";
                                continue;
                            }
                        }
                        catch { }
                    }
                    if (d.spv_id > 0)
                    {
                        r.currentSpvFile = d.client + "-" + d.cui + "-" + d.tip + "-" + d.tip_cerere;
                        d.infoDownload = DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " " + r.currentSpvFile + ": ";

                        // Three targets: the client folder, an optional grouped folder from
                        // lbDirGrupat, and a per-contact-person subfolder of it. spvDirResponsabil
                        // starts as the grouped folder, so when that setting is empty neither copy
                        // is made.
                        string spvDir = "", spvDirGrupat = "", spvDirResponsabil = "";
                        spvDirGrupat = spvDirResponsabil = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "lbDirGrupat", "");
                        try
                        {
                            // The client name loses its SRL suffixes and is cut to 15 characters,
                            // then every name part goes through parteNume so it can be used in a
                            // file name.
                            string cName = Extra.getCuiName(d.cui, "").Replace(" SRL", "").Replace(" S.R.L.", "");
                            if (cName.Length > 15)
                            {
                                cName = cName.Substring(0, 15).Trim();
                            }
                            string numeClient = parteNume(cName), numeCui = parteNume(d.cui), numeTip = parteNume(d.tip), numeTipCerere = parteNume(d.tip_cerere);

                            // Extra.getFinalDirectory returns the client's folder name under
                            // Extra.spvPath for this CUI and name.
                            spvDir = Extra.spvPath + "\\" + Extra.getFinalDirectory(Extra.spvPath, d.cui, cName);
                            // Sync values 100 to 102 are robot jobs and are kept in a Robot
                            // subfolder; printSelected rebuilds the same path and has to stay in
                            // step with this naming.
                            if (d.sync == 100 || d.sync == 101 || d.sync == 102)
                                spvDir += "\\Robot";

                            if (!Directory.Exists(spvDir))
                                Directory.CreateDirectory(spvDir);
                                                       
                            // The file name is client_cui_kind_creation time, with colons turned
                            // to dots as in HH.mm.ss. tip_cerere names the kind when it is longer
                            // than 3 characters, otherwise tip. data_creare must have a value or
                            // .Value throws, which lands in the catch below.
                            if (d.tip_cerere != null && d.tip_cerere != "" && d.tip_cerere.Length > 3)
                                spvDir = spvDir + "\\" + numeClient + "_" + numeCui + "_" + numeTipCerere + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                            else
                                spvDir = spvDir + "\\" + numeClient + "_" + numeCui + "_" + numeTip + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";

                            if (spvDirGrupat != "")
                            {
                                if (d.tip_cerere != null && d.tip_cerere != "" && d.tip_cerere.Length > 3)
                                    spvDirGrupat = spvDirGrupat + "\\" + numeClient + "_" + numeCui + "_" + numeTipCerere + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                                else
                                    spvDirGrupat = spvDirGrupat + "\\" + numeClient + "_" + numeCui + "_" + numeTip + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";

                                // Documents of a CUI with no stored info go to the FARA_INFO_CUI
                                // subfolder.
                                if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui))
                                    spvDirResponsabil += "\\" + parteNume(Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact);
                                else
                                    spvDirResponsabil += "\\FARA_INFO_CUI";

                                // A failure to create this folder is ignored here.
                                try
                                {
                                    Directory.CreateDirectory(spvDirResponsabil);
                                }
                                catch { }

                                if (d.tip_cerere != null && d.tip_cerere != "" && d.tip_cerere.Length > 3)
                                    spvDirResponsabil = spvDirResponsabil + "\\" + numeClient + "_" + numeCui + "_" + numeTipCerere + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                                else
                                    spvDirResponsabil = spvDirResponsabil + "\\" + numeClient + "_" + numeCui + "_" + numeTip + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                            }
                        }
                        catch (Exception exc)
                        {
                            // On any error while building paths, the item is marked failed with
                            // descarcat 2, made selectable again and skipped without downloading.
                            Extra.ev_log("Eroare creare folder pe disc " +exc.ToString(), true);

                            d.infoDownload += "Eroare creare folder pe disc";
                            d.descarcat = 2;
                            d.isEnabled = true;
                            d.chk = d.frs = false;
                            continue;
                        }

                        // The path returned by Extra.GetFileName is the one written, mailed,
                        // printed and copied from here on.
                        spvDir = Extra.GetFileName(spvDir);
                        if (getSpvMessage(d.spv_id, spvDir))
                        {
                            // descarcat 1 marks a finished download; printSelected prints only
                            // items in this state.
                            d.descarcat = 1;
                            if (Extra.sendMailMesaje)
                            {
                                // A list is created on first use for each CUI and each contact
                                // person, so the Add calls below always find their key.
                                if (!mailData.ContainsKey(d.cui))                                    
                                    mailData[d.cui] = new List<string>();
                                if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui) && !responsabilData.ContainsKey(Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact))
                                    responsabilData[Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact] = new List<string>();

                                // This condition holds when sendMailMesaje is on and id_solicitare
                                // is null, zero or positive.
                                if (((d.id_solicitare == null || d.id_solicitare == 0) && Extra.sendMailMesaje) || (d.id_solicitare > 0 && Extra.sendMailMesaje))
                                {
                                    //mail responsabil
                                    mailData[d.cui].Add(spvDir);
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui))
                                        responsabilData[Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact].Add(spvDir);
                                }
                            }

                            // Statements also yield an .xls and an .xml. Both names are made from
                            // the download path by swapping the extension. Each is attached to the
                            // mails only if it exists after extraction.
                            if (d.tip.ToUpper().Contains("EXTRAS"))
                            {
                                string spvExtrasFile = spvDir.Replace(".pdf", ".xls");
                                string spvExtrasXml = spvDir.Replace(".pdf", ".xml");
                                try
                                {
                                    Extra.getXlsFromExtras(spvDir, spvExtrasFile, spvExtrasXml);
                                }
                                catch (Exception exc)
                                {
                                    Extra.ev_log("Err extragere xml din extras " + exc.ToString(), true);
                                }

                                if (Extra.sendMailMesaje && File.Exists(spvExtrasFile))
                                {
                                    //mail responsabil
                                    mailData[d.cui].Add(spvExtrasFile);
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui))
                                        responsabilData[Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact].Add(spvExtrasFile);
                                }

                                if (Extra.sendMailMesaje && File.Exists(spvExtrasXml))
                                {
                                    //mail responsabil
                                    mailData[d.cui].Add(spvExtrasXml);
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.cui))
                                        responsabilData[Extra.cuiNuiInfo.cuiInfo[d.cui].persoanaContact].Add(spvExtrasXml);
                                }

                            }

                            // Robot documents: sync 100 is sent with Extra.sendSpv, while 101 and
                            // 102 are uploaded to the app server; the outcome is appended to
                            // infoDownload for the robot report.
                            if (d.sync == 100 || d.sync == 101 || d.sync == 102)
                            {
                                if(d.sync == 100)
                                    if(!Extra.sendSpv(d.spv_id, spvDir))
                                        d.infoDownload += "Eroare încărcare vector în sistemul 4 secunde.";
                                    else
                                        d.infoDownload += "Vector importat cu succes!";

                                if(d.sync == 101 || d.sync == 102)
                                {
                                    try
                                    {
                                        WebClient wc = new WebClient();
                                        // The response body is decoded but not used; any
                                        // exception, including an HTTP error status, becomes the
                                        // error text.
                                        Encoding.UTF8.GetString(wc.UploadFile(new Uri(Application.Current.FindResource("appUrl") + "/robot/uploadDoc?spv_id=" + d.spv_id + "&t=" + Extra.certUid), spvDir));
                                        if (d.sync == 101)
                                            d.infoDownload += "Fișă rol încărcată în sistemul 4 secunde.";
                                        if (d.sync == 102)
                                            d.infoDownload += "Document 'Date identificare' încărcat în sistemul 4 secunde.";
                                    }
                                    catch
                                    {
                                        d.infoDownload += "Eroare încărcare în sistemul 4 secunde.";
                                    }
                                }
                            }
                            else
                            {
                                // Non-robot documents: sync 3 is sent with Extra.sendSpv, and only
                                // these can be queued for printing.
                                d.infoDownload += "Fără erori.";

                                if (d.sync == 3)
                                    if (!Extra.sendSpv(d.spv_id, spvDir))
                                        d.infoDownload += "Eroare încărcare vector în sistemul 4 secunde.";
                                    else
                                        d.infoDownload += "Vector importat cu succes!";

                                if (d.toPrint)
                                    toPrint.Add(new Tuple<string, string>(spvDir, ""));
                            }

                            // Copies to the grouped and contact-person folders; errors are logged
                            // and do not change the item's downloaded state.
                            try
                            {
                                if (spvDirGrupat != "")
                                    Extra.CopyFile(spvDir, spvDirGrupat);
                                if (spvDirResponsabil != "")
                                    Extra.CopyFile(spvDir, spvDirResponsabil);
                            }
                            catch (Exception exc)
                            {
                                Extra.ev_log("Descarcare grupata:" + exc.ToString(), true);
                            }

                        }
                        else
                        {
                            // A failed native download marks the item with descarcat 2 and leaves
                            // it at state 3.
                            d.infoDownload += " Eroare descărcare ANAF";
                            d.descarcat = 2;
                        }

                        // Whatever the outcome, the item becomes selectable again and loses its
                        // check marks.
                        d.isEnabled = true;
                        d.chk = d.frs = false;
                    }
                    else
                    {
                        // No index yet: tryCount starts at 0 on the first miss and then counts up,
                        // so the text shows 0, 1, 2 over three passes. forDownload goes back to 2
                        // so the item stays pending and a later manual-mode pass queues it again.
                        r.currentSpvFile = d.client + "-" + d.cui + "-" + d.tip + "-" + d.tip_cerere + " - IN PROCESARE ANAF, FARA INDEX DE DESCARCARE";
                        if (d.tryCount == null)
                            d.tryCount = 0;
                        else
                            d.tryCount++;
                        d.infoDownload = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + d.client + ", cui " + d.cui + ", index solicitare " + d.id_solicitare.ToString() + ": Nu s-a primit ID pentru descarcare de la ANAF (Nr. incercari: " + d.tryCount.ToString() + ").";
                        d.forDownload = 2;

                    }

                    if (this.Where(s => s.forDownload == 2 && s.robot_id == 0 && s.tip.Contains("RASPUNS SOLICITARE")).Count() > 0)
                        r.setSolicitariRunning(1);

                    if (this.Where(s => s.forDownload == 2 && s.robot_id == 0 && !s.tip.Contains("RASPUNS SOLICITARE")).Count() > 0)
                        r.setMesajeRunning(1);
                }

                // Robot cleanup for jobs with status at most 1. A robot is skipped only when it is
                // not cancelled, maxRobotRun is set and that time has not been reached. Otherwise
                // all its items at states 1 to 3 are reset to 0 with descarcat 0, disabled and
                // given a cancel note, and their ids are posted to cancelDownloads.
                foreach (DocumentRobot rb in r.listaRobot.Where(r => r.status <= 1 ))
                {
                    if (!rb.anulare && maxRobotRun != null)
                    {
                        if (maxRobotRun >= DateTime.Now)
                            continue;
                    }
                  
                    string q="";
                    foreach (DocumentSPV d in this.Where(s => (s.forDownload == 1 || s.forDownload == 2 || s.forDownload == 3) && s.robot_id == rb.id))
                    {
                        d.forDownload = d.descarcat = 0;
                        d.isEnabled = false;
                        if (maxRobotRun == null || maxRobotRun < DateTime.Now)
                        {
                            d.detalii_descarcare = "Descarcare anulata (depasire timp)";
                        }
                        else
                        {
                            d.detalii_descarcare = "Descarcare anulata";
                        }
                        
                        d.frs = d.chk = false;
                        // Ids are joined with commas and closed with 0, so ids 7 and 9 give
                        // "7,9,0" and a robot with no items sends "0".
                        q += d.id + ",";
                    }
                    q += "0";
                    // The cancel flag is cleared before posting, and a failed post is ignored.
                    rb.anulare = false;
                    WebClient wc = new WebClient();

                    try
                    {
                        System.Collections.Specialized.NameValueCollection scp = new System.Collections.Specialized.NameValueCollection();
                        scp.Add("ids", q);
                        scp.Add("robot_id", rb.id.ToString());
                        if (maxRobotRun == null || maxRobotRun < DateTime.Now)
                        {
                            scp.Add("tip", "Descarcare anulata (depasire timp)");
                        }
                        else
                        {
                            scp.Add("tip", "Descarcare anulata");
                        }

                        wc.UploadValues(new Uri(Application.Current.FindResource("appUrl") + "/robot/cancelDownloads?t=" + Extra.certUid), scp);
                    }
                    catch
                    {

                    }

                    // Wakes the main worker after each robot handled here.
                    r.mreMain.Set();
                }
                // Stays nonzero only when the loop stopped early.
                r.progresSpvCurent = downloadQueue.Count();
                r.currentSpvFile = "Se așteaptă descărcarea. Fișiere fără index ANAF: " + this.Where(s => s.forDownload == 2 && s.spv_id == 0).Count();

                if (this.Where(s => s.forDownload == 1 || s.forDownload == 2).Count() > 0)
                    r.infoString = "Se așteaptă descărcarea din SPV. Rămase: " + this.Where(s => s.forDownload == 1 || s.forDownload == 2).Count() + "  ";
                else
                    r.infoString = "";


                // With nothing pending, the messages flag goes from 1 to 2. The requests flag goes
                // to 2 when some non-robot item is at state 0 or 3 and no robot item is at state
                // 3, and to 0 when a robot item is at state 3.
                if (this.Where(s => s.forDownload == 2 || s.forDownload == 1).Count() == 0)
                {
                    if (r.mesajeStatus == 1)
                        if (this.Where(s => s.forDownload == 2 && s.robot_id == 0 && !s.tip.Contains("RASPUNS SOLICITARE")).Count() == 0)
                            r.setMesajeRunning(2);
                    if (r.solicitariStatus == 1)
                    {
                        if (this.Where(s => (s.forDownload == 0 || s.forDownload == 3) && s.robot_id == 0).Count() > 0)
                            if (this.Where(s => s.forDownload == 3 && s.robot_id > 0).Count() == 0)
                                r.setSolicitariRunning(2, true);
                        if (this.Where(s => s.forDownload == 3 && s.robot_id > 0).Count() > 0)
                            r.setSolicitariRunning(0);
                    }
                }

                // Automatic printing runs once no non-robot item is pending and some were handled.
                // It needs printFile to be non-null, which holds after printSelected or an earlier
                // print here has set it. Extra.printPdf returns the merged file, with an empty
                // string or ERR meaning nothing is printed.
                if (this.Where(s => s.forDownload == 3 && s.robot_id == 0).Count() > 0)
                {
                    if ((this.Where(s => s.forDownload == 2 && s.robot_id == 0).Count() == 0) && printFile != null)
                    {
                        printFile = Extra.printPdf(toPrint, "");
                        if (printFile != "" && printFile != "ERR")
                        {
                            System.Diagnostics.Process p = new System.Diagnostics.Process();
                            System.Diagnostics.ProcessStartInfo i = new System.Diagnostics.ProcessStartInfo();
                            i.FileName = "SumatraPDF.exe";
                            string printer = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "imprimanta", "");
                            printer = (printer ?? "").Replace("\"", "");
                            // Quotes are stripped from the printer name and it is wrapped in
                            // triple quotes, so a printer named Office gives -print-to
                            // """Office""" -silent followed by the quoted file.
                            i.Arguments = "-print-to \"\"\"" + printer + "\"\"\" -silent \"" + printFile + "\"";
                            p.StartInfo = i;
                            p.Start();
                        }

                    }
                }

                // Robot items handled in this pass go back to 0, and their infoDownload line is
                // appended to the robot's report, both as a FlowDocument and as a string with
                // line-break tags. The FlowDocument is created and changed on the UI thread
                // through the dispatcher because it is a WPF element; a robot that cannot be found
                // is skipped.
                IEnumerable<DocumentSPV> solfin = this.Where(s => s.forDownload == 3 && s.robot_id > 0);
                bool refreshDownRobot = false;
                foreach (DocumentSPV d in solfin)
                {
                    d.forDownload = 0;
                    DocumentRobot rdx = null;
                    try
                    {
                        rdx = r.listaRobot.Where(s => s.id == d.robot_id).First();

                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            if (rdx.fd == null)
                            {
                                rdx.fd = new FlowDocument();
                                Paragraph p1 = new Paragraph();
                                p1.Inlines.Add(new Bold(new Run("Raport descărcare - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                                p1.FontSize = 14;
                                p1.Margin = new Thickness(1, 1, 1, 4);
                                rdx.fd.Blocks.Add(p1);
                            }
                            if (rdx.fdString == "")
                                rdx.fdString = "Raport solicitari și descărcări " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "<br>";

                            Paragraph p = new Paragraph();

                            p.Inlines.Add(new Run(d.infoDownload));
                            rdx.fdString += d.infoDownload + "<br>";
                            p.FontSize = 14;
                            p.Margin = new Thickness(1, 1, 1, 4);
                            rdx.fd.Blocks.Add(p);
                        }));
                        refreshDownRobot = true;

                    }
                    catch
                    {

                    }
                }

                //stop robot jobs
                foreach(DocumentRobot rb in this.r.listaRobot.Where(r => r.status == 1))
                {
                    // A running robot (status 1) with nothing left at states 1 or 2 is reported
                    // finished: its report string is posted to changeJobState with state 2. This
                    // post has no catch of its own, so an exception here goes to the outer
                    // handler.
                    if(this.Where(s => (s.forDownload == 1 || s.forDownload == 2)&& s.robot_id == rb.id).Count() == 0)
                    {
                        WebClient wc = new WebClient();
                        wc.Encoding = Encoding.UTF8;
                        System.Collections.Specialized.NameValueCollection scp = new System.Collections.Specialized.NameValueCollection();
                        scp.Add("appLog", rb.fdString);
                        wc.UploadValues(new Uri(Application.Current.FindResource("appUrl") + "/robot/changeJobState/" + rb.id.ToString() + "/2?t=" + Extra.certUid), scp);
                    }
                }


                
                // Mail needs sender, password and server all set. The stored password has a
                // 32-character prefix that is dropped before the rest is Base64-decoded as ASCII.
                string email = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "SpvMailUser", "");
                string userPass = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "SpvMailPass", "");
                if (userPass != "")
                    userPass = Encoding.ASCII.GetString(Convert.FromBase64String(userPass.Substring(32)));
                string server = ((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "SpvMailServer", "")).Trim();

                if (email != "" && userPass != "" && server != "")
                {
                    //mail responsabil
                    foreach (KeyValuePair<string, List<string>> d in responsabilData)
                    {
                        // One message per contact person, sent only when that person's address
                        // list is longer than 2 characters; addresses are separated by semicolons.
                        // Each message opens its own SMTP client, and a failure is logged without
                        // stopping the others.
                        if(Extra.responsabilEmail.ContainsKey(d.Key) && Extra.responsabilEmail[d.Key].Length > 2)
                            try
                            {
                                using (var sc = Extra.getSmtpClient())
                                {
                                    var m = new MimeMessage();
                                    m.Subject = "Documente SPV - responsabil " + d.Key + " (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ")";
                                    m.From.Add(new MailboxAddress("", email.Trim()));
                                    foreach (var emaddress in Extra.responsabilEmail[d.Key].Split(';'))
                                        m.To.Add(new MailboxAddress("", emaddress.Trim()));


                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.TextBody = "Documentele descarcate din SPV sunt atasate.";
                                    foreach (string f in d.Value)
                                        bodyBuilder.Attachments.Add(f);
                                    m.Body = bodyBuilder.ToMessageBody();

                                    sc.Send(m);
                                    sc.Disconnect(true);
                                }
                            }
                            catch (Exception exc)
                            {
                                Extra.ev_log("trimite_mail_spv/1 " + exc.ToString(), true);
                            }
                    }


                    //mail cui
                    foreach (KeyValuePair<string, List<string>> d in mailData)
                    {
                        // One message per CUI with stored info, sent to its semicolon-separated
                        // emailSpv addresses with the company name in the subject.
                        if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.Key))
                            try
                            {
                                using (var sc = Extra.getSmtpClient())
                                {
                                    var m = new MimeMessage();
                                    string eName = "";
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(d.Key))
                                        eName = Extra.cuiNuiInfo.cuiInfo[d.Key].denumire;
                                    m.Subject = "Documente SPV ale " + eName + " (" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + ")";
                                    m.From.Add(new MailboxAddress("", email.Trim()));
                                    foreach (var emaddress in Extra.cuiNuiInfo.cuiInfo[d.Key].emailSpv.Split(';'))
                                        m.To.Add(new MailboxAddress("", emaddress.Trim()));


                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.TextBody = "Documentele descarcate din SPV sunt atasate.";
                                    foreach (string f in d.Value)
                                        bodyBuilder.Attachments.Add(f);
                                    m.Body = bodyBuilder.ToMessageBody();

                                    sc.Send(m);
                                    sc.Disconnect(true);
                                }
                            }
                            catch (Exception exc)
                            {
                                Extra.ev_log("trimite_mail_spv/2 " + exc.ToString(), true);
                            }

                    }
                }

                // Wakes the main worker when a robot report changed.
                if (refreshDownRobot)
                    r.mreMain.Set();
            }
            catch (Exception exc)
            {
                Extra.ev_log("processQ, top :" + exc.ToString(), true);
            }
        }

        /// <summary>
        /// Sends one SPV request per key of listaCereri. While it runs, solicitariRunning keeps the
        /// run loop from refreshing or downloading. Types 100 to 102 are robot jobs whose robot id
        /// is in extra; their progress goes to the robot's detail line and the robot can cancel
        /// between requests. Results per key are collected in info and written afterwards as a list
        /// into the robot report or into r.fd.
        /// </summary>
        public void cerereAnaf(int tip, string an, string luna, string extra, string tip_cerere)
        {
            r.solicitariRunning = true;
            anulare = spvRequests = false;
            // Output buffer of 16384 characters that Extra.doCerere fills with the request index
            // or the error text; its size is passed along.
            StringBuilder b = new StringBuilder(16384);
            Dictionary<string, string> info = new Dictionary<string, string>();
            r.setBackGround(0);
            r.currentSpvFile = r.infoString = "Solicitări prin SPV...";
            r.progresSpvCurent = 0;
            r.progresSpvMaxim = listaCereri.Count();
            r.setSolicitariRunning(1);
            int i = 0, errc = 0;

            DocumentRobot rdx = null;
            // The robot is looked up on the UI thread; if extra is not a number or no robot
            // matches, rdx stays null and the lookup is retried inside the loop.
            if (tip == 100 || tip == 101 || tip == 102)
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    try
                    {
                        rdx = r.listaRobot.Where(s => s.id == Convert.ToInt32(extra)).First();
                        rdx.detalii = r.infoString;
                    }
                    catch { }
                }));
            foreach (KeyValuePair<string, string> k in listaCereri)
            {
                r.infoString = "  Se solicită documente prin SPV. Cereri rămase: " + (listaCereri.Count() - i).ToString() + "  ";

                // Before each request the robot is checked for cancellation, or looked up again
                // while still unknown.
                if (tip == 100 || tip == 101 || tip == 102)
                    if (extra != "")
                    {
                        if(rdx != null)
                        {
                            rdx.detalii = r.infoString;
                            // The robot's cancel flag is cleared as soon as it is seen, so it
                            // takes effect once; the run's own flag keeps it for the report.
                            if (rdx.anulare)
                            {
                                rdx.anulare = false;
                                anulare = true;
                                break;
                            }
                        }
                        else
                        {
                            try
                            {
                                rdx = r.listaRobot.Where(s => s.id == Convert.ToInt32(extra)).First();
                                rdx.detalii = r.infoString;
                            }
                            catch { }
                        }

                    }
                r.progresSpvCurent = i;
                r.currentSpvFile = tip_cerere + " pentru CUI " + k.Key;
                // i counts keys reached, so with 5 keys the remaining count shown goes 5, 4, 3, 2,
                // 1.
                i++;
                if (anulare)
                    break;
                // A key that already has an active item of the same type is not requested again;
                // see hasRequestItem.
                if (hasRequestItem(k.Key, tip))
                    info[k.Key] = " Există deja o cerere de acest tip activă în SPV.";
                else
                {
                    // Keys of 13 or more characters are treated as CNP, for which types 3, 100 and
                    // 101 are not requested; these count neither as success nor as error.
                    if ((tip == 3 || tip == 100) && k.Key.Length >= 13)
                    {
                        info[k.Key] = " Nu se solicită vector pentru CNP!";
                        continue;
                    }

                    if ((tip == 101) && k.Key.Length >= 13)
                    {
                        info[k.Key] = " Nu se solicită fisa rol pentru CNP!";
                        continue;
                    }

                    //solicitare
                    if (Extra.doCerere(tip, k.Key, an, luna, extra, b, 16384))
                    {
                        info[k.Key] = " Index solicitare: " + b.ToString() + ", primit la " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        spvRequests = true;
                    }
                    else
                    {
                        info[k.Key] = " EROARE: " + b.ToString() + ", primita la " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        errc += 1;
                    }
                }
            }
            r.progresSpvCurent = i;

            // The report is written on the UI thread because Paragraph, List and FlowDocument are
            // WPF elements. For a robot, a header is added when its report is first created; each
            // key becomes a list item, and the list goes to the robot report or, for types below
            // 100, to r.fd when it exists.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (extra != "")
                    if (tip == 100 || tip == 101 || tip == 102)
                        try
                        {
                            if(rdx == null)
                                rdx = r.listaRobot.Where(s => s.id == Convert.ToInt32(extra)).First();
                            if (rdx !=null && rdx.fd == null)
                            {
                                rdx.fd = new FlowDocument();
                                Paragraph p1 = new Paragraph();
                                p1.Inlines.Add(new Bold(new Run("Raport '" + tip_cerere + "' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
                                p1.FontSize = 14;
                                p1.Margin = new Thickness(1, 1, 1, 4);
                                rdx.fd.Blocks.Add(p1);
                                rdx.fdString = "Raport cereri '" + tip_cerere + "' - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "<br>";
                            }
                        }
                        catch
                        {

                        }
                Paragraph p; List lb = new List();
                foreach (KeyValuePair<string, string> k in info)
                {
                    p = new Paragraph(new Run(k.Key + ": " + k.Value));
                    p.Margin = new Thickness(0.5);
                    p.FontSize = 14;
                    p.TextAlignment = TextAlignment.Left;
                    lb.ListItems.Add(new ListItem(p));

                    if (extra != "" && tip >= 100)
                        if (rdx != null && rdx.fd != null)
                            rdx.fdString += k.Key + ": " + k.Value + "<br>";

                }
                if (extra != "" && tip >= 100)
                    if (rdx != null && rdx.fd != null)
                    {
                        rdx.fd.Blocks.Add(lb);
                        rdx.fdString += "<br><br>";
                    }
                if (tip < 100)
                    if (r.fd != null)
                        r.fd.Blocks.Add(lb);
                // The cancel note goes to the robot report when there is one, otherwise to r.fd.
                if (anulare || (rdx != null && rdx.anulare))
                {
                    p = new Paragraph(new Run("Solicitările rămase au fost anulate de către utilizator."));
                    p.FontSize = 14;
                    if (rdx != null && rdx.fd != null)
                        rdx.fd.Blocks.Add(p);
                    else if (r.fd != null)
                        r.fd.Blocks.Add(p);
                }
            }));
            
            r.progresSpvCurent = 0;
            r.currentSpvFile = r.infoString = "Solicitări complete. Așteptare indecși SPV...";
            // Makes refreshSPVList due about a minute later so the indexes for the new requests
            // are fetched soon.
            nextSpvRun = DateTime.Now.AddSeconds(60);

            r.solicitariRunning = false;
            // Robot runs reset the requests flag to 0; other runs in which no request was accepted
            // set it to 2.
            if (tip == 100 || tip == 101 || tip == 102)
                if(extra != "")
                    r.setSolicitariRunning(0);

            if (!spvRequests && tip < 100)
                r.setSolicitariRunning(2, true);
        }

        /// <summary>
        /// True when an item for this CUI, with sync equal to the request type, has both descarcat
        /// and anulat at 0.
        /// </summary>
        public bool hasRequestItem(string cui, int t)
        {

            if (this.Where(s => s.descarcat == 0).Where(s => s.anulat == 0).Where(s => s.sync == t).Where(s => s.cui == cui).Count() > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns 0 for an empty list, so update treats every incoming id above 0 as new.
        /// </summary>
        public int getMaxId()
        {
            if (this.Count == 0)
                return 0;
            return this.Max(r => r.id);
        }

        /// <summary>
        /// Merges server rows into the list. Ids above the current maximum are added as new; all
        /// others must already be in the list, since First throws when none matches, and have their
        /// fields copied over. A row with descarcat 10 is queued for download instead of taking
        /// that value: forDownload 1, disabled, descarcat 5, and toPrint from the auto-print
        /// setting of its kind. When anything was queued, the tray state is refreshed.
        /// </summary>
        public void update(ObservableCollection<DocumentSPV> updateList)
        {
            bool printSL = false, printMS = false;
            if (((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbImprimaAutomatMesajeSL", "")) == "1")
            {
                printSL = true;
            }
            if (((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", "cbImprimaAutomatMesajeMS", "")) == "1")
            {
                printMS = true;
            }
            // Read once before the loop, so every comparison below uses the maximum as it was
            // before this merge.
            int maxID = getMaxId();
            bool refreshTrayData = false;
            string clientName = "";
            foreach (DocumentSPV f in updateList)
            {
                //caut client
                clientName = "";
                if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(f.cui))
                    clientName = Extra.cuiNuiInfo.cuiInfo[f.cui].denumire;

                if (f.id > maxID)
                {
                    DocumentSPV x = f;
                    x.client = clientName;
                    if (f.descarcat == 10)
                    {
                        refreshTrayData = true;

                        x.forDownload = 1;
                        x.isEnabled = false;
                        x.descarcat = 5;
                        if (x.tip.Contains("RASPUNS SOLICITARE"))
                            x.toPrint = printSL;
                        else
                            x.toPrint = printMS;
                    }
                    // Robot items marked cancelled are kept disabled.
                    if (x.robot_id > 0)
                        if(x.anulat == 1)
                            x.isEnabled = false;
                    this.Add(x);
                }
                else
                {
                    DocumentSPV x = this.Where(s => s.id == f.id).First();
                    x.client = clientName;
                    x.detalii = f.detalii;
                    //daca  se descarca mai tarziu, sa ramana ID
                    x.spv_id = f.spv_id;
                    x.cui = f.cui;
                    x.data_creare = f.data_creare;
                    x.id_solicitare = f.id_solicitare;
                    x.tip = f.tip;
                    x.data_descarcare = f.data_descarcare;
                    // descarcat 10 queues an existing item the same way as a new one; any other
                    // value is copied as is.
                    if (f.descarcat == 10)
                    {
                        refreshTrayData = true;

                        x.forDownload = 1;
                        x.isEnabled = false;
                        x.descarcat = 5;
                        if (x.tip.Contains("RASPUNS SOLICITARE"))
                            x.toPrint = printSL;
                        else
                            x.toPrint = printMS;
                    }
                    else
                        x.descarcat = f.descarcat;
                    if (x.robot_id > 0)
                        if (x.anulat == 1)
                            x.isEnabled = false;
                    x.detalii_descarcare = f.detalii_descarcare;
                    x.sync = f.sync;
                    x.tip_cerere = f.tip_cerere;
                    x.data_solicitare = f.data_solicitare;
                }
            }
            if (refreshTrayData)
                r.changeSpvRunState(true);
        }

        /// <summary>
        /// Select runs its side effect only when enumerated, so ToList forces the reset of every
        /// check mark.
        /// </summary>
        public void clearAll()
        {
            this.Select(c => { c.chk = false; return c; }).ToList();
        }

        /// <summary>
        /// Clears all marks, then sets chk to t on visible, enabled items of one kind: request
        /// responses when solicitari is true, other messages otherwise. Returns the items it set.
        /// </summary>
        public List<DocumentSPV> checkAll(bool t, bool solicitari)
        {
            this.Select(c => { c.chk = false; return c; }).ToList();
            if (!solicitari)
                return this.Where(s => s.isVisible && !s.tip.Contains("RASPUNS SOLICITARE") && s.isEnabled).Select(c =>
                {
                    c.chk = t;
                    return c;
                }).ToList();
            else
                return this.Where(s => s.isVisible && s.tip.Contains("RASPUNS SOLICITARE") && s.isEnabled).Select(c =>
                {
                    c.chk = t;
                    return c;
                }).ToList();
        }

        /// <summary>
        /// Counts checked items of one kind, split the same way as checkAll.
        /// </summary>
        public int getChecked(bool sol)
        {
            if (!sol)
                return this.Where(s => s.chk && !s.tip.Contains("RASPUNS SOLICITARE")).Count();
            else
                return this.Where(s => s.chk && s.tip.Contains("RASPUNS SOLICITARE")).Count();
        }

        /// <summary>
        /// Queues the checked items of one kind as update does for descarcat 10: those not yet
        /// downloaded, or every checked one with redescarcare. Returns how many were queued.
        /// </summary>
        public int descarcaSelected(bool solicitari, bool redescarcare)
        {
            // The print flag comes from the setting for the chosen kind, and the filter keeps only
            // checked items whose kind matches solicitari.
            bool print = ((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\obdelix", solicitari ? "cbImprimaAutomatMesajeSL" : "cbImprimaAutomatMesajeMS", "")) == "1";
            List<DocumentSPV> lista = this.Where(s => s.chk && s.tip.Contains("RASPUNS SOLICITARE") == solicitari && (redescarcare || s.descarcat != 1)).ToList();
            foreach (DocumentSPV x in lista)
            {
                x.forDownload = 1;
                x.isEnabled = false;
                x.descarcat = 5;
                x.toPrint = print;
            }
            return lista.Count;
        }

        /// <summary>
        /// Collects the checked, downloaded items of one kind and merges them with Extra.printPdf;
        /// the result stored in printFile also enables automatic printing in processQ.
        /// </summary>
        public void printSelected(bool solicitari)
        {
            IEnumerable<DocumentSPV> toPrint = null;
            if (solicitari)
                toPrint = this.Where(s => s.chk && s.tip.Contains("RASPUNS SOLICITARE"));
            else
                toPrint = this.Where(s => s.chk && !s.tip.Contains("RASPUNS SOLICITARE"));
            List<Tuple<string, string>> printFiles = new List<Tuple<string, string>>();
            foreach (DocumentSPV d in toPrint)
            {
                if (d.descarcat == 1)
                {
                    string file = "";
                    try
                    {
                        string cName = Extra.getCuiName(d.cui, "").Replace(" SRL", "").Replace(" S.R.L.", "");
                        if (cName.Length > 15)
                        {
                            cName = cName.Substring(0, 15).Trim();
                        }
                        // The path is rebuilt as processQ saved it. Only items marked as
                        // downloaded are printed, and errors in building a path are skipped.
                        file = Extra.spvPath + "\\" + Extra.getFinalDirectory(Extra.spvPath, d.cui, cName);
                        if (d.sync == 100 || d.sync == 101 || d.sync == 102)
                            file += "\\Robot";
                        file = file + "\\" + parteNume(cName) + "_" + parteNume(d.cui) + "_" + parteNume(d.tip_cerere != null && d.tip_cerere != "" && d.tip_cerere.Length > 3 ? d.tip_cerere : d.tip) + "_" + d.data_creare.Value.ToString("dd.MM.yyyy HH:mm:ss").Replace(':', '.') + ".pdf";
                        printFiles.Add(new Tuple<string, string>(file, ""));
                    }
                    catch { }

                }
            }
            printFile = Extra.printPdf(printFiles, "");
        }

        /// <summary>
        /// Makes text usable as part of a file name: null gives an empty string, each invalid file
        /// name character becomes an underscore, and a value made only of dots and spaces has its
        /// dots replaced, so ".." gives "__" and " . " gives " _ ".
        /// </summary>
        private static string parteNume(string s)
        {
            if (s == null)
                return "";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            if (s.Length > 0 && s.Trim().Trim('.') == "")
                s = s.Replace('.', '_');
            return s;
        }

        /// <summary>
        /// Counts documents neither downloaded nor cancelled that have a background color above 0.
        /// </summary>
        public int hasImportantUnread()
        {
            return this.Where(i => i.anulat == 0).Where(i => i.descarcat == 0).Where(i => i.bkgColor > 0).Count();
        }

        /// <summary>
        /// Builds the notice text for pending items: c1 counts unread messages that are not request
        /// responses, c2 those of them of type RECIPISA, and c3 unread request responses. It
        /// returns an empty string when c1 and c3 are both 0. For example c1 = 3, c2 = 1 and c3 = 0
        /// gives the plural message line, the note that one is a receipt, the last check time if
        /// known, and the tab hint.
        /// </summary>
        public string getUnread()
        {
            string notif = "";
            int c1 = this.Where(i => i.anulat == 0).Where(i => i.descarcat == 0).Where(i => !i.tip.Contains("RASPUNS SOLICITARE")).Count();
            int c2 = this.Where(i => i.anulat == 0).Where(i => i.descarcat == 0).Where(i => !i.tip.Contains("RASPUNS SOLICITARE")).Where(i => i.tip == "RECIPISA").Count();

            int c3 = this.Where(i => i.anulat == 0).Where(i => i.descarcat == 0).Where(i => i.tip.Contains("RASPUNS SOLICITARE")).Where(i => i.tip != "RECIPISA").Count();
            if (c1 > 0 || c3 > 0)
            {
                if (c1 == 1)
                    notif = "De la ultima verificare SPV reușită  a rămas un mesaj nedescărcat.";
                if (c1 > 1)
                {
                    notif = "De la ultima verificare SPV reușită au rămas " + c1.ToString() + " mesaje nedescărcate.";

                    if (c2 > 1)
                        notif += " Dintre mesajele nedescărcate " + c2.ToString() + " sunt recipise.";
                    if (c2 == 1)
                        notif += " Dintre mesajele nedescărcate, unul este recipisă.";
                }
                if (Extra.lastSpvGetList != "")
                    notif += " Ultima verificare SPV reușită a avut loc la " + Extra.lastSpvGetList + ".";
                // Added whenever c1 or c3 is positive, including when only requests are pending.
                notif += "Accesați tab-ul MESAJE SPV pentru descărcare.\r\n\r\n";
                if (c3 == 1)
                    notif += "Aveți o cerere în așteptare în SPV. Accesași tab-ul SOLICITĂRI SPV pentru descărcare.\r\n\r\n";
                if (c3 > 1)
                    notif += "Aveți " + c3.ToString() + " cereri în așteptare în SPV. Accesași tab-ul SOLICITĂRI SPV pentru descărcare.\r\n\r\n";
            }
            return notif;
        }
    }
}
