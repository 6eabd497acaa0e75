// Stand-in for QuestPDF (not served by the package registry): only the members that
// PdfReportGenerator calls, written from those calls. Rendering hands on to MigraDocCore.
namespace QuestPDF
{
    /// <summary>Global settings; the licence type is only recorded.</summary>
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>A slot of the layout that takes one piece of content and its decorations.</summary>
    public interface IContainer { }

    /// <summary>The document being described, which takes pages.</summary>
    public interface IDocumentContainer { }

    /// <summary>Text style; each setter returns a new style and leaves unset values to the style below.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };

        public TextStyle FontColor(string color) => this with { Color = color };

        public TextStyle Bold() => this with { IsBold = true };

        /// <summary>This style's set values laid over <paramref name="below"/>.</summary>
        internal TextStyle Over(TextStyle below) =>
            new() { Size = Size ?? below.Size, Color = Color ?? below.Color, IsBold = IsBold ?? below.IsBold };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Page size in points.</summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }
}
