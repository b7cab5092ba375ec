// Stand-in for the QuestPDF library (not served here). It offers only the members that
// AlveTia's PdfReportWriter calls, and lays their text, tiles and tables out top to bottom onto
// real PDF pages through PdfSharpCore: headers and footers on every page, content flowing onto new
// pages, table headers repeated after a page break. It is not the QuestPDF layout engine.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Library-wide settings.</summary>
    public static class Settings
    {
        /// <summary>The licence the program declares it uses; recorded, not checked.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    /// <summary>A place in the layout that holds one element.</summary>
    public interface IContainer
    {
    }

    /// <summary>The document being described: a list of page sets.</summary>
    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> describe);
    }

    /// <summary>Font size, color and weight; unset values fall back to the enclosing style.</summary>
    public sealed class TextStyle
    {
        internal static TextStyle Default { get; } = new() { Size = 10, Color = "#000000", IsBold = false };

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }

        public TextStyle FontSize(float size) => new() { Size = size, Color = Color, IsBold = IsBold };

        public TextStyle FontColor(string color) => new() { Size = Size, Color = color, IsBold = IsBold };

        public TextStyle SemiBold() => new() { Size = Size, Color = Color, IsBold = true };

        /// <summary>This style with its unset values taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent)
            => new() { Size = Size ?? parent.Size, Color = Color ?? parent.Color, IsBold = IsBold ?? parent.IsBold };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }

    public static class PageSizeExtensions
    {
        /// <summary>The same size with the long side across.</summary>
        public static PageSize Landscape(this PageSize size)
            => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }
}
