/*
 * Tests parsing and data logic one piece at a time: certificate subject names split by getCertCN,
 * UBL invoices read by DocumentEFactura, and issuer and receiver CUIs taken from the details text
 * of ANAF responses. It also covers SPV message JSON, filling a Word template through
 * Extra.docReplace, and the employees database LAngajati. Tests that touch files use unique temp
 * names or the working folder's debug.log and delete what they make. The database test uses a
 * random employer id and removes its own rows at the end.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace melnevel.Tests
{
    // Certificates at login, e-Factura invoices and ANAF message details, HR documents and the employees
    // database.
    public class LogicTests
    {
        [Fact]
        public void Certificate_name_keeps_a_quoted_value_with_a_comma()
        {
            // The O value holds a comma inside quotes, so the split has to respect quoting. CN
            // appears twice and the first one is expected to win.
            var dn = Extra.getCertCN("CN=Ion Popescu, SERIALNUMBER=2.16.642, O=\"FIRMA, SRL\", C=RO, CN=Second");

            Assert.Equal("Ion Popescu", dn["CN"]);
            Assert.Equal("FIRMA, SRL", dn["O"]);
            Assert.Equal("RO", dn["C"]);
            // Null input gives an empty map rather than throwing.
            Assert.Empty(Extra.getCertCN(null));
        }

        /// <summary>
        /// A minimal CIUS-RO invoice. The number carries "/" and "#". The supplier's CUI sits under
        /// PartyTaxScheme with an "RO" prefix. The customer's only CompanyID sits under
        /// PartyLegalEntity with a lowercase "ro".
        /// </summary>
        const string Ubl = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
            "<cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:efactura.mfinante.ro:CIUS-RO:1.0.1</cbc:CustomizationID>" +
            "<cbc:ID>FCT/0042#</cbc:ID><cbc:IssueDate>2024-03-15</cbc:IssueDate>" +
            "<cac:AccountingSupplierParty><cac:Party>" +
            "<cac:PartyTaxScheme><cbc:CompanyID>RO111</cbc:CompanyID></cac:PartyTaxScheme>" +
            "<cac:PartyLegalEntity><cbc:RegistrationName>FURNIZOR SRL</cbc:RegistrationName><cbc:CompanyID>J40/1/2020</cbc:CompanyID></cac:PartyLegalEntity>" +
            "</cac:Party></cac:AccountingSupplierParty>" +
            "<cac:AccountingCustomerParty><cac:Party>" +
            "<cac:PartyLegalEntity><cbc:RegistrationName>CLIENT SA</cbc:RegistrationName><cbc:CompanyID>ro222</cbc:CompanyID></cac:PartyLegalEntity>" +
            "</cac:Party></cac:AccountingCustomerParty></Invoice>";

        [Fact]
        public void Ubl_invoice_gives_number_period_and_both_parties()
        {
            var f = new DocumentEFactura();
            f.loadDataFromXml(Ubl, true);

            // "/" and "#" are dropped from the number: FCT/0042# becomes FCT0042.
            Assert.Equal("FCT0042", f.nrFact);
            // Year and month come from IssueDate 2024-03-15, with the month kept as two digits.
            Assert.Equal("2024", f.anFact);
            Assert.Equal("03", f.lunaFact);
            // The supplier's CUI is taken from PartyTaxScheme, not from the other CompanyID under
            // PartyLegalEntity. Both CUIs lose their prefix, "RO111" and "ro222" alike, so the
            // prefix check ignores case.
            Assert.Equal("111", f.cifEmitent);
            Assert.Equal("FURNIZOR SRL", f.numeEmitent);
            Assert.Equal("222", f.cifBeneficiar);
            Assert.Equal("CLIENT SA", f.numeBeneficiar);
        }

        [Fact]
        public void Other_ubl_document_is_logged_not_thrown()
        {
            // A UBL document whose root is CreditNote rather than Invoice.
            string credit = "<CreditNote xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2\"><ID>1</ID></CreditNote>";
            var f = new DocumentEFactura();
            // debug.log in the working folder is deleted first, so the assertion can only see what
            // this call writes.
            File.Delete("debug.log");

            // No exception may escape; the test passes only if the call returns and leaves its
            // entry in the log.
            f.loadDataFromXml(credit, true);

            Assert.Contains("efactura loadDataFromXml", File.ReadAllText("debug.log"));
        }

        [Fact]
        public void Anaf_message_details_give_issuer_and_receiver()
        {
            // Two wordings of the details text. In the second, with no emitent or beneficiar
            // labels, the first cif is the issuer and the one after "in numele" is the receiver.
            var direct = new rspAnafEFactura { detalii = "Factura cu id_incarcare=5001 emisa de cif_emitent=111 pentru cif_beneficiar=222" };
            var onBehalf = new rspAnafEFactura { detalii = "Erori de validare identificate la factura transmisa de cif=333 in numele cif=444" };

            // Both CUIs are read from detalii alone, since no other field is set.
            Assert.Equal("111", direct.cifEmitent);
            Assert.Equal("222", direct.cifBeneficiar);
            Assert.Equal("333", onBehalf.cifEmitent);
            Assert.Equal("444", onBehalf.cifBeneficiar);
        }

        [Fact]
        public void Spv_message_without_details_is_read()
        {
            // A null detalii must deserialize without error.
            var d = Newtonsoft.Json.JsonConvert.DeserializeObject<DocumentSPV>("{\"id\":7,\"cif\":\"123\",\"detalii\":null}");

            Assert.Equal(7, d.id);
            Assert.Null(d.detalii);
            // bkgColor is absent from the JSON, so it keeps its default of 0.
            Assert.Equal(0, d.bkgColor);
        }

        [Fact]
        public void Hr_template_placeholders_are_filled_with_dates_as_day_month_year()
        {
            // A GUID keeps parallel runs from clashing; the output file goes next to the template
            // with the extension .out.docx.
            string template = Path.Combine(Path.GetTempPath(), "tpl_" + Guid.NewGuid().ToString("N") + ".docx");
            string output = Path.ChangeExtension(template, ".out.docx");
            try
            {
                using (var w = WordprocessingDocument.Create(template, WordprocessingDocumentType.Document))
                {
                    // Each placeholder sits whole in one Text run. The template is built with
                    // OpenXML so its exact layout is known.
                    w.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body(
                        new Paragraph(new Run(new Text("Angajator: {Angajator.denumire}"))),
                        new Paragraph(new Run(new Text("Salariat {Angajat.nume} din {Angajat.dataContract}, contract {Angajat.nrContract}")))));
                }

                var doc = Xceed.Words.NET.DocX.Load(template);
                // Only nume and dataContract are set on the employee; nrContract is left unset to
                // show what a blank field becomes.
                Extra.docReplace(doc, new Angajat { nume = "Ionescu", dataContract = new DateTime(2024, 2, 1) }, new Angajator { denumire = "FIRMA SRL" });
                doc.SaveAs(output);

                string text;
                using (var r = WordprocessingDocument.Open(output, false))
                    text = string.Join("\n", r.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText));
                // 1 February 2024 is written as 01.02.2024, and the unset contract number becomes
                // a row of dots, not an empty string. Paragraphs are joined with "\n" so each one
                // is compared whole.
                Assert.Equal("Angajator: FIRMA SRL\nSalariat Ionescu din 01.02.2024, contract ..............", text);
            }
            finally
            {
                File.Delete(template);
                File.Delete(output);
            }
        }

        [Fact]
        public void Employees_of_one_employer_keep_their_ticks_between_calls()
        {
            using (var db = new LAngajati())
            {
                // The upper bound is exclusive, so ids run from 100000 to 899999, away from small
                // real ids; the rows are removed at the end.
                int emp = new Random().Next(100000, 900000);
                db.Angajati.Add(new Angajat { angajator_id = emp, nume = "A" });
                db.Angajati.Add(new Angajat { angajator_id = emp, nume = "B" });
                // A row for the next employer id, emp + 1, must not appear in emp's list.
                db.Angajati.Add(new Angajat { angajator_id = emp + 1, nume = "C" });
                db.SaveChanges();

                // The tick is set only in memory, with no SaveChanges, so the second call must
                // return objects that still carry it.
                db.getAngajatiList(emp).First(a => a.nume == "B").chk = true;
                var again = db.getAngajatiList(emp);

                Assert.Equal(new[] { "A", "B" }, again.Select(a => a.nume).OrderBy(n => n));
                Assert.True(again.First(a => a.nume == "B").chk);
                // Local holds the entities this context tracks, including the three added, so
                // cleanup needs no query; rows for both ids go.
                db.Angajati.RemoveRange(db.Angajati.Local.Where(a => a.angajator_id == emp || a.angajator_id == emp + 1).ToList());
                db.SaveChanges();
            }
        }
    }
}
