// Stand-in for Xceed DocX (namespace Xceed.Words.NET), which is not served here. This is not DocX: it holds
// only the members 002_melnevel uses (GenerareSelectie.xaml.cs, Extra.docReplace), written from those callers,
// and does the work with DocumentFormat.OpenXml.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Xceed.Document.NET;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Xceed.Words.NET
{
    public class DocX
    {
        private readonly WordprocessingDocument package;

        private DocX(WordprocessingDocument package)
        {
            this.package = package;
            PageLayout = new PageLayout(package.MainDocumentPart.Document.Body);
        }

        public PageLayout PageLayout { get; private set; }

        // The file is read into memory, so the template on disk is never changed.
        public static DocX Load(string filename)
        {
            var stream = new MemoryStream();
            byte[] bytes = File.ReadAllBytes(filename);
            stream.Write(bytes, 0, bytes.Length);
            stream.Position = 0;
            return new DocX(WordprocessingDocument.Open(stream, true));
        }

        public void SaveAs(string filename)
        {
            using (package.Clone(filename))
            {
            }
        }

        // The search value is taken literally. Word often splits a placeholder across several runs, so each
        // paragraph is searched in the joined text of its runs; the new text takes the formatting of the run
        // where the match starts. The formatting arguments are not supported (the callers pass null).
        public void ReplaceText(string searchValue, string newValue, bool trackChanges = false,
            RegexOptions options = RegexOptions.None, object newFormatting = null, object matchFormatting = null,
            MatchFormattingOptions fo = MatchFormattingOptions.SubsetMatch)
        {
            var regex = new Regex(Regex.Escape(searchValue), options);
            foreach (var root in Roots())
            {
                foreach (var p in root.Descendants<W.Paragraph>().ToList())
                {
                    int from = 0;
                    while ((from = ReplaceNext(p, regex, newValue, from)) >= 0)
                    {
                    }
                }
            }
        }

        // The table takes the place of the first occurrence of the search value; the paragraph that held it
        // is removed when nothing else is left in it.
        public void ReplaceTextWithObject(string searchValue, Table objectToAdd)
        {
            var regex = new Regex(Regex.Escape(searchValue));
            foreach (var root in Roots())
            {
                foreach (var p in root.Descendants<W.Paragraph>().ToList())
                {
                    if (ReplaceNext(p, regex, "", 0) < 0) continue;
                    objectToAdd.SetGrid(TextWidth());
                    p.InsertAfterSelf(objectToAdd.Element);
                    if (p.Parent is W.Body && OwnTexts(p).All(t => t.Text.Length == 0)) p.Remove();
                    return;
                }
            }
        }

        public Table AddTable(int rowCount, int columnCount)
        {
            return new Table(rowCount, columnCount);
        }

        private OpenXmlElement[] Roots()
        {
            var main = package.MainDocumentPart;
            return new OpenXmlElement[] { main.Document }
                .Concat(main.HeaderParts.Select(h => (OpenXmlElement)h.Header))
                .Concat(main.FooterParts.Select(f => (OpenXmlElement)f.Footer))
                .ToArray();
        }

        // Replaces the first match at or after 'from' in the paragraph's joined text; returns the position
        // after the new text, or -1 when there is no match.
        private static int ReplaceNext(W.Paragraph p, Regex regex, string newValue, int from)
        {
            var texts = OwnTexts(p);
            string all = string.Concat(texts.Select(t => t.Text));
            if (from > all.Length) return -1;
            Match m = regex.Match(all, from);
            if (!m.Success || m.Length == 0) return -1;

            int end = m.Index + m.Length;
            int pos = 0;
            bool first = true;
            foreach (var t in texts)
            {
                string s = t.Text;
                int start = pos;
                pos += s.Length;
                if (pos <= m.Index || start >= end) continue;
                string rest = end < pos ? s.Substring(end - start) : "";
                t.Text = first ? s.Substring(0, Math.Max(0, m.Index - start)) + newValue + rest : rest;
                t.Space = SpaceProcessingModeValues.Preserve;
                first = false;
            }
            return m.Index + newValue.Length;
        }

        // The w:t elements of the paragraph itself (not those of a text box paragraph inside it).
        private static W.Text[] OwnTexts(W.Paragraph p)
        {
            return p.Descendants<W.Text>().Where(t => t.Ancestors<W.Paragraph>().First() == p).ToArray();
        }

        // Width between the margins of the last section, in twentieths of a point.
        private int TextWidth()
        {
            var sect = package.MainDocumentPart.Document.Body.Elements<W.SectionProperties>().LastOrDefault();
            var size = sect?.GetFirstChild<W.PageSize>();
            var margin = sect?.GetFirstChild<W.PageMargin>();
            if (size?.Width == null) return 9638;
            int left = margin?.Left != null ? (int)margin.Left.Value : 0;
            int right = margin?.Right != null ? (int)margin.Right.Value : 0;
            return (int)size.Width.Value - left - right;
        }
    }
}
