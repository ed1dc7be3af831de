// Stand-in for Xceed DocX's Xceed.Document.NET types, which are not served here. This is not DocX: only the
// members 002_melnevel uses (GenerareSelectie.xaml.cs, Extra.docReplace) are here, written from those callers, over
// DocumentFormat.OpenXml elements.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Document.NET
{
    public enum MatchFormattingOptions
    {
        /// <summary>
        /// DocX also has ExactMatch; this stub has only SubsetMatch.
        /// </summary>
        SubsetMatch
    }

    public enum Orientation
    {
        Portrait,
        Landscape
    }

    public class PageLayout
    {
        private readonly W.Body body;

        internal PageLayout(W.Body body)
        {
            this.body = body;
        }

        // Setting the orientation swaps the page width and height of every section where it changes.
        public Orientation Orientation
        {
            // There is no getter in this stub, while DocX's PageLayout.Orientation can also be
            // read.
            set
            {
                foreach (var sect in Sections())
                {
                    var size = sect.GetFirstChild<W.PageSize>();
                    // A section with no page size gets an A4 portrait size, in twentieths of a
                    // point, before its orientation is compared.
                    if (size == null) size = sect.AppendChild(new W.PageSize { Width = 11906U, Height = 16838U });
                    bool landscape = size.Orient != null && size.Orient.Value == W.PageOrientationValues.Landscape;
                    if (landscape == (value == Orientation.Landscape)) continue;
                    var width = size.Width;
                    size.Width = size.Height;
                    size.Height = width;
                    size.Orient = value == Orientation.Landscape ? W.PageOrientationValues.Landscape : W.PageOrientationValues.Portrait;
                }
            }
        }

        private List<W.SectionProperties> Sections()
        {
            var sections = body.Descendants<W.SectionProperties>().ToList();
            if (sections.Count == 0) sections.Add(body.AppendChild(new W.SectionProperties()));
            return sections;
        }
    }

    public class Paragraph
    {
        private readonly W.Paragraph element;

        internal Paragraph(W.Paragraph element)
        {
            this.element = element;
        }

        public Paragraph Append(string text)
        {
            element.AppendChild(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            return this;
        }
    }

    public class Cell
    {
        internal Cell(W.TableCell element)
        {
            Element = element;
            Paragraphs = new ReadOnlyCollection<Paragraph>(
                element.Elements<W.Paragraph>().Select(p => new Paragraph(p)).ToList());
        }

        internal W.TableCell Element { get; private set; }

        public ReadOnlyCollection<Paragraph> Paragraphs { get; private set; }
    }

    public class Row
    {
        internal Row(W.TableRow element)
        {
            Cells = element.Elements<W.TableCell>().Select(c => new Cell(c)).ToList();
        }

        public List<Cell> Cells { get; private set; }
    }

    // A table made by DocX.AddTable: single borders, full text width, equal columns until
    // SetWidthsPercentage is called. It enters the document through DocX.ReplaceTextWithObject.
    public class Table
    {
        private float[] widths;

        internal Table(int rowCount, int columnCount)
        {
            widths = Enumerable.Repeat(100f / columnCount, columnCount).ToArray();
            Element = new W.Table(new W.TableProperties(
                new W.TableWidth { Type = W.TableWidthUnitValues.Pct, Width = "5000" },
                new W.TableBorders(
                    new W.TopBorder { Val = W.BorderValues.Single, Size = 4U },
                    new W.LeftBorder { Val = W.BorderValues.Single, Size = 4U },
                    new W.BottomBorder { Val = W.BorderValues.Single, Size = 4U },
                    new W.RightBorder { Val = W.BorderValues.Single, Size = 4U },
                    new W.InsideHorizontalBorder { Val = W.BorderValues.Single, Size = 4U },
                    new W.InsideVerticalBorder { Val = W.BorderValues.Single, Size = 4U })),
                new W.TableGrid(Enumerable.Range(0, columnCount).Select(i => new W.GridColumn())));
            for (int r = 0; r < rowCount; r++)
            {
                Element.AppendChild(new W.TableRow(Enumerable.Range(0, columnCount).Select(c =>
                    new W.TableCell(new W.TableCellProperties(new W.TableCellWidth()), new W.Paragraph()))));
            }
            Rows = Element.Elements<W.TableRow>().Select(r => new Row(r)).ToList();
            SetWidthsPercentage(widths);
        }

        internal W.Table Element { get; private set; }

        public List<Row> Rows { get; private set; }

        public void SetWidthsPercentage(float[] widthsPercentage)
        {
            widths = widthsPercentage;
            foreach (var row in Rows)
            {
                for (int c = 0; c < row.Cells.Count && c < widths.Length; c++)
                {
                    var width = row.Cells[c].Element.TableCellProperties.TableCellWidth;
                    width.Type = W.TableWidthUnitValues.Pct;
                    width.Width = ((int)(widths[c] * 50)).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        // The grid columns in twentieths of a point, for the text width of the page the table goes on.
        internal void SetGrid(int textWidth)
        {
            var columns = Element.GetFirstChild<W.TableGrid>().Elements<W.GridColumn>().ToList();
            for (int c = 0; c < columns.Count && c < widths.Length; c++)
            {
                columns[c].Width = ((int)(textWidth * widths[c] / 100)).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
