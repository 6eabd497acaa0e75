// Stand-in for QuestPDF (not served by the package registry): the fluent layout API that
// PdfReportGenerator calls. It records a tree of containers; PdfRenderer lays it out.
using ParagraphAlignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>A described document; GeneratePdf lays it out and writes the PDF.</summary>
    public sealed class Document : IDocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void GeneratePdf(string filePath) => PdfRenderer.Save(Pages, filePath);
    }

    public static class DocumentExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((Document)document).Pages.Add(page);
        }
    }

    /// <summary>Page set-up with header, content and footer; content flows over as many pages as it needs.</summary>
    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float VerticalMargin { get; private set; }
        internal float HorizontalMargin { get; private set; }
        internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
        internal bool RightToLeft { get; private set; }
        internal Container HeaderContainer { get; } = new();
        internal Container ContentContainer { get; } = new();
        internal Container FooterContainer { get; } = new();

        public void Size(PageSize size) => PageSize = size;

        public void MarginVertical(float value) => VerticalMargin = value;

        public void MarginHorizontal(float value) => HorizontalMargin = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

        public void ContentFromRightToLeft() => RightToLeft = true;

        public IContainer Header() => HeaderContainer;

        public IContainer Content() => ContentContainer;

        public IContainer Footer() => FooterContainer;
    }

    /// <summary>
    /// One slot of the layout: background, border and padding around one piece of content.
    /// Padding given before a background or border lies outside them (a margin), after them inside.
    /// </summary>
    internal sealed class Container : IContainer
    {
        public string? Background;
        public string BorderColor = Colors.Black;
        public readonly float[] Border = new float[4];   // left, top, right, bottom
        public readonly float[] Margin = new float[4];   // padding outside background and border
        public readonly float[] Padding = new float[4];  // padding inside background and border
        public ParagraphAlignment? Align;
        public bool Middle;
        public object? Content;

        public Container Pad(float left, float top, float right, float bottom)
        {
            var sides = Background != null || Border.Any(b => b > 0) ? Padding : Margin;
            sides[0] += left; sides[1] += top; sides[2] += right; sides[3] += bottom;
            return this;
        }

        public T Set<T>(T content) where T : notnull
        {
            // A second call on the same container replaces its content here, whereas QuestPDF
            // throws when a single-child container is given another child.
            Content = content;
            return content;
        }
    }

    public sealed class ColumnDescriptor
    {
        internal List<Container> Items { get; } = new();

        public IContainer Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal List<(Container Container, float Size, bool Constant)> Items { get; } = new();

        public IContainer RelativeItem(float size = 1) => Add(size, false);

        public IContainer ConstantItem(float size) => Add(size, true);

        private IContainer Add(float size, bool constant)
        {
            var item = new Container();
            Items.Add((item, size, constant));
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal TableColumnsDefinitionDescriptor Columns { get; } = new();
        internal TableCellDescriptor HeaderCells { get; } = new();
        internal TableCellDescriptor Cells { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

        public IContainer Cell() => Cells.Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<(float Size, bool Constant)> Columns { get; } = new();

        public void ConstantColumn(float width) => Columns.Add((width, true));

        public void RelativeColumn(float size = 1) => Columns.Add((size, false));
    }

    /// <summary>Cells filled left to right, wrapping to a new row after the last column.</summary>
    public sealed class TableCellDescriptor
    {
        internal List<Container> Items { get; } = new();

        public IContainer Cell()
        {
            var cell = new Container();
            Items.Add(cell);
            return cell;
        }
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class Span
    {
        public string Text = string.Empty;
        public SpanKind Kind;
        public TextStyle Style = TextStyle.Default;
    }

    public sealed class TextDescriptor
    {
        internal List<Span> Spans { get; } = new();

        public TextSpanDescriptor Span(string? text) => Add(text ?? string.Empty, SpanKind.Text);

        public TextSpanDescriptor CurrentPageNumber() => Add(string.Empty, SpanKind.PageNumber);

        public TextSpanDescriptor TotalPages() => Add(string.Empty, SpanKind.TotalPages);

        private TextSpanDescriptor Add(string text, SpanKind kind)
        {
            var span = new Span { Text = text, Kind = kind };
            Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public sealed class TextSpanDescriptor
    {
        private readonly Span _span;

        internal TextSpanDescriptor(Span span) => _span = span;

        public TextSpanDescriptor FontSize(float value) => Change(_span.Style.FontSize(value));

        public TextSpanDescriptor FontColor(string color) => Change(_span.Style.FontColor(color));

        public TextSpanDescriptor Bold() => Change(_span.Style.Bold());

        public TextSpanDescriptor Style(TextStyle style) => Change(style.Over(_span.Style));

        private TextSpanDescriptor Change(TextStyle style)
        {
            _span.Style = style;
            return this;
        }
    }

    public sealed class LineDescriptor
    {
        internal float Thickness { get; init; }
        internal string Color { get; private set; } = Colors.Black;

        public LineDescriptor LineColor(string color)
        {
            Color = color;
            return this;
        }
    }

    /// <summary>
    /// FitArea leaves the descriptor unchanged in this stub, and the renderer scales every image to
    /// its slot's width; QuestPDF's FitArea instead fits the image within both the width and the
    /// height available.
    /// </summary>
    public sealed class ImageDescriptor
    {
        internal byte[] Bytes { get; init; } = Array.Empty<byte>();

        /// <summary>Scale the image to the width of its slot, keeping its aspect ratio.</summary>
        public ImageDescriptor FitArea() => this;
    }

    public static class ContainerExtensions
    {
        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(C(container).Set(new ColumnDescriptor()));

        public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(C(container).Set(new RowDescriptor()));

        public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(C(container).Set(new TableDescriptor()));

        public static TextSpanDescriptor Text(this IContainer container, string? text) => C(container).Set(new TextDescriptor()).Span(text);

        public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(C(container).Set(new TextDescriptor()));

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => C(container).Set(new LineDescriptor { Thickness = thickness });

        public static ImageDescriptor Image(this IContainer container, byte[] imageData) => C(container).Set(new ImageDescriptor { Bytes = imageData });

        public static IContainer Background(this IContainer container, string color)
        {
            C(container).Background = color;
            return container;
        }

        public static IContainer Border(this IContainer container, float width) => SetBorder(container, width, width, width, width);

        public static IContainer BorderTop(this IContainer container, float width) => SetBorder(container, 0, width, 0, 0);

        public static IContainer BorderColor(this IContainer container, string color)
        {
            C(container).BorderColor = color;
            return container;
        }

        public static IContainer Padding(this IContainer container, float value) => C(container).Pad(value, value, value, value);

        public static IContainer PaddingVertical(this IContainer container, float value) => C(container).Pad(0, value, 0, value);

        public static IContainer PaddingHorizontal(this IContainer container, float value) => C(container).Pad(value, 0, value, 0);

        public static IContainer PaddingTop(this IContainer container, float value) => C(container).Pad(0, value, 0, 0);

        public static IContainer PaddingRight(this IContainer container, float value) => C(container).Pad(0, 0, value, 0);

        public static IContainer AlignRight(this IContainer container) => SetAlign(container, ParagraphAlignment.Right);

        public static IContainer AlignCenter(this IContainer container) => SetAlign(container, ParagraphAlignment.Center);

        public static IContainer AlignMiddle(this IContainer container)
        {
            C(container).Middle = true;
            return container;
        }

        private static IContainer SetAlign(IContainer container, ParagraphAlignment alignment)
        {
            C(container).Align = alignment;
            return container;
        }

        private static IContainer SetBorder(IContainer container, float left, float top, float right, float bottom)
        {
            var border = C(container).Border;
            border[0] = Math.Max(border[0], left); border[1] = Math.Max(border[1], top);
            border[2] = Math.Max(border[2], right); border[3] = Math.Max(border[3], bottom);
            return container;
        }

        private static Container C(IContainer container) => (Container)container;
    }
}
