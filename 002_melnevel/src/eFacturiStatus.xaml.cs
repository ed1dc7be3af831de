/*
 * Runs one e-Factura batch in a WPF progress window. It either downloads a given list of documents
 * from the ANAF API or uploads every file in the upload folder, then writes a PDF report of the
 * outcome. The constructor reads two registry flags and starts a background task that calls
 * download or upload; a continuation then builds the report on the UI thread from the shared list
 * l and the counters. Both workers update the window through the dispatcher, post each document's
 * status to the app server's setStatus endpoint, and finally clear rs.efacturaSimpleRefresh and
 * set rs.mreEfactura. The cancel flag, set by the Cancel button or by closing the window before
 * isDone, is checked once per document.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using MailKit.Net.Smtp;
using Microsoft.Win32;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace melnevel
{
    /// <summary>
    /// Interaction logic for eFacturiStatus.xaml
    /// </summary>
    public partial class EFacturiStatus : Window
    {
        /// <summary>
        /// Registry key holding the option flags cbPDFAnaf and cbMaileFacturi, plus the SpvMailUser
        /// sender address used in the mail phase of download.
        /// </summary>
        const string regPath = @"HKEY_CURRENT_USER\Software\obdelix";
        /// <summary>
        /// Run state shared with the caller: upload fills its eFacturaRefreshList, and both workers
        /// finish by clearing efacturaSimpleRefresh and setting mreEfactura.
        /// </summary>
        RunStatus rs;
        /// <summary>
        /// Written on the UI thread by btnCancel and read by the worker loops before each document;
        /// it stops the loop, but the report, and in download mode the mail phase, still run
        /// afterwards.
        /// </summary>
        bool cancel;
        /// <summary>
        /// Documents the report lists, in order. In download mode this is the caller's list, whose
        /// items are changed in place (detalii_descarcare, descarcat). In upload mode it starts
        /// empty and gets one new DocumentEFactura per file found.
        /// </summary>
        List<DocumentEFactura> l;
        bool pdfAnaf;
        /// <summary>
        /// Mode word, an underscore, then the start time as dd.MM.yyyy HH.mm.ss; the time uses dots
        /// rather than colons, which keeps it usable inside the report file name as well as in the
        /// report title.
        /// </summary>
        string startAt;

        /// <summary>
        /// Counts every document or file the loop reaches, including ones skipped for a missing
        /// index or ending in error.
        /// </summary>
        int totalProcesate;
        /// <summary>
        /// Download-only count of documents whose anaf_id is 0; these are skipped without any
        /// request or status post.
        /// </summary>
        int totalFaraId;
        int totalErori;
        /// <summary>
        /// Incremented as soon as ANAF returns a non-empty body, so a document whose extraction,
        /// conversion or save fails later is still counted here.
        /// </summary>
        int totalDescarcate;
        /// <summary>
        /// Upload count of files whose status response matched "stare=\"ok\"" or contained
        /// "prelucrare".
        /// </summary>
        int totalIncarcate;
        /// <summary>
        /// Upload count of status responses that matched none of the ok, nok or "prelucrare"
        /// checks.
        /// </summary>
        int stareNecunoscuta;
        /// <summary>
        /// Full path of the PDF report. It is set only when the continuation writes the report, and
        /// btnRaport opens it.
        /// </summary>
        string raport;
        /// <summary>
        /// Set by the continuation once the report is written, or by btnClose; until then
        /// Window_Closing refuses to close the window.
        /// </summary>
        bool isDone;
        /// <summary>
        /// True only when the registry value cbMaileFacturi is "1"; together with a non-empty
        /// SpvMailUser it enables the grouped mail phase at the end of download.
        /// </summary>
        bool trimiteFacturi;
        /// <summary>
        /// Pause in milliseconds after each processed document; it stays 0 unless setThrottle
        /// raises it.
        /// </summary>
        int throttle;

        /// <summary>
        /// Batches of 80 or more items get a 1000 ms sleep after each item, so an 80-document run
        /// spends at least 80 seconds sleeping. Smaller batches keep the default 0, and the loops
        /// skip the sleep.
        /// </summary>
        void setThrottle(int totalDocs)
        {
            if (totalDocs >= 80)
                throttle = 1000;
        }

        /// <summary>
        /// _download selects the mode; _l is used only in download mode, while upload builds its
        /// own list from the files it finds.
        /// </summary>
        public EFacturiStatus(RunStatus _rs, bool _download, List<DocumentEFactura> _l)
        {
            InitializeComponent();
            rs = _rs;
            // Only the exact string "1" turns the option on; a missing value returns the default
            // "" and a missing key returns null, and both leave the flag false.
            if ((string)Registry.GetValue(regPath, "cbPDFAnaf", "") == "1")
                pdfAnaf = true;
            if ((string)Registry.GetValue(regPath, "cbMaileFacturi", "") == "1")
                trimiteFacturi = true;
            if (_download)
            {
                l = _l;
                Extra.efacturaLocalLog("Pornire descarcare " + l.Count().ToString() + " documente");
            }
            else
            {
                // Upload starts with an empty list that upload() fills, so the report covers
                // exactly the files found in the folder.
                l = new List<DocumentEFactura>();
                Extra.efacturaLocalLog("Pornire incarcare");
            }

            startAt = (_download ? "Descarcare" : "Incarcare") + "_" + DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss");

            // The task is created but not started, so the continuation below is attached before
            // Start runs at the end of the constructor.
            Task task = new Task(() =>
            {
                try
                {
                    if (_download)
                        download();
                    else
                        upload();
                }
                catch (Exception Ex)
                {
                    // Exceptions from the worker, such as the folder-access exceptions thrown by
                    // download or upload, end here; the continuation still runs and reports
                    // whatever l and the counters hold at that point.
                    Extra.ev_log("EFacturiStatus/1 " + Ex.StackTrace + "\n" + Ex.ToString(), true);
                    Extra.efacturaLocalLog("EFacturiStatus/1 " + Ex.StackTrace + "\n" + Ex.ToString() + "\n" + Ex.StackTrace);
                }
            });
            // The continuation runs after the task however it ended. Dispatcher.Invoke builds the
            // report on the UI thread and blocks until it is done, so isDone is set only after the
            // PDF has been written and closed.
            task.ContinueWith((_task) =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {

                //create PDF
                raport = Extra.rapoartePath + "\\e-Factura\\Raport_" + startAt + ".pdf";
                    // The report goes to Raport_<startAt>.pdf under the e-Factura folder of
                    // rapoartePath; FileMode.Create replaces a file of the same name. The folder
                    // itself is not created here.
                    using (FileStream fs = new FileStream(raport, FileMode.Create))
                {

                    // Relative widths for the five columns Nr., Emitent, Beneficiar, Nr. Factura
                    // and Observatii; iText treats them as proportions of the table width.
                    float[] colWidth = new float[5];
                    colWidth[0] = 9.0F;
                    colWidth[1] = 23.0F;
                    colWidth[2] = 23.0F;
                    colWidth[3] = 14.0F;
                    colWidth[4] = 30.0F;
                    // A4 turned to landscape, with 10-point margins on every side.
                    iTextSharp.text.Rectangle pgSize = PageSize.GetRectangle("A4");
                    pgSize = pgSize.Rotate();
                    using (iTextSharp.text.Document doc = new iTextSharp.text.Document(pgSize, 10, 10, 10, 10))
                    {
                        // The writer is bound to the stream before the document is opened, so all
                        // content added later reaches fs.
                        PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                        // A freshly built document is not yet open, so this branch opens it once
                        // the writer is attached.
                        if (!doc.IsOpen())
                        {
                            doc.NewPage();
                            doc.Open();
                        }


                        // All content goes into one div with KeepTogether set, added to the
                        // document in a single call at the end.
                        PdfDiv div = new PdfDiv();

                        // A one-column outer table with a boxed default cell; it wraps the detail
                        // table and stretches it to the full page width.
                        PdfPTable mainTable = new PdfPTable(1);
                        mainTable.DefaultCell.Border = PdfPCell.BOX;
                        mainTable.WidthPercentage = 100;

                        PdfPTable sctInvoice = new PdfPTable(colWidth);
                        PdfPCell tmpCell = new PdfPCell();

                        // Header row of the detail table, one cell per column width.
                        tmpCell = new PdfPCell(new Phrase(0, "Nr."));
                        sctInvoice.AddCell(tmpCell);
                        tmpCell = new PdfPCell(new Phrase(0, "Emitent"));
                        sctInvoice.AddCell(tmpCell);
                        tmpCell = new PdfPCell(new Phrase(0, "Beneficiar"));
                        sctInvoice.AddCell(tmpCell);
                        tmpCell = new PdfPCell(new Phrase(0, "Nr. Factura"));
                        sctInvoice.AddCell(tmpCell);
                        tmpCell = new PdfPCell(new Phrase(0, "Observatii"));
                        sctInvoice.AddCell(tmpCell);

                        int nrcrt = 1;
                        // One row per document, in list order, numbered from 1 in the Nr. column.
                        foreach (var item in l)
                        {
                            tmpCell = new PdfPCell(new Phrase(0, nrcrt.ToString()));
                            sctInvoice.AddCell(tmpCell);
                            nrcrt++;


                            tmpCell = new PdfPCell(new Phrase(0, item.cifEmitent + " " + item.numeEmitent));
                            sctInvoice.AddCell(tmpCell);
                            tmpCell = new PdfPCell(new Phrase(0, item.cifBeneficiar + " " + item.numeBeneficiar));
                            sctInvoice.AddCell(tmpCell);
                            tmpCell = new PdfPCell(new Phrase(0, item.nrFact));
                            sctInvoice.AddCell(tmpCell);
                            // descarcat 10 is the error code both workers set. A document without
                            // an error and without unknown state shows its details in Observatii.
                            // StareNecunoscuta shows that label, then the raw status response in a
                            // cell spanning all five columns. An error shows "Eroare", then the
                            // details across the full row; for example descarcat 10 with "Raspuns
                            // ANAF gol" gives the row n, issuer, beneficiary, number, Eroare,
                            // followed by a full-width row holding that text.
                            if (item.descarcat != 10)
                            {
                                if (item.tip == "StareNecunoscuta")
                                {
                                    tmpCell = new PdfPCell(new Phrase(0, "StareNecunoscuta"));
                                    sctInvoice.AddCell(tmpCell);
                                    tmpCell = new PdfPCell(new Phrase(0, item.detalii_descarcare));
                                    tmpCell.Colspan = 5;
                                    sctInvoice.AddCell(tmpCell);
                                }
                                else
                                {
                                    tmpCell = new PdfPCell(new Phrase(0, item.detalii_descarcare));
                                    sctInvoice.AddCell(tmpCell);
                                }
                            }
                            else
                            {
                                tmpCell = new PdfPCell(new Phrase(0, "Eroare"));
                                sctInvoice.AddCell(tmpCell);
                                tmpCell = new PdfPCell(new Phrase(0, item.detalii_descarcare));
                                tmpCell.Colspan = 5;
                                sctInvoice.AddCell(tmpCell);
                            }
                        }
                        
                        // The whole detail table goes in as the single cell of the outer table.
                        mainTable.AddCell(sctInvoice);

                        div.KeepTogether = true;
                        div.AddElement(new Paragraph("Raport eFactura " + startAt, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        div.AddElement(new Paragraph("   "));
                        div.AddElement(mainTable);
                        // The cancellation line appears only if the flag is set when the report is
                        // built.
                        if (cancel)
                        {
                            div.AddElement(new Paragraph("Procesul a fost anulat de utilizator", new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                            div.AddElement(new Paragraph("   "));
                        }
                        // Totals block. Download reports totalDescarcate and upload reports
                        // totalIncarcate; totalFaraId is only ever incremented in download mode.
                        div.AddElement(new Paragraph("Total documente procesate: " + totalProcesate, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        div.AddElement(new Paragraph("   "));
                        if (_download)
                            div.AddElement(new Paragraph("Total descarcate: " + totalDescarcate, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        else
                            div.AddElement(new Paragraph("Total incarcate: " + totalIncarcate, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        div.AddElement(new Paragraph("   "));
                        div.AddElement(new Paragraph("Lipsa index ANAF: " + totalFaraId, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        div.AddElement(new Paragraph("   "));
                        div.AddElement(new Paragraph("Total erori: " + totalErori, new Font(Font.TIMES_ROMAN, 14, Font.NORMAL)));
                        div.AddElement(new Paragraph("   "));

                        doc.Add(div);

                        // Closing the document flushes the PDF into fs before the using blocks
                        // dispose the document and the stream.
                        doc.Close();
                    }
            }
            }));
                // From this point Window_Closing lets the window close instead of asking to
                // cancel.
                isDone = true;
            });
            task.Start();
        }


        /// <summary>
        /// Splits the text on every character the platform forbids in file names, drops the empty
        /// pieces and joins the rest with single spaces. "A/B:C" becomes "A B C", "A//B" becomes "A
        /// B", and a string made only of forbidden characters becomes "".
        /// </summary>
        string cleanPath(string s)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            return String.Join(" ", s.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
        }





        /// <summary>
        /// Fetches each document in l from ANAF and saves it under the download folder, with
        /// optional copies into a grouped folder tree. Sent and received invoices are also unpacked
        /// and converted to PDF. Each document's outcome is posted to the app server, and after the
        /// loop the collected PDFs can be mailed in zip archives per contact.
        /// </summary>
        void download()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Progress runs from 0 to the number of documents in l.
                pb1.Maximum = l.Count();
            }));
            int cnt = 0;
            int cod_descarcare;
            string downDir, dirTmp, emailTmp;
            try
            {
                downDir = Extra.efacturaDownloadPath + "\\Erori";
                dirTmp = Extra.efacturaDownloadPath + "\\Tmp";
                emailTmp = Extra.efacturaDownloadPath + "\\TmpEmail";
                // Tmp and TmpEmail are wiped and recreated on every run so that no files are left
                // from an earlier run; the empty catches cover folders that do not exist yet.
                try { Directory.Delete(dirTmp, true); } catch { }
                try { Directory.Delete(emailTmp, true); } catch { }
                Directory.CreateDirectory(dirTmp);
                Directory.CreateDirectory(emailTmp);
                Directory.CreateDirectory(downDir);
                // Creating and then removing a sibling folder checks that the download path is
                // writable before any document is fetched.
                Directory.CreateDirectory(downDir + "123");
                Directory.Delete(downDir + "123");
            }
            catch (Exception)
            {
                // Any failure in this setup is replaced by a single message; the constructor's
                // task handler logs it, and the report then lists l with no document processed.
                throw (new Exception("Problema la accesarea folderului de download. Verifica permisiuni pe disc!"));
            }

            setThrottle(l.Count());

            // Four groupings of saved PDF paths, each keyed "first#second". The resp dictionaries
            // use the contact person's email and then the contact name; the client dictionaries
            // use the eFactura email and then the contact email, which later becomes the Cc.
            // Trimise groups by issuer CIF and Primite by beneficiary CIF.
            Dictionary<string, List<string>> respTrimise = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> respPrimite = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> clientTrimise = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> clientPrimite = new Dictionary<string, List<string>>();
            foreach (DocumentEFactura doc in l)
            {
                // Cancel is checked before each document. The loop ends here, but the mail phase
                // and the final signal to rs still run.
                if (cancel)
                {
                    MessageBox.Show("Descarcare anulata!");
                    break;
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // ++cnt runs inside the synchronous Invoke, so the counter advances before the
                    // worker moves on; progress is shown before the document is processed.
                    tbProgres.Text = "Progres (" + ++cnt + " / " + l.Count().ToString() + "):";
                    pb1.Value = cnt;
                }));
                totalProcesate++;
                // The status fields are reset so that values from an earlier run never reach the
                // report.
                doc.detalii_descarcare = "";
                doc.descarcat = 0;
                // A document without an ANAF index is skipped entirely: no request, no setStatus
                // post and no throttle sleep.
                if (doc.anaf_id == 0)
                {
                    totalFaraId++;
                    doc.detalii_descarcare = "FARA INDEX ANAF";
                    continue;
                }
                NameValueCollection postData = new NameValueCollection();
                var url = "https://api.anaf.ro/prod/FCTEL/rest/descarcare?id=" + doc.anaf_id.ToString();
                // The zip is named after anaf_id, while the extracted XML is looked for under the
                // id_solicitare name; if the archive holds no XML by that name, the check further
                // down appends LIPSA_XML.
                var fileNameOri = dirTmp + "\\" + doc.anaf_id.ToString() + ".zip";
                var fileNameNew = dirTmp + "\\" + doc.id_solicitare.ToString() + ".xml";
                var filenamePdf = dirTmp + "\\" + doc.id_solicitare.ToString() + ".pdf";

                WebClient webClient = new WebClient();
                webClient.Headers["Authorization"] = "Bearer " + Extra.token;
                try
                {
                    // DownloadData throws on a failed HTTP call; the outer catch then records
                    // error code 10 for the document.
                    var respBytes = webClient.DownloadData(url);
                    if (respBytes.Length > 0)
                    {
                        totalDescarcate++;
                        File.WriteAllBytes(fileNameOri, respBytes);
                        cod_descarcare = 1;
                        doc.detalii_descarcare = "INDEX " + doc.anaf_id.ToString();

                        // A fresh collection carries the download time; every later field for this
                        // document, including the final status fields, is added to it.
                        postData = new NameValueCollection();
                        postData.Add("data_descarcare", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        // Only documents whose type contains TRIMISA or PRIMITA are unpacked and
                        // converted; messages and error documents are saved as the downloaded zip
                        // only.
                        if (doc.tip.ToUpper().Contains("TRIMISA") || doc.tip.ToUpper().Contains("PRIMITA"))
                        {
                            try //dezarhivare zip
                            {

                                // The root ends with a separator, so a sibling folder whose name
                                // merely starts with "Tmp" does not pass the prefix check below.
                                string dirTmpRoot = Path.GetFullPath(dirTmp + Path.DirectorySeparatorChar);
                                using (IArchive archive = ArchiveFactory.Open(fileNameOri))
                                {
                                    foreach (IArchiveEntry entry in archive.Entries)
                                    {
                                        if (!entry.IsDirectory)
                                        {
                                            // Each entry key is resolved against dirTmp, with a
                                            // null key treated as empty. An entry whose full path
                                            // falls outside dirTmp, such as one starting with
                                            // "..\", is logged and skipped instead of extracted.
                                            string entryPath = Path.GetFullPath(Path.Combine(dirTmp, entry.Key ?? ""));
                                            if (!entryPath.StartsWith(dirTmpRoot, StringComparison.OrdinalIgnoreCase))
                                            {
                                                Extra.efacturaLocalLog("Intrare zip ignorata Index  " + doc.anaf_id.ToString() + ": " + entry.Key);
                                                continue;
                                            }
                                            // ExtractFullPath keeps the entry's subfolders, and
                                            // Overwrite replaces files of the same name.
                                            entry.WriteToDirectory(dirTmp, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                                        }
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                // An extraction failure is only logged; processing continues, and
                                // the missing XML then yields LIPSA_XML in the details.
                                Extra.ev_log("Eroare dezarhivare zip Index  " + doc.anaf_id.ToString() + "\n" + Ex.ToString(), true);
                                Extra.efacturaLocalLog("Eroare dezarhivare zip Index  " + doc.anaf_id.ToString() + "\n" + Ex.ToString());
                            }



                            if (File.Exists(fileNameNew))
                            {
                                // convert to pdf

                                string xml = File.ReadAllText(fileNameNew);
                                // The XML is parsed into doc before the naming step below, which
                                // builds folder and file names from doc's names, CIFs and invoice
                                // fields.
                                doc.loadDataFromXml(xml, false);

                                webClient = new WebClient();
                                postData.Add("xml", xml);
                                // The XML, together with the download time already in postData, is
                                // posted to the app server's PDF endpoint, and the returned bytes
                                // become the PDF. The same postData, xml field included, is later
                                // sent to setStatus.
                                var respFile = webClient.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/efactura/factura/" + doc.anaf_id.ToString() + ".pdf"), "POST", postData);
                                if (respFile.Length != 0)
                                {
                                    File.WriteAllBytes(filenamePdf, respFile);
                                }
                                else
                                {
                                    // An empty conversion reply replaces the "INDEX n" text, so
                                    // the report shows the conversion problem.
                                    doc.detalii_descarcare = "Problema conversie PDF";
                                }
                            }
                            else
                            {
                                // The text is appended without a separator, so index 123 gives
                                // "INDEX 123LIPSA_XML".
                                doc.detalii_descarcare += "LIPSA_XML";
                            }

                            // Only sent and received invoices add detalii_descarcare to the status
                            // post; messages and error documents are reported without it.
                            postData.Add("detalii_descarcare", doc.detalii_descarcare);
                        }

                        try
                        {
                            string downloadPath = Extra.efacturaDownloadPath + "\\";
                            string denumireFisier = "";
                            string finalDirectory = "";
                            string finalDirectoryTrimisePrimite = "";

                            // Buyer messages and error documents go straight into their own
                            // subfolder, named after anaf_id. finalDirectory stays empty for them,
                            // so no Trimise or Primite level and no grouped PDF copy is made.
                            if (doc.tip.ToUpper().Contains("MESAJ"))
                            {
                                downloadPath += "Mesaje cumparatori";
                                denumireFisier = doc.anaf_id.ToString();
                            }
                            if (doc.tip.ToUpper().Contains("ERORI"))
                            {
                                downloadPath += "Erori";
                                denumireFisier = doc.anaf_id.ToString();
                            }

                            if (doc.tip.ToUpper().Contains("TRIMISA"))
                            {
                                // Sent invoices are filed by issuer CIF and the first 15
                                // characters of the issuer name, cleaned; "Alpha Trading Company
                                // SRL" gives "Alpha Trading C". The month folder is
                                // "<lunaFact>.<anFact>" under Trimise.
                                string foldDen = cleanPath(doc.numeEmitent.Substring(0, doc.numeEmitent.Length >= 15 ? 15 : doc.numeEmitent.Length).Trim());
                                finalDirectory = Extra.getFinalDirectory(downloadPath, doc.cifEmitent, foldDen);
                                finalDirectoryTrimisePrimite = finalDirectory + "\\Trimise";
                                finalDirectory = finalDirectory + "\\Trimise\\" + doc.lunaFact + "." + doc.anFact;


                                // The file name is
                                // issuer15_CIF_F-<nrFact>_<lunaFact><anFact>_beneficiary15_CIF;
                                // cleanPath leaves the underscores in place.
                                denumireFisier = cleanPath(doc.numeEmitent.Substring(0, doc.numeEmitent.Length >= 15 ? 15 : doc.numeEmitent.Length).Trim() + "_" + doc.cifEmitent);
                                denumireFisier += "_F-" + doc.nrFact.ToString() + "_" + doc.lunaFact + doc.anFact;
                                denumireFisier += "_" + cleanPath(doc.numeBeneficiar.Substring(0, doc.numeBeneficiar.Length >= 15 ? 15 : doc.numeBeneficiar.Length).Trim() + "_" + doc.cifBeneficiar);
                            }
                            if (doc.tip.ToUpper().Contains("PRIMITA"))
                            {
                                // Received invoices are filed by beneficiary CIF and name under
                                // Primite; the file name uses the same issuer-then-beneficiary
                                // pattern as sent invoices.
                                string foldDen = cleanPath(doc.numeBeneficiar.Substring(0, doc.numeBeneficiar.Length >= 15 ? 15 : doc.numeBeneficiar.Length).Trim());
                                finalDirectory = Extra.getFinalDirectory(downloadPath, doc.cifBeneficiar, foldDen);
                                finalDirectoryTrimisePrimite = finalDirectory + "\\Primite";
                                finalDirectory = finalDirectory + "\\Primite\\" + doc.lunaFact + "." + doc.anFact;

                                denumireFisier = cleanPath(doc.numeEmitent.Substring(0, doc.numeEmitent.Length >= 15 ? 15 : doc.numeEmitent.Length).Trim() + "_" + doc.cifEmitent);
                                denumireFisier += "_F-" + doc.nrFact.ToString() + "_" + doc.lunaFact + doc.anFact;
                                denumireFisier += "_" + cleanPath(doc.numeBeneficiar.Substring(0, doc.numeBeneficiar.Length >= 15 ? 15 : doc.numeBeneficiar.Length).Trim() + "_" + doc.cifBeneficiar);
                            }
                            if (!Directory.Exists(downloadPath))
                                Directory.CreateDirectory(downloadPath);

                            // The grouped copy runs before the moves below, because those moves
                            // take the files out of Tmp. Its failures are logged and do not stop
                            // the normal save.
                            try
                            {
                                string grupatPath = Extra.efacturaGrupatPath;
                                if (grupatPath != "")
                                {
                                    // The grouped subfolder is the contact person recorded for the
                                    // beneficiary CIF, chosen by beneficiary in both directions,
                                    // or FARA_INFO_CUI when that CIF has no entry.
                                    if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(doc.cifBeneficiar))
                                    {
                                        grupatPath += "\\" + Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].persoanaContact;
                                    }
                                    else grupatPath += "\\FARA_INFO_CUI";
                                    grupatPath += "\\";

                                    // An empty file name means the type matched none of TRIMISA,
                                    // PRIMITA, MESAJ or ERORI; such documents are neither copied
                                    // nor saved, and their temp files stay until the next run
                                    // wipes Tmp.
                                    if (denumireFisier != "")
                                    {
                                        if (!Directory.Exists(grupatPath + finalDirectory))
                                            Directory.CreateDirectory(grupatPath + finalDirectory);

                                        if (File.Exists(fileNameOri))
                                        {
                                            // Existing targets are deleted first because File.Copy
                                            // without overwrite fails when the destination exists;
                                            // here the files are copied, not moved, so the main
                                            // save still finds them.
                                            if (File.Exists(grupatPath + finalDirectory + "\\" + denumireFisier + ".zip"))
                                            {
                                                File.Delete(grupatPath + finalDirectory + "\\" + denumireFisier + ".zip");
                                            }
                                            File.Copy(fileNameOri, grupatPath + finalDirectory + "\\" + denumireFisier + ".zip");
                                        }
                                        if (File.Exists(fileNameNew))
                                        {
                                            if (File.Exists(grupatPath + finalDirectory + "\\" + denumireFisier + ".xml"))
                                            {
                                                File.Delete(grupatPath + finalDirectory + "\\" + denumireFisier + ".xml");
                                            }

                                            //copy
                                            File.Copy(fileNameNew, grupatPath + finalDirectory + "\\" + denumireFisier + ".xml");
                                        }

                                        if (File.Exists(filenamePdf))
                                        {
                                            if (File.Exists(grupatPath + finalDirectory + "\\" + denumireFisier + ".pdf"))
                                            {
                                                File.Delete(grupatPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                            }
                                            File.Copy(filenamePdf, grupatPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                            // The PDF also goes one level up into the Trimise or
                                            // Primite folder, next to the month folders; a failure
                                            // there is ignored.
                                            if (finalDirectoryTrimisePrimite != "")
                                            {
                                                string ffn = grupatPath + finalDirectoryTrimisePrimite + "\\" + denumireFisier + ".pdf";
                                                try
                                                {
                                                    if (File.Exists(ffn))
                                                    {
                                                        File.Delete(ffn);
                                                    }
                                                    File.Copy(filenamePdf, ffn);
                                                }
                                                catch { }
                                            }
                                        }

                                    }
                                }
                            }
                            catch (Exception Ex1)
                            {
                                Extra.ev_log("efactura eroare salvare grupate " + Ex1.ToString(), true);
                            }

                            // The main save moves the temp files into the download tree, replacing
                            // any earlier files of the same name.
                            if (denumireFisier != "")
                            {
                                if (!Directory.Exists(downloadPath + finalDirectory))
                                    Directory.CreateDirectory(downloadPath + finalDirectory);

                                if (File.Exists(fileNameOri))
                                {
                                    if (File.Exists(downloadPath + finalDirectory + "\\" + denumireFisier + ".zip"))
                                    {
                                        File.Delete(downloadPath + finalDirectory + "\\" + denumireFisier + ".zip");
                                    }
                                    File.Move(fileNameOri, downloadPath + finalDirectory + "\\" + denumireFisier + ".zip");

                                }
                                if (File.Exists(fileNameNew))
                                {
                                    if (File.Exists(downloadPath + finalDirectory + "\\" + denumireFisier + ".xml"))
                                    {
                                        File.Delete(downloadPath + finalDirectory + "\\" + denumireFisier + ".xml");
                                    }
                                    File.Move(fileNameNew, downloadPath + finalDirectory + "\\" + denumireFisier + ".xml");
                                }

                                if (File.Exists(filenamePdf))
                                {
                                    if (File.Exists(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf"))
                                    {
                                        File.Delete(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                    }

                                    // The extra copy into the Trimise or Primite folder must
                                    // happen before the PDF is moved, since the move removes the
                                    // temp file.
                                    if (finalDirectoryTrimisePrimite != "")
                                    {
                                        string ffn = downloadPath + finalDirectoryTrimisePrimite + "\\" + denumireFisier + ".pdf";
                                        try
                                        {
                                            if (File.Exists(ffn))
                                            {
                                                File.Delete(ffn);
                                            }
                                            File.Copy(filenamePdf, ffn);
                                        }
                                        catch { }
                                    }

                                    File.Move(filenamePdf, downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                    // For a sent invoice, the issuer's records decide the mail
                                    // groups; the key is the contact email, '#' and the contact
                                    // name, so a missing name leaves a key ending in '#'.
                                    if (doc.tip.ToUpper().Contains("TRIMISA"))
                                    {
                                        if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(doc.cifEmitent) && Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emailPersoanaContact != "")
                                        {
                                            string k = Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emailPersoanaContact;
                                            k += "#";
                                            if (Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].persoanaContact != "")
                                            {
                                                k += Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].persoanaContact;
                                            }
                                            if (!respTrimise.ContainsKey(k))
                                            {
                                                respTrimise[k] = new List<string>();
                                            }
                                            respTrimise[k].Add(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                        }
                                        // The client group key is the eFactura email, '#' and the
                                        // contact email; the second part later becomes the Cc
                                        // address.
                                        if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(doc.cifEmitent) && Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emaileFactura != "")
                                        {
                                            string k = Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emaileFactura;
                                            k += "#";
                                            if (Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emailPersoanaContact != "")
                                            {
                                                k += Extra.cuiNuiInfo.cuiInfo[doc.cifEmitent].emailPersoanaContact;
                                            }
                                            if (!clientTrimise.ContainsKey(k))
                                            {
                                                clientTrimise[k] = new List<string>();
                                            }
                                            clientTrimise[k].Add(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                        }
                                    }
                                    // Received invoices are grouped the same way, but by the
                                    // beneficiary's records.
                                    if (doc.tip.ToUpper().Contains("PRIMITA"))
                                    {
                                        if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(doc.cifBeneficiar) && Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emailPersoanaContact != "")
                                        {
                                            string k = Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emailPersoanaContact;
                                            k += "#";
                                            if (Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].persoanaContact != "")
                                            {
                                                k += Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].persoanaContact;
                                            }
                                            if (!respPrimite.ContainsKey(k))
                                            {
                                                respPrimite[k] = new List<string>();
                                            }
                                            respPrimite[k].Add(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                        }
                                        if (Extra.cuiNuiInfo.cuiInfo.ContainsKey(doc.cifBeneficiar) && Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emaileFactura != "")
                                        {
                                            string k = Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emaileFactura;
                                            k += "#";
                                            if (Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emailPersoanaContact != "")
                                            {
                                                k += Extra.cuiNuiInfo.cuiInfo[doc.cifBeneficiar].emailPersoanaContact;
                                            }
                                            if (!clientPrimite.ContainsKey(k))
                                            {
                                                clientPrimite[k] = new List<string>();
                                            }
                                            clientPrimite[k].Add(downloadPath + finalDirectory + "\\" + denumireFisier + ".pdf");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            // A save failure is only logged. The document keeps code 1 and stays
                            // counted in totalDescarcate.
                            Extra.ev_log("Eroare salvare/mutare factura  " + Ex.ToString(), true);
                            Extra.efacturaLocalLog("Eroare salvare/mutare factura  " + Ex.ToString());
                        }
                    }
                    else
                    {
                        // An empty response body counts as an error and is marked with code 10.
                        totalErori++;
                        cod_descarcare = 10;
                        doc.detalii_descarcare = "ANAF raspuns gol cu dimensiunea 0";
                        postData.Add("detalii_descarcare", "Problema la descarcare");
                        Extra.ev_log("eFactura dimensiune 0 anaf_id" + doc.anaf_id.ToString() + "(" + doc.detalii + ")", true);
                    }
                }
                catch (Exception Ex)
                {
                    // Any exception not handled inside, from the call itself through XML parsing
                    // and PDF conversion, lands here; if it comes after a non-empty body, the
                    // document is counted both in totalDescarcate and in totalErori.
                    totalErori++;
                    cod_descarcare = 10;
                    doc.detalii_descarcare = "ANAF eroare apel " + Ex.ToString();
                    postData.Add("detalii_descarcare", "Problema la descarcare/1");
                    Extra.ev_log("Eroare eFactura descarcare, cert " + Extra.mycert.GetSerialNumberString() + ", anaf_id" + doc.anaf_id.ToString() + "(" + doc.detalii + ")" + Ex.ToString(), true);
                }

                // The final code, 1 or 10, is stored on the document for the report.
                doc.descarcat = cod_descarcare;

                // Every document with an index reports its outcome to the app server's setStatus
                // endpoint; the response is not used, and a failed post is only logged.
                postData.Add("certUid", Extra.certUid);
                postData.Add("id", doc.id.ToString());
                postData.Add("tip", "download");
                postData.Add("nrFact", doc.nrFact);
                postData.Add("lunaFact", doc.lunaFact);
                postData.Add("anFact", doc.anFact);
                postData.Add("descarcat", cod_descarcare.ToString());
                webClient = new WebClient();
                try
                {
                    var response = Encoding.UTF8.GetString(webClient.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/efactura/setStatus"), "POST", postData));
                }
                catch (Exception Ex4s)
                {
                    Extra.ev_log("efactura descarcare 4s " + Ex4s.ToString(), true);
                }
                // The pause runs after each indexed document once setThrottle has raised it.
                if (throttle > 0)
                    Thread.Sleep(throttle);
                continue;
            }



            // The mail phase runs after the loop, including after a cancel, and mails whatever
            // PDFs were collected.
            try //trimitem mailuri persoane cu facturi grupate
            {   
    
                string spvMailUser = (string)Registry.GetValue(regPath, "SpvMailUser", "");
                // Both the cbMaileFacturi flag and a sender address from the registry are
                // required; otherwise only their values are logged.
                if (trimiteFacturi && spvMailUser != "")
                {
                    Extra.ev_log("EmailEfacturi - Inceput trimitere email cu efacturi", false);

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        tbProgres.Text = "Trimitere mail cu facturile";
                        pb1.Value = cnt;
                    }));
                    string dataSesiune = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                    string s = "";
                    // One mail per contact group carries a zip of all that group's PDFs. Keys that
                    // do not split on '#' into exactly two parts are skipped, but they still
                    // appear in the logged key list.
                    foreach (var x in respTrimise)
                    {
                        s += x.Key + "|";
                        string[] to = x.Key.Split('#');
                        if (to.Length == 2)
                        {
                            string mailUser = to[0];
                            string contactPerson = to[1];
                            try
                            {
                                // arhiveaza facturi
                                try { Directory.Delete(emailTmp, true); } catch { }

                                Directory.CreateDirectory(emailTmp);
                                var dest = emailTmp + "\\facturi_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip";

                                using (var zip = File.OpenWrite(dest))
                                using (var zipWriter = WriterFactory.Open(zip, ArchiveType.Zip, CompressionType.Deflate))
                                {
                                    foreach (string f in x.Value)
                                    {
                                        // Each PDF is stored under its file name alone, without
                                        // its folders.
                                        zipWriter.Write(Path.GetFileName(f), f);
                                    }
                                }

                                // The message is sent and the client disconnected inside the using
                                // block; a failure skips only this group, and the next group is
                                // still tried.
                                using (var emClnt = Extra.getSmtpClient())
                                {

                                    var message = new MimeMessage();
                                    message.Subject = "Documente e-Facturi TRIMISE - responsabil " + contactPerson + " (" + dataSesiune + ")";
                                    message.From.Add(new MailboxAddress("", spvMailUser.Trim()));
                                    message.To.Add(new MailboxAddress("", mailUser.Trim()));

                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.HtmlBody = "Buna ziua.<br><br>\r\n\r\nAcest email contine o arhiva zip cu toate e-Facturile TRIMISE care au fost descarcate in sesiunea " + dataSesiune + ", grupate per responsabil.\r\nSperam sa va fie de folos,<br>\r\n\r\nEchipa obdelix\r\n<br><br>\r\n";

                                    bodyBuilder.Attachments.Add(dest);
                                    message.Body = bodyBuilder.ToMessageBody();

                                    emClnt.Send(message);
                                    emClnt.Disconnect(true);
                                }
                            }
                            catch (Exception Ex)
                            {
                                Extra.ev_log("eFactura, trimitere mail " + Ex.ToString(), true);
                            }
                        }
                    }
                    // The log lists every key visited, each followed by '|'.
                    Extra.ev_log("EmailEfacturi - responsabilTrimise " + s, false);

                    s = "";
                    // Received invoices per contact person, built the same way as the sent ones
                    // but with PRIMITE in the subject and text.
                    foreach (var x in respPrimite)
                    {
                        s += x.Key + "|";
                        string[] to = x.Key.Split('#');
                        if (to.Length == 2)
                        {
                            string mailUser = to[0];
                            string contactPerson = to[1];
                            try
                            {
                                // arhiveaza facturi
                                try { Directory.Delete(emailTmp, true); } catch { }

                                Directory.CreateDirectory(emailTmp);
                                var dest = emailTmp + "\\facturi_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip";

                                using (var zip = File.OpenWrite(dest))
                                using (var zipWriter = WriterFactory.Open(zip, ArchiveType.Zip, CompressionType.Deflate))
                                {
                                    foreach (string f in x.Value)
                                    {
                                        zipWriter.Write(Path.GetFileName(f), f);
                                    }
                                }

                                using (var emClnt = Extra.getSmtpClient())
                                {

                                    var message = new MimeMessage();
                                    message.Subject = "Documente e-Facturi PRIMITE - responsabil " + contactPerson + " (" + dataSesiune + ")";
                                    message.From.Add(new MailboxAddress("", spvMailUser.Trim()));
                                    message.To.Add(new MailboxAddress("", mailUser.Trim()));

                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.HtmlBody = "Buna ziua.<br><br>\r\n\r\nAcest email contine o arhiva zip cu toate e-Facturile PRIMITE care au fost descarcate in sesiunea " + dataSesiune + ", grupate per responsabil.\r\nSperam sa va fie de folos,<br>\r\n\r\nEchipa obdelix\r\n<br><br>\r\n";

                                    bodyBuilder.Attachments.Add(dest);
                                    message.Body = bodyBuilder.ToMessageBody();

                                    emClnt.Send(message);
                                    emClnt.Disconnect(true);
                                }
                            }
                            catch (Exception Ex)
                            {
                                Extra.ev_log("eFactura, trimitere mail " + Ex.ToString(), true);
                            }
                        }
                    }
                    Extra.ev_log("EmailEfacturi - responsabilPrimite " + s, false);

                    s = "";
                    // Client groups send to the eFactura email and put the contact email in Cc; no
                    // contact name appears in the subject.
                    foreach (var x in clientTrimise)
                    {
                        s += x.Key + "|";
                        string[] to = x.Key.Split('#');
                        if (to.Length == 2)
                        {
                            string mailUser = to[0];
                            string mailCc = to[1];
                            try
                            {
                                // arhiveaza facturi
                                try { Directory.Delete(emailTmp, true); } catch { }

                                Directory.CreateDirectory(emailTmp);
                                var dest = emailTmp + "\\facturi_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip";

                                using (var zip = File.OpenWrite(dest))
                                using (var zipWriter = WriterFactory.Open(zip, ArchiveType.Zip, CompressionType.Deflate))
                                {
                                    foreach (string f in x.Value)
                                    {
                                        zipWriter.Write(Path.GetFileName(f), f);
                                    }
                                }

                                using (var emClnt = Extra.getSmtpClient())
                                {

                                    var message = new MimeMessage();
                                    message.Subject = "Documente e-Facturi TRIMISE  (" + dataSesiune + ")";
                                    message.From.Add(new MailboxAddress("", spvMailUser.Trim()));
                                    message.To.Add(new MailboxAddress("", mailUser.Trim()));
                                    // The second key part is used as the Cc address as it stands,
                                    // trimmed.
                                    message.Cc.Add(new MailboxAddress("", mailCc.Trim()));

                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.HtmlBody = "Buna ziua.<br><br>\r\n\r\nAcest email contine o arhiva zip cu toate e-Facturile TRIMISE care au fost descarcate in sesiunea " + dataSesiune + ".\r\nSperam sa va fie de folos,<br>\r\n\r\nEchipa obdelix\r\n<br><br>\r\n";

                                    bodyBuilder.Attachments.Add(dest);
                                    message.Body = bodyBuilder.ToMessageBody();

                                    emClnt.Send(message);
                                    emClnt.Disconnect(true);
                                }
                            }
                            catch (Exception Ex)
                            {
                                Extra.ev_log("eFactura, trimitere mail " + Ex.ToString(), true);
                            }
                        }
                    }
                    Extra.ev_log("EmailEfacturi - clientTrimise " + s, false);

                    s = "";
                    // Received invoices per client address, the same as the sent client mails but
                    // with PRIMITE in the subject and text.
                    foreach (var x in clientPrimite)
                    {
                        s += x.Key + "|";
                        string[] to = x.Key.Split('#');
                        if (to.Length == 2)
                        {
                            string mailUser = to[0];
                            string mailCc = to[1];
                            try
                            {
                                // arhiveaza facturi
                                try { Directory.Delete(emailTmp, true); } catch { }

                                Directory.CreateDirectory(emailTmp);
                                var dest = emailTmp + "\\facturi_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".zip";

                                using (var zip = File.OpenWrite(dest))
                                using (var zipWriter = WriterFactory.Open(zip, ArchiveType.Zip, CompressionType.Deflate))
                                {
                                    foreach (string f in x.Value)
                                    {
                                        zipWriter.Write(Path.GetFileName(f), f);
                                    }
                                }

                                using (var emClnt = Extra.getSmtpClient())
                                {

                                    var message = new MimeMessage();
                                    message.Subject = "Documente e-Facturi PRIMITE  (" + dataSesiune + ")";
                                    message.From.Add(new MailboxAddress("", spvMailUser.Trim()));
                                    message.To.Add(new MailboxAddress("", mailUser.Trim()));
                                    message.Cc.Add(new MailboxAddress("", mailCc.Trim()));

                                    var bodyBuilder = new BodyBuilder();
                                    bodyBuilder.HtmlBody = "Buna ziua.<br><br>\r\n\r\nAcest email contine o arhiva zip cu toate e-Facturile PRIMITE care au fost descarcate in sesiunea " + dataSesiune + ".\r\nSperam sa va fie de folos,<br>\r\n\r\nEchipa obdelix\r\n<br><br>\r\n";

                                    bodyBuilder.Attachments.Add(dest);
                                    message.Body = bodyBuilder.ToMessageBody();

                                    emClnt.Send(message);
                                    emClnt.Disconnect(true);
                                }
                            }
                            catch (Exception Ex)
                            {
                                Extra.ev_log("eFactura, trimitere mail " + Ex.ToString(), true);
                            }
                        }
                    }
                    Extra.ev_log("EmailEfacturi - clientPrimite " + s, false);
                } 
                else
                { 
                    Extra.ev_log("EmailEfacturi - trimitereFacturi " + trimiteFacturi.ToString() + " / mailuser " + spvMailUser, false);
                }
            }
            catch (Exception Ex)
            {
                // A failure outside the per-group handlers, such as reading the registry, ends the
                // whole mail phase; it is logged, and the final signal below still runs.
                Extra.ev_log("EFacturiStatus/Download/TrimitereMail " + Ex.StackTrace + "\n" + Ex.ToString(), true);
                Extra.efacturaLocalLog("EFacturiStatus/Download/TrimitereMail " + Ex.StackTrace + "\n" + Ex.ToString() + "\n" + Ex.StackTrace);
            }

            // Signals rs only after all downloads and mails are done.
            rs.efacturaSimpleRefresh = false;
            rs.mreEfactura.Set();
    
            // The window swaps the progress panel for the results panel, shrinks to 300 high and
            // shows the download totals.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
            string s1 = "Am terminat descărcarea, cu următoarele rezultate: \n\n";

            s1 += "Fișiere totale: " + totalProcesate;
            s1 += "\nFinalizate cu succes: " + totalDescarcate;
            s1 += "\nFara Index ANAF: " + totalFaraId;
            s1 += "\nEroare descarcare: " + totalErori;
            tbRezultat.Text = s1;
            spProgres.Visibility = Visibility.Hidden;
            spDone.Visibility = Visibility.Visible;
            this.Height = 300;
            }));
        }

        /// <summary>
        /// Sends every file at the top of the upload folder to ANAF. UBL XML files are uploaded and
        /// their state queried once, then moved to Incarcate or Erori; other files go straight to
        /// Erori. Each file adds one document to l for the report, and each UBL file also gets one
        /// setStatus post.
        /// </summary>
        private void upload()
        {

            // Cleared first, then filled with each issuer CIF that received a status response
            // during this run.
            rs.eFacturaRefreshList.Clear();

            string uploadPath, errorPath;
            string[] arr;

            try
            {
                uploadPath = Extra.efacturaUploadPath + "\\Incarcate";
                errorPath = Extra.efacturaUploadPath + "\\Erori";

                Directory.CreateDirectory(uploadPath);
                Directory.CreateDirectory(errorPath);
                // TopDirectoryOnly keeps the Incarcate and Erori subfolders out of the list; the
                // list is taken once, so moving files during the loop does not change what is
                // iterated.
                arr = Directory.GetFiles(Extra.efacturaUploadPath, "*.*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception Ex)
            {
                Extra.ev_log("upload/init " + Ex.StackTrace, true);
                // The original exception text is not logged here, only its stack trace; the new
                // message reaches the constructor's handler.
                throw (new Exception("Problema la accesarea folderului de upload. Verifica permisiuni pe disc!"));
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                pb1.Maximum = arr.Count();
            }));
            int cnt = 0;

            // Per-run tallies for the result text: extensie counts non-XML files, format counts
            // XML without the UBL marker, and succes and eroare count uploaded and failed UBL
            // files.
            int extensie = 0;
            int format = 0;
            int succes = 0;
            int eroare = 0;
            string idMesaj = "";
            setThrottle(arr.Count());
            foreach (string file in arr)
            {
                if (cancel)
                {
                    MessageBox.Show("Încărcare anulata!");
                    break;
                }

                totalProcesate++;
                string Errors, currentStatus;
                DocumentEFactura doc;
                // Errors, idMesaj and currentStatus start empty for each file so nothing carries
                // over into its setStatus post.
                Errors = idMesaj = currentStatus = "";
                doc = new DocumentEFactura();
                // The extension test ignores case, so ".xml" and ".XML" both count.
                if (Path.GetExtension(file).ToUpper() == ".XML")
                {
                    string s = File.ReadAllText(file);
                    // A file counts as UBL when its lower-cased text contains "specification:ubl"
                    // anywhere.
                    if (s.ToLower().Contains("specification:ubl"))
                    {
                        WebClient webClient1 = new WebClient();
                        webClient1.Headers["Authorization"] = "Bearer " + Extra.token;
                            
                        try
                        {
                            // The XML is parsed first because the upload URL needs the issuer CIF
                            // from doc.
                            doc.loadDataFromXml(s, true);
                            //Upload 
                            string url = "https://api.anaf.ro/prod/FCTEL/rest/upload?standard=UBL&cif=" + doc.cifEmitent;
                            // UploadString sends the XML as a POST body, and the reply is read as
                            // text. firstOccurence pulls the attribute values out of it, and an
                            // empty result is treated as not found.
                            var response = webClient1.UploadString(url, s);
                            if (response.Length > 0)
                            {
                                idMesaj = Extra.firstOccurence(response, "index_incarcare=\"", "\"");
                                Errors = Extra.firstOccurence(response, "errorMessage=\"", "\"");
                                // An errorMessage in the reply marks the file as failed and moves
                                // it to Erori.
                                if (Errors != "")
                                {
                                    totalErori++;
                                    doc.descarcat = 10;
                                    doc.detalii_descarcare = Errors;
                                    currentStatus = "Erori incarcare";
                                    eroare++;
                                    try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                                }
                                else if (idMesaj == "")
                                {
                                    // A reply with neither an error nor an upload index is also
                                    // treated as failed, and the raw reply is logged.
                                    currentStatus = "Erori incarcare";
                                    Errors = "Lipsa index incarcare";
                                    doc.detalii_descarcare = "Lipsa index incarcare";
                                    totalErori++;
                                    eroare++;
                                    Extra.ev_log("efactura incarcare anaf/2 lipsa index, raspuns: " + response, true);
                                    try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                                }
                                else
                                {
                                    //check for load status
                                    url = "https://api.anaf.ro/prod/FCTEL/rest/stareMesaj?id_incarcare=" + idMesaj;
                                    // The state is queried once, right after the upload, with no
                                    // retry.
                                    response = webClient1.DownloadString(url);
                                    if (response.Length > 0)
                                    {
                                        if (!rs.eFacturaRefreshList.Contains(doc.cifEmitent))
                                            rs.eFacturaRefreshList.Add(doc.cifEmitent);
                                        // The three state checks are separate ifs, so a reply
                                        // matching more than one runs each in turn, adding to the
                                        // counters again and overwriting the details. mark stays
                                        // true only when none of them match.
                                        bool mark = true;

                                        if (response.Contains("stare=\"ok\""))
                                        {
                                            string docId = Extra.firstOccurence(response, "id_descarcare=\"", "\"");
                                            if (docId.Length > 0)
                                            {
                                                // Convert.ToInt64 throws on a non-numeric id, which
                                                // sends the file to the catch below as an upload
                                                // error.
                                                doc.anaf_id = System.Convert.ToInt64(docId);
                                            }
                                            mark = false;
                                            totalIncarcate++;
                                            doc.detalii_descarcare = "Index " + doc.anaf_id.ToString() + "Id_ANAF ";
                                            currentStatus = "FACTURA TRIMISA";
                                            succes++;
                                            try { File.Move(file, uploadPath + "\\" + Path.GetFileName(file)); }
                                            catch (Exception ExMove)
                                            {
                                                Extra.ev_log("eFactura, upload terminat, move in procesate " + ExMove.ToString(), true);
                                            }
                                        }

                                        if (response.Contains("stare=\"nok\""))
                                        {
                                            mark = false;
                                            totalErori++;
                                            doc.descarcat = 10;
                                            currentStatus = "Erori prelucrare";
                                            eroare++;
                                            doc.detalii_descarcare = Errors = "Eroare prelucrare ANAF. Descarcati documentul de eroare pentru detalii suplimentare. Index " + doc.anaf_id.ToString();
                                            try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); }
                                            catch (Exception ExMove)
                                            {
                                                Extra.ev_log("eFactura, upload terminat, move in procesate " + ExMove.ToString(), true);
                                            }
                                        }
                                        // A reply mentioning "prelucrare" counts as uploaded and
                                        // successful, with "In prelucrare" as its status, and the
                                        // file moves to Incarcate.
                                        if (response.Contains("prelucrare"))
                                        {
                                            mark = false;
                                            totalIncarcate++;
                                            succes++;
                                            doc.detalii_descarcare = Errors = currentStatus = "In prelucrare";
                                            try { File.Move(file, uploadPath + "\\" + Path.GetFileName(file)); } catch { }
                                        }

                                        // An unrecognised reply is stored whole, and the type is
                                        // set so the report shows a StareNecunoscuta row with the
                                        // reply across the full width. The file is not moved, so
                                        // the next run finds it again.
                                        if (mark)
                                        {
                                            stareNecunoscuta++;
                                            doc.detalii_descarcare = Errors = response;
                                            doc.tip = "StareNecunoscuta";
                                        }
                                    }
                                    else
                                    {
                                        // An empty state reply marks the file as failed and moves
                                        // it to Erori.
                                        doc.detalii_descarcare = "ANAF raspuns gol pentru Index" + doc.anaf_id.ToString();
                                        doc.descarcat = 10;
                                        totalErori++;
                                        currentStatus = "Erori incarcare";
                                        Errors = "Raspuns stare ANAF gol";
                                        eroare++;
                                        try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                                    }
                                }
                            }
                            else
                            {
                                // An empty upload reply marks the file as failed and moves it to
                                // Erori.
                                totalErori++;
                                doc.descarcat = 10;
                                doc.detalii_descarcare = "Raspuns ANAF gol";
                                currentStatus = "Erori incarcare";
                                Errors = "Raspuns ANAF gol";
                                eroare++;
                                Extra.ev_log("efactura incarcare anaf/1, cert " + Extra.mycert.GetSerialNumberString() + ", raspuns gol ", true);
                                try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                            }
                        }
                        catch (Exception Ex)
                        {
                            // Any exception in parsing, upload or the state query marks the file
                            // as failed with the exception text and moves it to Erori.
                            totalErori++;
                            doc.descarcat = 10;
                            doc.detalii_descarcare = "Eroare apel ANAF " + Ex.ToString();
                            currentStatus = "Erori incarcare";
                            Errors = "Eroare apeluri ANAF";
                            Extra.ev_log("efactura incarcare anaf, cert " + Extra.mycert.GetSerialNumberString() + ", " + Ex.ToString(), true);
                            eroare++;
                            try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                        }
                        // The status post, with the full XML and the upload index (empty when none
                        // was obtained), is sent only for files recognised as UBL; non-XML and
                        // non-UBL files are never reported to the server.
                        NameValueCollection postData1 = new NameValueCollection();
                        postData1.Add("certUid", Extra.certUid);
                        postData1.Add("id_solicitare", idMesaj);
                        postData1.Add("upload", "1");
                        postData1.Add("tip", currentStatus);
                        postData1.Add("nrFact", doc.nrFact);
                        postData1.Add("lunaFact", doc.lunaFact);
                        postData1.Add("anFact", doc.anFact);
                        postData1.Add("detalii", Errors);
                        postData1.Add("xml", s);
                        webClient1 = new WebClient();
                        try
                        {
                            // The server reply is not used, and a failed post is only logged.
                            var response1 = Encoding.UTF8.GetString(webClient1.UploadValues(new Uri((string)Application.Current.FindResource("appUrl") + "/efactura/setStatus"), "POST", postData1));
                        }
                        catch (Exception Ex4s)
                        {
                            Extra.ev_log("efactura incarcare 4s " + Ex4s.ToString(), true);
                        }


                    }
                    else
                    {
                        // XML without the UBL marker is moved to Erori and reported only in the
                        // local report.
                        totalErori++;
                        doc.descarcat = 10;
                        doc.detalii_descarcare = Path.GetFileName(file) + " nu este in format UBL";
                        format++;
                        try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                    }

                }
                else
                {
                    // Files with any other extension go to Erori.
                    doc.descarcat = 10;
                    doc.detalii_descarcare = Path.GetFileName(file) + " nu este XML";
                    totalErori++;
                    extensie++;
                    try { File.Move(file, errorPath + "\\" + Path.GetFileName(file)); } catch { }
                }
                // Every file, including non-XML ones, adds a document, so the report has one row
                // per file; rows for files never parsed have empty name and number cells.
                l.Add(doc);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Here progress advances after the file is processed, unlike download, which
                    // advances before.
                    tbProgres.Text = "Progres (" + ++cnt + " / " + arr.Count() + "):";
                    pb1.Value = cnt;
                }));
                if (throttle > 0)
                    Thread.Sleep(throttle);
                continue;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                tbProgres.Text = "Finalizare încărcare...";
            }));
            // A fixed 10-second pause runs between the last upload and the signal to rs.
            Thread.Sleep(10000);

            rs.efacturaSimpleRefresh = false;
            rs.mreEfactura.Set();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                string s1 = "Am terminat încărcarea, cu următoarele rezultate: \n\n";
                // The total comes from l, so after a cancel it counts only the files processed,
                // not every file in the folder.
                s1 += "Fișiere totale în folderul de încarcat: " + l.Count();
                s1 += "\nÎncărcate complet cu succes: " + succes.ToString();
                s1 += "\nCu eroare: " + eroare.ToString();
                s1 += "\nStare nerecunoscuta: " + stareNecunoscuta.ToString();
                s1 += "\nFormat nerecunoscut: " + format.ToString();
                s1 += "\nExtensie neacceptata: " + extensie.ToString();
                tbRezultat.Text = s1;
                spProgres.Visibility = Visibility.Hidden;
                spDone.Visibility = Visibility.Visible;
                this.Height = 300;
            }));
        }

        /// <summary>
        /// Only sets the flag after confirmation; the worker sees it at the start of its next
        /// iteration, so the current document still finishes. Window_Closing also calls this, with
        /// null event arguments.
        /// </summary>
        private void btnCancel(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Confirmați anularea?", "Anulare", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                cancel = true;
        }

        /// <summary>
        /// raport holds a path only after the continuation has written the report; the shell opens
        /// it with the default PDF handler.
        /// </summary>
        private void btnRaport(object sender, RoutedEventArgs e)
        {
            Process.Start(raport);
        }

        /// <summary>
        /// Setting isDone first lets Window_Closing allow the close.
        /// </summary>
        private void btnClose(object sender, RoutedEventArgs e)
        {
            isDone = true;
            Close();
        }

        /// <summary>
        /// While the batch is running, closing is refused and turned into the cancel prompt; the
        /// window stays open until the report is written or Close is pressed.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!isDone)
            {
                e.Cancel = true;
                btnCancel(sender, null);
            }
        }
    }
}
