// Stand-in for iTextSharp 5's PdfDiv, which iTextSharp.LGPLv2.Core (the served port of the LGPL iTextSharp)
// lacks. This is not iTextSharp's PdfDiv: it is a borderless one-column table that takes the elements added
// to it, one per row, with only the members 002_melnevel uses (eFacturiStatus.xaml.cs, tabArhivare.xaml.cs):
// AddElement and the KeepTogether it inherits. It is compiled into melnevel (see melnevel.csproj).
namespace iTextSharp.text.pdf
{
    public class PdfDiv : PdfPTable
    {
        public PdfDiv() : base(1)
        {
            WidthPercentage = 100;
        }

        public void AddElement(IElement element)
        {
            PdfPTable table = element as PdfPTable;
            PdfPCell cell = table != null ? new PdfPCell(table) : new PdfPCell((Phrase)element);
            cell.Border = Rectangle.NO_BORDER;
            AddCell(cell);
        }
    }
}
