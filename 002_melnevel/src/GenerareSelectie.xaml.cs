/*
 * Generates Word documents, and for one choice also an Excel sheet, from templates downloaded from
 * the application's server. It fills {Angajator.Name} and {Angajat.Name} placeholders from the
 * employer and its checked employees. The button handler runs each selected generator in turn.
 * genericDoc and h217 write one file per checked employee, while oug30 writes a single file per
 * company holding a table of all checked employees. Every generator downloads its template to a
 * random temp file, saves into a per-company folder under Extra.resursePath and then deletes the
 * temp file. Folder naming and the checked-employee filter are repeated in each generator, so a
 * change to either has to be made in all of them.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Xceed.Document.NET;
using Xceed.Words.NET;
using OfficeOpenXml;
using System.IO;

namespace melnevel {
    /// <summary>
    /// Interaction logic for GenerareSelectie.xaml
    /// </summary>
    public partial class GenerareSelectie : Window {
        /// <summary>
        /// Employer whose id selects the employees from lista_ang and whose public properties fill
        /// the {Angajator.*} placeholders; its cui also names the output folder.
        /// </summary>
        Angajator ang;
        /// <summary>
        /// Employee source; each generator asks it for ang.id's employees and keeps only those
        /// whose chk is true.
        /// </summary>
        LAngajati lista_ang;

        public GenerareSelectie(Angajator ang, LAngajati lista_ang) {
            InitializeComponent();
            this.ang = ang;
            this.lista_ang = lista_ang;
        }

        /// <summary>
        /// Runs the generators for the ticked boxes in a fixed order: telework annex, h217, oug30
        /// with 1, 2 and 3, then the two travel documents. All of them share one try block, so the
        /// first exception skips every later generator and is only written to the event log. The
        /// resources folder is started as a process afterwards whether or not anything failed.
        /// </summary>
        private void btnGenerare_Click(object sender, RoutedEventArgs e) {
            try {
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate box
                // the same as an unticked one.
                if (cbAnexeTM.IsChecked == true) {
                    genericDoc("tm.docx", "Act Aditional telemunca");
                }

                if (cbH217.IsChecked == true) {
                    h217();
                }

                if (cbOug30Declaratie.IsChecked == true) {
                    oug30(1);
                }
                if (cbOug30Cerere.IsChecked == true) {
                    oug30(2);
                }
                if (cbOug30Lista.IsChecked == true) {
                    oug30(3);
                }

                if (cbDeplasareAng.IsChecked == true) {
                    genericDoc("depl_adeverinta.docx", "Deplasare cu adeverinta");
                }

                if (cbDeplasareDecl.IsChecked == true) {
                    genericDoc("depl_declaratie.docx", "Deplasare cu declaratie");
                }


            } catch (Exception ex) {
                Extra.ev_log("generare doc " + ex.ToString(), true);
            }
            System.Diagnostics.Process.Start(Extra.resursePath);
        }

        /// <summary>
        /// Downloads the template once, then builds one document per checked employee named
        /// prefix_surname firstname.docx; Extra.docReplace fills the placeholders.
        /// </summary>
        private void genericDoc(string template, string prefix) {
            
            // The downloaded template is held in a random file name under the temp folder; it is
            // loaded again for each employee and removed only after the loop.
            string local_file = System.IO.Path.GetTempPath() + "\\" + System.IO.Path.GetRandomFileName();
            WebClient cln = new WebClient();
            // The URL is the appUrl application resource plus /doc/ and the template name.
            // FindResource throws if the resource is missing, and a failed download throws out to
            // btnGenerare_Click.
            cln.DownloadFile((string)Application.Current.FindResource("appUrl") + "/doc/" + template, local_file);

            string docPath;

            foreach (Angajat ng in lista_ang.getAngajatiList(ang.id)) {
                if (ng.chk == true) {

                    docPath = Extra.resursePath + "\\";
                    // The folder name is the registered company name, "_" and the CUI when the
                    // CUI is known, otherwise just the CUI. If the CUI is empty, files go straight
                    // into the resources folder.
                    if (ang.cui != "") {
                        if (Extra.cuiNuiInfo.cuiInfo.Keys.Contains(ang.cui)) {
                            docPath += Extra.cuiNuiInfo.cuiInfo[ang.cui].denumire + "_";
                        }
                    }
                    // Example: cui "123" listed with denumire "ABC SRL" gives <resursePath>\ABC
                    // SRL_123, while a cui that is not listed gives <resursePath>\123.
                    docPath += ang.cui;

                    // Checked for every employee, though only the first pass can create the
                    // folder; CreateDirectory also builds any missing parent folders.
                    if (!System.IO.Directory.Exists(docPath)) {
                        System.IO.Directory.CreateDirectory(docPath);
                    }

                    docPath = docPath + "\\" + prefix + "_" + ng.nume + " " + ng.prenume + ".docx";

                    // Loading from the template file each time gives every employee an untouched
                    // copy, so one employee's replaced values never reach the next document.
                    var doc = DocX.Load(local_file);
                    Extra.docReplace(doc, ng, ang);
                    doc.SaveAs(docPath);



                }
            }


            // Delete failures are swallowed because the documents are already saved; at worst the
            // temp file is left behind.
            try {
                File.Delete(local_file);
            }
            catch {

            }
        }

        /// <summary>
        /// Same flow as genericDoc for the h217.docx template, with the reflection loop of
        /// Extra.docReplace written out here.
        /// </summary>
        private void h217() {
            string local_file = System.IO.Path.GetTempPath() + "\\" + System.IO.Path.GetRandomFileName();
            WebClient cln = new WebClient();
            cln.DownloadFile((string)Application.Current.FindResource("appUrl") + "/doc/h217.docx", local_file);
     
            string docPath;

            foreach (Angajat ng in lista_ang.getAngajatiList(ang.id)) {
                if (ng.chk == true) {

                    docPath = Extra.resursePath + "\\";
                    if (ang.cui != "") {
                        if (Extra.cuiNuiInfo.cuiInfo.Keys.Contains(ang.cui)) {
                            docPath += Extra.cuiNuiInfo.cuiInfo[ang.cui].denumire + "_";
                        }
                    }
                    docPath += ang.cui;

                    if (!System.IO.Directory.Exists(docPath)) {
                        System.IO.Directory.CreateDirectory(docPath);
                    }

                    // Unlike genericDoc the prefix is fixed, e.g. Hotararea217_Pop Ana.docx for
                    // nume Pop and prenume Ana.
                    docPath = docPath + "\\Hotararea217_" + ng.nume + " " + ng.prenume + ".docx";

                    var doc = DocX.Load(local_file);

                    string replace = "";
                    // Each public property of Angajator replaces {Angajator.PropertyName}. String
                    // values go in as they are, so an empty string clears the placeholder.
                    // DateTime values become dd.MM.yyyy, and this includes Nullable<DateTime>,
                    // whose full type name also contains DateTime. Null values, and properties of
                    // any other type such as int or bool, leave the row of dots.
                    PropertyInfo[] propi = typeof(Angajator).GetProperties();
                    foreach (PropertyInfo pi in propi) {
                        // Reset for every property so the value of the previous property never
                        // carries over.
                        replace = ".............";
                        if (pi.GetValue(ang) != null) {
                            if (pi.PropertyType.Name.ToLower() == "string") {
                                replace = (string)pi.GetValue(ang);
                            }
                            if (pi.PropertyType.FullName.ToLower().Contains("datetime")) {
                                DateTime r = (DateTime)pi.GetValue(ang);
                                replace = r.ToString("dd.MM.yyyy");
                            }
                        }
                        

                        // Passes no change tracking, default regex options and no new or matched
                        // formatting, with SubsetMatch as the match-formatting mode.
                        doc.ReplaceText("{Angajator." + pi.Name + "}", replace, false, RegexOptions.None,
                            null, null, MatchFormattingOptions.SubsetMatch);
                    }

                    // angajat
                    propi = typeof(Angajat).GetProperties();
                    // Same rules for the employee, but with a fourteen-dot filler. Both loops run
                    // on the same document, so a template can mix employer and employee
                    // placeholders.
                    foreach (PropertyInfo pi in propi) {
                        replace = "..............";
                        if (pi.GetValue(ng) != null) {
                            if (pi.PropertyType.Name.ToLower() == "string") {
                                replace = (string)pi.GetValue(ng);
                            }
                            if (pi.PropertyType.FullName.ToLower().Contains("datetime")) {
                                DateTime r = (DateTime)pi.GetValue(ng);
                                replace = r.ToString("dd.MM.yyyy");
                            }
                        }

                        doc.ReplaceText("{Angajat." + pi.Name + "}", replace, false, RegexOptions.None,
                            null, null, MatchFormattingOptions.SubsetMatch);
                    }

                    // salvam documentul in directorul Resurse
                    doc.SaveAs(docPath);

                }
            }

            try {
                File.Delete(local_file);
            }
            catch {

            }

            
        }

        

        /// <summary>
        /// Builds one document for the whole company from the checked employees. i equal to 1, 2 or
        /// 3 selects the declaration, request or list template together with its output name. The
        /// list (i = 3) is also switched to landscape and mirrored into an .xlsx sheet. Besides
        /// {Angajator.*}, the replaced placeholders are {nrAngajati}, {anofmJudet}, {tabel} and
        /// {totalSuma}.
        /// </summary>
        private void oug30(int i) {
            string local_file = System.IO.Path.GetTempPath() + "\\" + System.IO.Path.GetRandomFileName();
            WebClient cln = new WebClient();
            if (i == 1) {
                cln.DownloadFile((string)Application.Current.FindResource("appUrl") + "/doc/oug30_declaratie.docx", local_file);
            }
            if (i == 2) {
                cln.DownloadFile((string)Application.Current.FindResource("appUrl") + "/doc/oug30_cerere.docx", local_file);
            }
            if (i == 3) {
                cln.DownloadFile((string)Application.Current.FindResource("appUrl") + "/doc/oug30_lista.docx", local_file);
            }

            string docPath;

            
            string replace = "............................";
            string anofmJudet = "............................";
                        
            // Counted with the same chk filter as the row loop below, so the table gets one row
            // per checked employee plus the header.
            int nrAngajati = lista_ang.getAngajatiList(ang.id).Where(s => s.chk == true).Count();

            docPath = Extra.resursePath + "\\";
            if (ang.cui != "") {
                if (Extra.cuiNuiInfo.cuiInfo.Keys.Contains(ang.cui)) {
                    docPath += Extra.cuiNuiInfo.cuiInfo[ang.cui].denumire + "_";

                    // The county text needs a listed cui and a county longer than three
                    // characters. "Cluj" becomes "JUDETEANA CLUJ", and any county containing
                    // "bucuresti" in any letter case gets the fixed Bucharest text. A three-letter
                    // value such as "Olt", or an unlisted cui, keeps the dotted filler.
                    if (String.IsNullOrEmpty(Extra.cuiNuiInfo.cuiInfo[ang.cui].judet) == false && Extra.cuiNuiInfo.cuiInfo[ang.cui].judet.Length > 3) {
                        if (Extra.cuiNuiInfo.cuiInfo[ang.cui].judet.ToLower().Contains("bucuresti")) {
                            anofmJudet = "A MUNICIPIULUI BUCURESTI";
                        }
                        else {
                            anofmJudet = "JUDETEANA " + Extra.cuiNuiInfo.cuiInfo[ang.cui].judet.ToUpper();
                        }
                    }



                }
            }
            docPath += ang.cui;

            if (!System.IO.Directory.Exists(docPath)) {
                System.IO.Directory.CreateDirectory(docPath);
            }
            // Output names are fixed for each document type, so every run writes to the same path
            // inside the company folder.
            if (i == 1) {
                docPath = docPath + "\\Declaratie somaj tehnic.docx";
            }
            if (i == 2) {
                docPath = docPath + "\\Cerere somaj tehnic.docx";
            }
            if (i == 3) {
                docPath = docPath + "\\Lista persoane somaj tehnic.docx";
            }
            var doc = DocX.Load(local_file);

            replace = "";
            PropertyInfo[] propi = typeof(Angajator).GetProperties();
            foreach (PropertyInfo pi in propi) {
                replace = "...................";
                if (pi.GetValue(ang) != null) {
                    if (pi.PropertyType.Name.ToLower() == "string") {
                        replace = (string)pi.GetValue(ang);
                    }
                    if (pi.PropertyType.FullName.ToLower().Contains("datetime")) {
                        DateTime r = (DateTime)pi.GetValue(ang);
                        replace = r.ToString("dd.MM.yyyy");
                    }
                }

                doc.ReplaceText("{Angajator." + pi.Name + "}", replace, false, RegexOptions.None,
                    null, null, MatchFormattingOptions.SubsetMatch);
            }

            doc.ReplaceText("{nrAngajati}", nrAngajati.ToString(), false, RegexOptions.None,
                            null, null, MatchFormattingOptions.SubsetMatch);

            doc.ReplaceText("{anofmJudet}", anofmJudet, false, RegexOptions.None,
                            null, null, MatchFormattingOptions.SubsetMatch);

            ExcelPackage exc = null;
            ExcelWorksheet ws = null;

            // Only the list gets landscape pages and an Excel workbook. For i = 1 and 2, exc and
            // ws stay null, and every use of them below is guarded by the same i == 3 test.
            if (i == 3) {
                doc.PageLayout.Orientation = Xceed.Document.NET.Orientation.Landscape;
                exc = new ExcelPackage();
                // Row 1 holds the same nine headings as the Word table; EPPlus cells are 1-based,
                // so employee n lands on row n + 1.
                ws = exc.Workbook.Worksheets.Add("obdelix");
                ws.Cells[1, 1].Value = "Nr.crt.";
                ws.Cells[1, 2].Value = "Numele şi prenumele";
                ws.Cells[1, 3].Value = "CNP";
                ws.Cells[1, 4].Value = "Nivel de educaţie(ISCED)";
                ws.Cells[1, 5].Value = "Reşedinţa (urban / rural)";
                ws.Cells[1, 6].Value = "Salariu de baza brut corespunzator locului de munca ocupat";
                ws.Cells[1, 7].Value = "Data suspendarii contractului individual de munca*";
                ws.Cells[1, 8].Value = "Numarul de zile aferente suspendarii contractui individual de munca in perioada starii de urgenta";
                ws.Cells[1, 9].Value = "Indemnizatia solicitata**";
            }

            foreach (PropertyInfo pi in propi) {
                replace = "...................";
                if (pi.GetValue(ang) != null) {
                    if (pi.PropertyType.Name.ToLower() == "string") {
                        replace = (string)pi.GetValue(ang);
                    }
                    if (pi.PropertyType.FullName.ToLower().Contains("datetime")) {
                        DateTime r = (DateTime)pi.GetValue(ang);
                        replace = r.ToString("dd.MM.yyyy");
                    }
                }

                doc.ReplaceText("{Angajator." + pi.Name + "}", replace, false, RegexOptions.None,
                    null, null, MatchFormattingOptions.SubsetMatch);
            }




            int nr = 0;
            // The table has nrAngajati + 1 rows and nine columns. Row 0 is the header and nr,
            // counted from 1, indexes each employee's row, so nr also serves as the Nr.crt. value.
            // The table is built for all three document types.
            var t = doc.AddTable(nrAngajati + 1, 9);
            t.Rows[0].Cells[0].Paragraphs[0].Append("Nr.crt.");
            t.Rows[0].Cells[1].Paragraphs[0].Append("Numele şi prenumele");
            t.Rows[0].Cells[2].Paragraphs[0].Append("CNP");
            t.Rows[0].Cells[3].Paragraphs[0].Append("Nivel de educaţie(ISCED)");
            t.Rows[0].Cells[4].Paragraphs[0].Append("Reşedinţa (urban / rural)");
            t.Rows[0].Cells[5].Paragraphs[0].Append("Salariu de baza brut corespunzator locului de munca ocupat");
            t.Rows[0].Cells[6].Paragraphs[0].Append("Data suspendarii contractului individual de munca*");
            t.Rows[0].Cells[7].Paragraphs[0].Append("Numarul de zile aferente suspendarii contractui individual de munca in perioada starii de urgenta");
            t.Rows[0].Cells[8].Paragraphs[0].Append("Indemnizatia solicitata**");

            int totalSuma = 0;
            foreach (Angajat ng in lista_ang.getAngajatiList(ang.id).Where(s => s.chk == true)) {

                // The first CNP digit decides the birth century: 1 or 2 means 1900s, 5 or 6 means
                // 2000s. Any other digit, or a CNP shorter than 3 characters, leaves the age empty.
                string primaCifraCnp = ng.cnp.Length > 2 ? ng.cnp.Substring(0, 1) : "";

                double sal = 0.0;
                double ind = 0.0;
                // The indemnity is 75% of the gross salary, capped at 4071 and truncated to int.
                // For example, 3000 gives 2250, and 6000 gives 4500, which is capped to 4071. A
                // salary that fails to parse in the current culture leaves ind at 0, so its cell
                // stays empty and nothing is added to totalSuma.
                if (Double.TryParse(ng.salariuBrut, out sal)) {
                    ind = .75 * sal;
                    if (ind > 4071) {
                        ind = 4071;
                    }
                    totalSuma += (int)ind;
                }

                string varsta="";

                if (primaCifraCnp == "1" || primaCifraCnp == "2") {
                    varsta = Convert.ToString(DateTime.Now.Year - 1900 - Convert.ToInt32(ng.cnp.Substring(1, 2)));
                }
                if (primaCifraCnp == "5" || primaCifraCnp == "6") {
                    varsta = Convert.ToString(DateTime.Now.Year - 2000 - Convert.ToInt32(ng.cnp.Substring(1, 2)));
                }

                nr++;

                t.Rows[nr].Cells[0].Paragraphs[0].Append(nr.ToString());
                t.Rows[nr].Cells[1].Paragraphs[0].Append(ng.nume + " " + ng.prenume);
                t.Rows[nr].Cells[2].Paragraphs[0].Append(ng.cnp);
                // Education level, suspension date and day-count columns are written empty, and
                // residence is written as urban for every row.
                t.Rows[nr].Cells[3].Paragraphs[0].Append("");
                t.Rows[nr].Cells[4].Paragraphs[0].Append("urban");
                t.Rows[nr].Cells[5].Paragraphs[0].Append(ng.salariuBrut);
                t.Rows[nr].Cells[6].Paragraphs[0].Append("");
                t.Rows[nr].Cells[7].Paragraphs[0].Append("");
                if (i == 3) {
                    ws.Cells[nr + 1, 1].Value = nr.ToString();
                    ws.Cells[nr + 1, 2].Value = ng.nume + " " + ng.prenume;
                    ws.Cells[nr + 1, 3].Value = ng.cnp;
                    ws.Cells[nr + 1, 4].Value = "";
                    ws.Cells[nr + 1, 5].Value = "urban";
                    ws.Cells[nr + 1, 6].Value = ng.salariuBrut;
                    ws.Cells[nr + 1, 7].Value = "";
                    ws.Cells[nr + 1, 8].Value = "";
                    ws.Cells[nr + 1, 9].Value = "";
                }
                if (ind > 0) {
                    t.Rows[nr].Cells[8].Paragraphs[0].Append(((int)ind).ToString());
                    if (i == 3) {
                        ws.Cells[nr + 1, 9].Value = ((int)ind).ToString();
                    }
                }
                else {
                    t.Rows[nr].Cells[8].Paragraphs[0].Append("");
                }


            }

            // The percentages add up to 100 (5 + 15 + 15 + 10 + 5 × 11).
            float[] widthPercentage = { 5.0f, 15, 15, 10, 11, 11.0f, 11, 11, 11 };
            t.SetWidthsPercentage(widthPercentage);

            // The finished table replaces the {tabel} placeholder, so its position in the document
            // comes from the template.
            doc.ReplaceTextWithObject("{tabel}", t);

            // totalSuma adds the same truncated per-row values that the table shows, so it equals
            // the sum of the indemnity column.
            doc.ReplaceText("{totalSuma}", totalSuma.ToString(), false, RegexOptions.None,
                            null, null, MatchFormattingOptions.SubsetMatch);

            replace = "";
            doc.SaveAs(docPath);
            if (i == 3) {
                // The workbook path is the document's path with docx replaced by xlsx, so the
                // sheet sits next to the list under the same name; the package is disposed once
                // saved.
                exc.SaveAs(new FileInfo(docPath.Replace("docx", "xlsx")));
                exc.Dispose();
            }





            try {
                File.Delete(local_file);
            }
            catch {

            }

        }





    }
}
