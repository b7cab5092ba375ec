/*
 * Imitates QuestPDF's fluent document API by turning the describe callbacks into a tree of slots
 * and layout elements. A document's page sets are kept in a list, and GeneratePdf hands that list
 * to PdfRenderer to produce the PDF bytes.
 */
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>A document described by its pages, rendered to PDF bytes.</summary>
    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages = [];

        private Document()
        {
        }

        /// <summary>
        /// Runs the describe callback at once, while the document is built. QuestPDF instead keeps
        /// the callback and runs it when the document is generated. Here an exception in the
        /// callback comes out of Create, and GeneratePdf renders the pages fixed at that moment.
        /// </summary>
        public static Document Create(Action<IDocumentContainer> describe)
        {
            var document = new Document();
            describe(new DocumentContainer(document._pages));
            return document;
        }

        public byte[] GeneratePdf() => PdfRenderer.Render(_pages);

        private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> describe)
            {
                var page = new PageDescriptor();
                describe(page);
                pages.Add(page);
            }
        }
    }

    /// <summary>One page set: size, margin, base text style, and header, content and footer.</summary>
    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginPoints { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Slot HeaderSlot { get; } = new();
        internal Slot ContentSlot { get; } = new();
        internal Slot FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value) => MarginPoints = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle()).Over(TextStyle.Default);

        public IContainer Header() => HeaderSlot;

        public IContainer Content() => ContentSlot;

        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal ColumnElement Column { get; } = new();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var item = new Slot();
            Column.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal RowElement Row { get; } = new();

        public void Spacing(float value) => Row.Spacing = value;

        /// <summary>An item that shares the row width equally with the other items.</summary>
        public IContainer RelativeItem()
        {
            // This RelativeItem takes no size argument, so every item gets an equal share of the
            // row width. QuestPDF's RelativeItem takes a relative size that defaults to 1.
            var item = new Slot();
            Row.Items.Add(item);
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal TableElement Table { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> describe)
            => describe(new TableColumnsDefinitionDescriptor(Table.ColumnWeights));

        public void Header(Action<TableCellDescriptor> describe) => describe(new TableCellDescriptor(Table.HeaderCells));

        /// <summary>The next cell, filled row by row.</summary>
        public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly List<float> _weights;

        internal TableColumnsDefinitionDescriptor(List<float> weights) => _weights = weights;

        public void RelativeColumn(float weight = 1) => _weights.Add(weight);
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Slot> _cells;

        internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

        public IContainer Cell()
        {
            var cell = new Slot();
            _cells.Add(cell);
            return cell;
        }
    }

    /// <summary>Styles one span of text.</summary>
    public class TextSpanDescriptor
    {
        internal TextSpan Span { get; }

        internal TextSpanDescriptor(TextSpan span) => Span = span;

        public TextSpanDescriptor FontSize(float size)
        {
            Span.Style = Span.Style.FontSize(size);
            return this;
        }

        public TextSpanDescriptor FontColor(string color)
        {
            Span.Style = Span.Style.FontColor(color);
            return this;
        }

        public TextSpanDescriptor SemiBold()
        {
            Span.Style = Span.Style.SemiBold();
            return this;
        }
    }

    /// <summary>Builds a text block from spans, including page numbers filled in at render time.</summary>
    public sealed class TextDescriptor
    {
        internal TextElement Text { get; } = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Text.DefaultStyle = style(new TextStyle());

        public TextSpanDescriptor Span(string? text) => Add(_ => text ?? string.Empty);

        public TextSpanDescriptor CurrentPageNumber() => Add(canvas => canvas.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public TextSpanDescriptor TotalPages() => Add(canvas => canvas.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture));

        private TextSpanDescriptor Add(Func<Canvas, string> text)
        {
            var span = new TextSpan(text);
            Text.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    /// <summary>Draws a horizontal rule.</summary>
    public sealed class LineDescriptor
    {
        private readonly LineElement _line;

        internal LineDescriptor(LineElement line) => _line = line;

        public LineDescriptor LineColor(string color)
        {
            _line.Color = color;
            return this;
        }
    }

    /// <summary>The layout operations on a container; each returns the container inside it.</summary>
    public static class ContainerExtensions
    {
        public static void Element(this IContainer container, Action<IContainer> compose) => compose(container);

        public static IContainer Padding(this IContainer container, float value) => container.Wrap(new PaddingElement(value, value, value, value));

        public static IContainer PaddingTop(this IContainer container, float value) => container.Wrap(new PaddingElement(0, value, 0, 0));

        public static IContainer PaddingBottom(this IContainer container, float value) => container.Wrap(new PaddingElement(0, 0, 0, value));

        public static IContainer PaddingVertical(this IContainer container, float value) => container.Wrap(new PaddingElement(0, value, 0, value));

        public static IContainer PaddingHorizontal(this IContainer container, float value) => container.Wrap(new PaddingElement(value, 0, value, 0));

        public static IContainer Background(this IContainer container, string color) => container.Wrap(new BackgroundElement(color));

        public static IContainer Border(this IContainer container, float width) => container.Wrap(new BorderElement(width, width));

        public static IContainer BorderBottom(this IContainer container, float width) => container.Wrap(new BorderElement(0, width));

        /// <summary>Colors the border this container sits in.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (((Slot)container).Owner is BorderElement border)
            {
                border.Color = color;
            }

            return container;
        }

        public static IContainer AlignLeft(this IContainer container) => container.Wrap(new AlignElement(alignRight: false));

        public static IContainer AlignRight(this IContainer container) => container.Wrap(new AlignElement(alignRight: true));

        public static void Column(this IContainer container, Action<ColumnDescriptor> describe)
        {
            var descriptor = new ColumnDescriptor();
            describe(descriptor);
            ((Slot)container).Child = descriptor.Column;
        }

        public static void Row(this IContainer container, Action<RowDescriptor> describe)
        {
            var descriptor = new RowDescriptor();
            describe(descriptor);
            ((Slot)container).Child = descriptor.Row;
        }

        public static void Table(this IContainer container, Action<TableDescriptor> describe)
        {
            var descriptor = new TableDescriptor();
            describe(descriptor);
            ((Slot)container).Child = descriptor.Table;
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var descriptor = new TextDescriptor();
            var span = descriptor.Span(text);
            ((Slot)container).Child = descriptor.Text;
            return span;
        }

        public static void Text(this IContainer container, Action<TextDescriptor> describe)
        {
            var descriptor = new TextDescriptor();
            describe(descriptor);
            ((Slot)container).Child = descriptor.Text;
        }

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
        {
            var line = new LineElement(thickness);
            ((Slot)container).Child = line;
            return new LineDescriptor(line);
        }

        private static IContainer Wrap(this IContainer container, Decorator decorator)
        {
            ((Slot)container).Child = decorator;
            return decorator.Inner;
        }
    }
}
