// Stand-in for QuestPDF (not served by the package registry): lays the recorded containers
// out as MigraDocCore paragraphs and tables, which MigraDocCore pages and writes as PDF.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Utils;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;

namespace QuestPDF.Fluent
{
    internal sealed class PdfRenderer
    {
        // Fonts from Debian's fonts-dejavu-core (Latin, Arabic) and fonts-ipafont-gothic (Japanese)
        private const string TextFont = "DejaVu Sans";
        private const string CjkFont = "IPAGothic";

        private readonly PageDescriptor _page;

        private PdfRenderer(PageDescriptor page) => _page = page;

        private double ContentWidth => _page.PageSize.Width - 2 * _page.HorizontalMargin;

        public static void Save(IEnumerable<PageDescriptor> pages, string path)
        {
            var document = NewDocument();
            foreach (var page in pages)
                new PdfRenderer(page).AddSection(document);

            var renderer = new PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(path);
        }

        private static MigraDocCore.DocumentObjectModel.Document NewDocument()
        {
            var document = new MigraDocCore.DocumentObjectModel.Document();
            document.Styles[StyleNames.Normal].Font.Name = TextFont;
            return document;
        }

        /// <summary>One section per page set-up; header and footer repeat on every page it fills.</summary>
        private void AddSection(MigraDocCore.DocumentObjectModel.Document document)
        {
            var section = NewSection(document, Measure(_page.HeaderContainer), Measure(_page.FooterContainer));
            RenderBlock(_page.HeaderContainer, section.Headers.Primary.Elements, ContentWidth, null);
            RenderBlock(_page.ContentContainer, section.Elements, ContentWidth, null);
            RenderBlock(_page.FooterContainer, section.Footers.Primary.Elements, ContentWidth, null);
        }

        private Section NewSection(MigraDocCore.DocumentObjectModel.Document document, double headerHeight, double footerHeight)
        {
            var section = document.AddSection();
            var setup = section.PageSetup = document.DefaultPageSetup.Clone();
            setup.PageWidth = Unit.FromPoint(_page.PageSize.Width);
            setup.PageHeight = Unit.FromPoint(_page.PageSize.Height);
            setup.LeftMargin = setup.RightMargin = Unit.FromPoint(_page.HorizontalMargin);
            setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(_page.VerticalMargin);
            // The header and footer are measured once per page set-up, from a trial layout on a
            // first page, and that height is kept free on every page of the section; QuestPDF lays
            // them out again on each page, so a header whose height varies from page to page is
            // not followed here.
            setup.TopMargin = Unit.FromPoint(_page.VerticalMargin + headerHeight);
            setup.BottomMargin = Unit.FromPoint(_page.VerticalMargin + footerHeight);
            return section;
        }

        /// <summary>Height of a header or footer, taken from a trial layout of it as page content.</summary>
        private double Measure(Container container)
        {
            var document = NewDocument();
            RenderBlock(container, NewSection(document, 0, 0).Elements, ContentWidth, null);
            var renderer = new DocumentRenderer(document);
            renderer.PrepareDocument();
            var areas = renderer.GetRenderInfoFromPage(1).Select(info => info.LayoutInfo.ContentArea).ToList();
            return areas.Count == 0 ? 0 : areas.Max(a => a.Y.Point + a.Height.Point) - areas.Min(a => a.Y.Point);
        }

        /// <summary>A container in the flow of a page or column: margins as space, a decorated box as a one-cell table.</summary>
        private void RenderBlock(Container container, DocumentElements target, double width, ParagraphAlignment? align)
        {
            var margin = container.Margin;
            if (margin[1] > 0) Spacer(target, margin[1]);
            width -= margin[0] + margin[2];
            if (container.Background != null || container.Border.Any(b => b > 0) || container.Padding.Any(p => p > 0))
            {
                var table = NewTable(target);
                table.Rows.LeftIndent = Unit.FromPoint(_page.RightToLeft ? margin[2] : margin[0]);
                table.AddColumn(Unit.FromPoint(width));
                RenderCell(container, table.AddRow().Cells[0], width, align, false);
            }
            else
            {
                RenderContent(container, target, width, align);
            }
            if (margin[3] > 0) Spacer(target, margin[3]);
        }

        /// <summary>A container that fills a table cell: its margins and paddings become the cell's.</summary>
        private void RenderCell(Container container, Cell cell, double width, ParagraphAlignment? align, bool withMargin = true)
        {
            var inset = container.Padding.Select((p, i) => p + (withMargin ? container.Margin[i] : 0)).ToArray();
            if (_page.RightToLeft) (inset[0], inset[2]) = (inset[2], inset[0]);
            cell.Column.LeftPadding = Unit.FromPoint(Math.Max(cell.Column.LeftPadding.Point, inset[0]));
            cell.Column.RightPadding = Unit.FromPoint(Math.Max(cell.Column.RightPadding.Point, inset[2]));
            cell.Row.TopPadding = Unit.FromPoint(Math.Max(cell.Row.TopPadding.Point, inset[1]));
            cell.Row.BottomPadding = Unit.FromPoint(Math.Max(cell.Row.BottomPadding.Point, inset[3]));
            if (container.Background != null) cell.Shading.Color = ToColor(container.Background);
            if (container.Middle) cell.VerticalAlignment = VerticalAlignment.Center;
            var sides = new[] { cell.Borders.Left, cell.Borders.Top, cell.Borders.Right, cell.Borders.Bottom };
            for (int i = 0; i < 4; i++)
            {
                if (container.Border[i] <= 0) continue;
                sides[i].Width = Unit.FromPoint(container.Border[i]);
                sides[i].Color = ToColor(container.BorderColor);
            }
            RenderContent(container, cell.Elements, width - inset[0] - inset[2], align);
        }

        private void RenderContent(Container container, DocumentElements target, double width, ParagraphAlignment? align)
        {
            align = container.Align ?? align;
            switch (container.Content)
            {
                case ColumnDescriptor column:
                    foreach (var item in column.Items) RenderBlock(item, target, width, align);
                    break;
                case RowDescriptor row:
                    var items = row.Items.Select(i => (i.Size, i.Constant)).ToList();
                    var rowTable = NewTable(target, items, width, out var rowWidths);
                    var cells = rowTable.AddRow().Cells;
                    for (int i = 0; i < row.Items.Count; i++)
                    {
                        var column = _page.RightToLeft ? row.Items.Count - 1 - i : i;
                        RenderCell(row.Items[i].Container, cells[column], rowWidths[column], align);
                    }
                    break;
                case TableDescriptor table:
                    var grid = NewTable(target, table.Columns.Columns, width, out var widths);
                    AddRows(grid, table.HeaderCells.Items, widths, align, true);
                    AddRows(grid, table.Cells.Items, widths, align, false);
                    break;
                case TextDescriptor text:
                    RenderText(text, target.AddParagraph(), align);
                    break;
                case LineDescriptor line:
                    var rule = target.AddParagraph();
                    rule.Format.LineSpacingRule = LineSpacingRule.Exactly;
                    rule.Format.LineSpacing = Unit.FromPoint(1);
                    rule.Format.Borders.Bottom.Width = Unit.FromPoint(line.Thickness);
                    rule.Format.Borders.Bottom.Color = ToColor(line.Color);
                    break;
                case ImageDescriptor image:
                    ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
                    var picture = target.AddImage(ImageSource.FromBinary("image", () => image.Bytes));
                    picture.Width = Unit.FromPoint(width);
                    picture.LockAspectRatio = true;
                    break;
            }
        }

        /// <summary>Cells in rows of the table's column count; header rows repeat on each page.</summary>
        private void AddRows(Table table, List<Container> cells, double[] widths, ParagraphAlignment? align, bool heading)
        {
            var count = widths.Length;
            for (int i = 0; i < cells.Count; i += count)
            {
                var row = table.AddRow();
                row.HeadingFormat = heading;
                for (int j = 0; j < count && i + j < cells.Count; j++)
                {
                    var column = _page.RightToLeft ? count - 1 - j : j;
                    RenderCell(cells[i + j], row.Cells[column], widths[column], align);
                }
            }
        }

        private void RenderText(TextDescriptor text, Paragraph paragraph, ParagraphAlignment? align)
        {
            paragraph.Format.Alignment = align ?? (_page.RightToLeft ? ParagraphAlignment.Right : ParagraphAlignment.Left);
            // An empty line is as high as the text style given to it
            paragraph.Format.Font.Size = Unit.FromPoint(text.Spans.Select(s => s.Style.Over(_page.TextStyle).Size ?? 12).DefaultIfEmpty(12).Max());
            foreach (var span in text.Spans)
            {
                var style = span.Style.Over(_page.TextStyle);
                var formatted = paragraph.AddFormattedText();
                if (span.Kind == SpanKind.PageNumber) formatted.AddPageField();
                else if (span.Kind == SpanKind.TotalPages) formatted.AddNumPagesField();
                else if (span.Text.Length > 0) formatted.AddText(span.Text);
                formatted.Font.Name = span.Text.Any(IsCjk) ? CjkFont : TextFont;
                formatted.Font.Size = Unit.FromPoint(style.Size ?? 12);
                formatted.Font.Bold = style.IsBold ?? false;
                formatted.Font.Color = ToColor(style.Color ?? Helpers.Colors.Black);
            }
        }

        private static Table NewTable(DocumentElements target)
        {
            var table = target.AddTable();
            table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = Unit.FromPoint(0);
            return table;
        }

        /// <summary>Table with constant columns at their width and relative ones sharing the rest; right to left when asked.</summary>
        private Table NewTable(DocumentElements target, List<(float Size, bool Constant)> columns, double width, out double[] widths)
        {
            var table = NewTable(target);
            var fixedWidth = columns.Where(c => c.Constant).Sum(c => c.Size);
            var relativeTotal = columns.Where(c => !c.Constant).Sum(c => c.Size);
            var ordered = _page.RightToLeft ? columns.AsEnumerable().Reverse() : columns;
            widths = ordered.Select(c => Math.Max(1, c.Constant ? c.Size : (width - fixedWidth) * c.Size / relativeTotal)).ToArray();
            foreach (var w in widths) table.AddColumn(Unit.FromPoint(w));
            return table;
        }

        private static void Spacer(DocumentElements target, double height)
        {
            var spacer = target.AddParagraph();
            spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
            spacer.Format.LineSpacing = Unit.FromPoint(height);
        }

        private static bool IsCjk(char c) => c is >= '\u3000' and <= '\u9FFF' or >= '\uFF00' and <= '\uFFEF';

        private static Color ToColor(string hex)
        {
            var rgb = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }
}
