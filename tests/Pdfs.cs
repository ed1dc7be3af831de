using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace melnevel.Tests
{
    // Builds the PDFs the tests feed to the program: pages of text, optionally with a file attached as
    // the tax authority's PDFs carry the declaration XML.
    static class Pdfs
    {
        public static string Make(string path, int pages, string attachmentName = null, string attachment = null)
        {
            using (var fs = new FileStream(path, FileMode.Create))
            {
                var doc = new iTextSharp.text.Document(PageSize.A4);
                PdfWriter writer = PdfWriter.GetInstance(doc, fs);
                doc.Open();
                for (int i = 0; i < pages; i++)
                {
                    if (i > 0) doc.NewPage();
                    doc.Add(new Paragraph("page " + (i + 1)));
                }
                if (attachmentName != null)
                    writer.AddFileAttachment(PdfFileSpecification.FileEmbedded(writer, attachmentName, attachmentName, Encoding.UTF8.GetBytes(attachment)));
                doc.Close();
            }
            return path;
        }

        public static int Pages(string path)
        {
            var reader = new PdfReader(path);
            try { return reader.NumberOfPages; } finally { reader.Close(); }
        }
    }
}
