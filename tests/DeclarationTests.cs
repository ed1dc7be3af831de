/*
 * Each test builds its input PDFs or XML in its own temporary folder and checks what the static
 * Extra methods and ListaSPV.printSelected produce from them. xUnit creates a new instance of the
 * class for every test, so the constructor and Dispose give each test a fresh folder and remove it
 * afterwards. Extra.rapoartePath, Extra.spvPath and Extra.cuiNuiInfo are static, so a test that
 * depends on them sets them itself rather than relying on another test. The D100 constant is the
 * declaration shared by the reading and payment-order tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace melnevel.Tests
{
    // Reading a declaration out of a signed PDF (signing, filing, D100 generation), the payment orders
    // made from it and the merged print file.
    // Both classes swap Extra.cuiNuiInfo, so they never run side by side.
    [Collection("Extra.cuiNuiInfo")]
    public class DeclarationTests : IDisposable
    {
        /// <summary>
        /// There are three obligations: 602 and 604 have a nonzero suma_plata, and 610 has zero.
        /// Only 602 carries nr_evid, and the payment-order test relies on both facts.
        /// </summary>
        const string D100 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<declaratie100 xmlns=\"mfp:anaf:dgti:d100:declaratie:v3\" luna=\"3\" an=\"2024\" cui=\"RO12345678\" den=\"FIRMA TEST SRL\"" +
            " nume_declar=\"Pop\" prenume_declar=\"Ana\" functie_declar=\"Admin\" adresa=\"Str. A\" telefon=\"0700\" fax=\"\" mail=\"a@b.ro\">" +
            "<obligatie cod_oblig=\"602\" cod_bugetar=\"20470101XX\" nr_evid=\"10602010324250424000047\" suma_dat=\"150\" suma_plata=\"150\"/>" +
            "<obligatie cod_oblig=\"604\" cod_bugetar=\"20470101YY\" suma_dat=\"90\" suma_plata=\"90\"/>" +
            "<obligatie cod_oblig=\"610\" cod_bugetar=\"20470101ZZ\" suma_dat=\"0\" suma_plata=\"0\"/>" +
            "</declaratie100>";

        readonly string dir = Path.Combine(Path.GetTempPath(), "decl_" + Guid.NewGuid().ToString("N"));

        public DeclarationTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Errors while deleting are ignored, so cleanup never turns a passed test into a
            // failure.
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void Xml_attached_to_pdf_fills_the_document()
        {
            string pdf = Pdfs.Make(Path.Combine(dir, "d100_semnat.pdf"), 1, "D100.xml", D100);

            string xml = Extra.getXmlFromPdf(pdf, "");
            var d = new Document();
            bool ok = Extra.getXmlFromDoc(d, "", xml);

            Assert.Contains("declaratie100", xml);
            Assert.True(ok);
            Assert.Equal("D100", d.tip);
            Assert.Equal("12345678", d.cui);
            Assert.Equal("FIRMA TEST SRL", d.denumire);
            Assert.Equal("3", d.luna);
            Assert.Equal("2024", d.an);
            Assert.Equal("Pop", d.nume_declar);
            Assert.True(d.hasd100suma > 0);
            Assert.Equal(1, d.hasd604cod);
        }

        [Fact]
        public void Xml_file_given_by_full_path_is_read()
        {
            string file = Path.Combine(dir, "D100.xml");
            File.WriteAllText(file, D100);
            var d = new Document();

            // Here the XML is read from the file path and the third argument is null, the reverse
            // of the previous test.
            Assert.True(Extra.getXmlFromDoc(d, file, null));
            Assert.Equal("D100", d.tip);
        }

        [Fact]
        public void Pdf_without_xml_and_xml_that_is_no_declaration_set_the_error()
        {
            string pdf = Pdfs.Make(Path.Combine(dir, "plain.pdf"), 1);
            Assert.Null(Extra.getXmlFromPdf(pdf, ""));

            // GD100 passes what getXmlFromPdf returned; with nothing there is nothing to read
            var none = new Document { cale = dir };
            Assert.False(Extra.getXmlFromDoc(none, "", Extra.getXmlFromPdf(pdf, "")));
            Assert.NotEqual("", none.stare);
            Assert.NotEqual("", none.eroare_detalii);

            var other = new Document();
            // Well-formed XML that is not a declaration is also rejected and fills both error
            // fields.
            Assert.False(Extra.getXmlFromDoc(other, "", "<factura numar=\"1\"/>"));
            Assert.NotEqual("", other.stare);
            Assert.NotEqual("", other.eroare_detalii);
        }

        [Fact]
        public void Payment_orders_one_per_obligation_to_pay_and_rows_appended_to_the_summary()
        {
            string pdf = Pdfs.Make(Path.Combine(dir, "d100.pdf"), 1, "D100.xml", D100);
            string op = Path.Combine(dir, "OP");
            Directory.CreateDirectory(op);
            string csv = Path.Combine(op, "centralizator.csv");

            // The same CSV is used on both calls. Two orders are expected each time, one for 602
            // and one for 604 but none for the zero-amount 610, so 2 + 2 = 4 rows for the CUI show
            // that the second call appends rather than rewrites.
            List<string> first = Extra.genereazaOP(pdf, op, "", csv);
            List<string> second = Extra.genereazaOP(pdf, op, "", csv);

            Assert.Equal(2, first.Count);
            Assert.All(first, f => Assert.True(Pdfs.Pages(f) >= 1));
            string[] rows = File.ReadAllLines(csv).Where(l => l.Contains("12345678")).ToArray();
            Assert.Equal(4, rows.Length);
            // The amount is written with two decimals (150 becomes "150.00"), and the evidence
            // number appears in the 602 row.
            Assert.Contains(rows, r => r.Contains("602") && r.Contains("150.00") && r.Contains("10602010324250424000047"));
            Assert.Contains(rows, r => r.Contains("604") && r.Contains("90.00"));
            Assert.Equal(2, second.Count);
        }

        [Fact]
        public void Print_merges_existing_pdfs_into_one_report_and_skips_missing_ones()
        {
            Extra.rapoartePath = Path.Combine(dir, "9.Rapoarte");
            string a = Pdfs.Make(Path.Combine(dir, "a.pdf"), 1);
            string b = Pdfs.Make(Path.Combine(dir, "b.pdf"), 2);

            // The expected count is 1 page from a plus 2 from b = 3, with the missing file
            // skipped; the "_D" suffix ends the merged file name.
            string merged = Extra.printPdf(new List<Tuple<string, string>> {
                Tuple.Create(a, ""), Tuple.Create(Path.Combine(dir, "missing.pdf"), ""), Tuple.Create(b, "FIRMA D100 032024") }, "_D");

            Assert.StartsWith(Extra.rapoartePath, merged);
            Assert.EndsWith("_D.pdf", merged);
            Assert.Equal(3, Pdfs.Pages(merged));
            // When none of the listed files exist, or the list is empty, printPdf returns ""
            // instead of a path.
            Assert.Equal("", Extra.printPdf(new List<Tuple<string, string>> { Tuple.Create(Path.Combine(dir, "missing.pdf"), "") }, "_R"));
            Assert.Equal("", Extra.printPdf(new List<Tuple<string, string>>(), ""));
        }

        [Fact]
        public void Printing_checked_spv_answers_finds_the_file_where_the_download_saved_it()
        {
            // The static value is saved here and restored in finally, because the other class in
            // the same collection also swaps it.
            Extra.CuiNuiInfo old = Extra.cuiNuiInfo;
            try
            {
                Extra.cuiNuiInfo = new Extra.CuiNuiInfo();
                Extra.cuiNuiInfo.cuiInfo["998877"] = new Extra.CuiInfo { denumire = "ALFA SRL" };
                Extra.spvPath = Path.Combine(dir, "8.Spv");
                Extra.rapoartePath = Path.Combine(dir, "9.Rapoarte");
                Directory.CreateDirectory(Path.Combine(Extra.spvPath, "ALFA_998877"));
                // The name joins the folder name, the tip_cerere and data_creare written as
                // 01.02.2024 10.20.30, matching the entry added below. The 2-page count asserted
                // after printing shows this file was the one printed.
                Pdfs.Make(Path.Combine(Extra.spvPath, "ALFA_998877", "ALFA_998877_Vector fiscal_01.02.2024 10.20.30.pdf"), 2);
                var l = new ListaSPV();
                l.Add(new DocumentSPV("998877") { cui = "998877", tip = "RASPUNS SOLICITARE", tip_cerere = "Vector fiscal", data_creare = new DateTime(2024, 2, 1, 10, 20, 30), descarcat = 1, chk = true });

                l.printSelected(true);

                Assert.Equal(2, Pdfs.Pages(l.printFile));
            }
            finally
            {
                Extra.cuiNuiInfo = old;
            }
        }
    }
}
