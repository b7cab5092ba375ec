/*
 * Lays out the element tree built by the fluent API and draws it with PdfSharpCore. Each element
 * is measured at a width and drawn at a position, and content is cut into blocks that each fit
 * within one page height. PdfRenderer measures the header and footer of each page set to find the
 * height left for content. It then moves content blocks onto a new page whenever the next block
 * would overflow, placing a table's header row above any row that opens a page. Finally it draws
 * header, blocks and footer on every page, with page numbers known for page-number text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>
    /// What layout measures and draws with: the graphics of a page (or of a measuring context),
    /// the page's base text style, and the page numbers for page-number text.
    /// </summary>
    internal sealed class Canvas
    {
        private static readonly string[] s_fontFamilies = ["Arial", "Liberation Sans", "DejaVu Sans"];
        private static string? s_fontFamily;
        private readonly Dictionary<(float, bool), XFont> _fonts = [];

        internal Canvas(XGraphics graphics, TextStyle style)
        {
            Graphics = graphics;
            Style = style;
        }

        internal XGraphics Graphics { get; set; }
        internal TextStyle Style { get; }
        internal int PageNumber { get; set; } = 1;
        internal int TotalPages { get; set; } = 1;

        /// <summary>
        /// A font of the first installed family; WinAnsi encoding keeps the text readable in the
        /// page content.
        /// </summary>
        internal XFont Font(float size, bool bold)
        {
            if (_fonts.TryGetValue((size, bold), out var font))
            {
                return font;
            }

            var options = new XPdfFontOptions(PdfFontEncoding.WinAnsi);
            var style = bold ? XFontStyle.Bold : XFontStyle.Regular;
            if (s_fontFamily is null)
            {
                foreach (var family in s_fontFamilies)
                {
                    try
                    {
                        font = new XFont(family, size, style, options);
                        s_fontFamily = family;
                        break;
                    }
                    catch (Exception)
                    {
                        // Not installed here; try the next family.
                    }
                }
            }

            font ??= new XFont(s_fontFamily ?? s_fontFamilies[0], size, style, options);
            return _fonts[(size, bold)] = font;
        }

        internal static XColor Color(string? hex)
        {
            var value = (hex ?? "#000000").TrimStart('#');
            return value.Length == 6 && int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
                ? XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)
                : XColors.Black;
        }
    }

    /// <summary>
    /// A piece of content that fits in one page height; <see cref="RepeatedHeader"/> is drawn
    /// first when the block opens a new page (a table's header row).
    /// </summary>
    internal sealed record Block(float Height, Action<Canvas, float, float> Draw)
    {
        internal Block? RepeatedHeader { get; init; }
        internal bool IsHeader { get; init; }

        internal Block Shift(float dx, float dy, float extraHeight) => new(Height + extraHeight, (canvas, x, y) => Draw(canvas, x + dx, y + dy))
        {
            RepeatedHeader = RepeatedHeader?.Shift(dx, 0, 0),
            IsHeader = IsHeader
        };
    }

    /// <summary>A layout element: measured at a width, drawn at a position.</summary>
    internal abstract class Element
    {
        internal abstract float Measure(Canvas canvas, float width);

        internal abstract void Draw(Canvas canvas, float x, float y, float width);

        /// <summary>The width the content needs, at most <paramref name="width"/>.</summary>
        internal virtual float NaturalWidth(Canvas canvas, float width) => width;

        /// <summary>The content cut into blocks that may go to separate pages; most elements are one block.</summary>
        internal virtual List<Block> Flow(Canvas canvas, float width)
            => [new Block(Measure(canvas, width), (target, x, y) => Draw(target, x, y, width))];
    }

    /// <summary>A container: holds one element, or nothing.</summary>
    internal sealed class Slot : Element, IContainer
    {
        internal Element? Child { get; set; }

        /// <summary>The decorator this slot sits in, if any.</summary>
        internal Element? Owner { get; init; }

        internal override float Measure(Canvas canvas, float width) => Child?.Measure(canvas, width) ?? 0;

        internal override void Draw(Canvas canvas, float x, float y, float width) => Child?.Draw(canvas, x, y, width);

        internal override float NaturalWidth(Canvas canvas, float width) => Child?.NaturalWidth(canvas, width) ?? 0;

        internal override List<Block> Flow(Canvas canvas, float width) => Child?.Flow(canvas, width) ?? [];
    }

    /// <summary>An element that wraps the content of its inner slot.</summary>
    internal abstract class Decorator : Element
    {
        protected Decorator() => Inner = new Slot { Owner = this };

        internal Slot Inner { get; }

        internal override float Measure(Canvas canvas, float width) => Inner.Measure(canvas, width);

        internal override float NaturalWidth(Canvas canvas, float width) => Inner.NaturalWidth(canvas, width);
    }

    internal sealed class PaddingElement(float left, float top, float right, float bottom) : Decorator
    {
        internal override float Measure(Canvas canvas, float width) => top + Inner.Measure(canvas, width - left - right) + bottom;

        internal override float NaturalWidth(Canvas canvas, float width) => left + Inner.NaturalWidth(canvas, width - left - right) + right;

        internal override void Draw(Canvas canvas, float x, float y, float width) => Inner.Draw(canvas, x + left, y + top, width - left - right);

        /// <summary>Top padding goes with the first block and bottom padding with the last.</summary>
        internal override List<Block> Flow(Canvas canvas, float width)
        {
            var blocks = Inner.Flow(canvas, width - left - right);
            if (blocks.Count == 0)
            {
                return [new Block(top + bottom, (_, _, _) => { })];
            }

            return blocks
                .Select((block, index) => block.Shift(
                    left,
                    index == 0 ? top : 0,
                    (index == 0 ? top : 0) + (index == blocks.Count - 1 ? bottom : 0)))
                .ToList();
        }
    }

    internal sealed class BackgroundElement(string color) : Decorator
    {
        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            canvas.Graphics.DrawRectangle(new XSolidBrush(Canvas.Color(color)), x, y, width, Inner.Measure(canvas, width));
            Inner.Draw(canvas, x, y, width);
        }
    }

    /// <summary>A border around the content, or along its bottom only.</summary>
    internal sealed class BorderElement(float sides, float bottom) : Decorator
    {
        internal string Color { get; set; } = "#000000";

        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            Inner.Draw(canvas, x, y, width);
            var height = Inner.Measure(canvas, width);
            if (sides > 0)
            {
                canvas.Graphics.DrawRectangle(new XPen(Canvas.Color(Color), sides), x, y, width, height);
            }
            else if (bottom > 0)
            {
                canvas.Graphics.DrawLine(new XPen(Canvas.Color(Color), bottom), x, y + height, x + width, y + height);
            }
        }
    }

    internal sealed class AlignElement(bool alignRight) : Decorator
    {
        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            var natural = Math.Min(width, Inner.NaturalWidth(canvas, width) + 0.01f);
            Inner.Draw(canvas, alignRight ? x + width - natural : x, y, natural);
        }
    }

    internal sealed class LineElement(float thickness) : Element
    {
        internal string Color { get; set; } = "#000000";

        internal override float Measure(Canvas canvas, float width) => thickness;

        internal override void Draw(Canvas canvas, float x, float y, float width)
            => canvas.Graphics.DrawLine(new XPen(Canvas.Color(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2);
    }

    /// <summary>An element made of blocks stacked top to bottom; measured and drawn through its flow.</summary>
    internal abstract class FlowElement : Element
    {
        internal override float Measure(Canvas canvas, float width) => Flow(canvas, width).Sum(block => block.Height);

        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            foreach (var block in Flow(canvas, width))
            {
                block.Draw(canvas, x, y);
                y += block.Height;
            }
        }
    }

    /// <summary>Items stacked top to bottom; each item may flow onto the next page.</summary>
    internal sealed class ColumnElement : FlowElement
    {
        internal List<Slot> Items { get; } = [];
        internal float Spacing { get; set; }

        internal override List<Block> Flow(Canvas canvas, float width)
        {
            var blocks = new List<Block>();
            foreach (var item in Items)
            {
                var itemBlocks = item.Flow(canvas, width);
                if (itemBlocks.Count == 0)
                {
                    continue;
                }

                if (blocks.Count > 0)
                {
                    blocks[^1] = blocks[^1].Shift(0, 0, Spacing);
                }

                blocks.AddRange(itemBlocks);
            }

            return blocks;
        }
    }

    /// <summary>Items side by side, sharing the width equally; kept on one page.</summary>
    internal sealed class RowElement : Element
    {
        internal List<Slot> Items { get; } = [];
        internal float Spacing { get; set; }

        internal override float Measure(Canvas canvas, float width)
            => Items.Count == 0 ? 0 : Items.Max(item => item.Measure(canvas, ItemWidth(width)));

        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            var itemWidth = ItemWidth(width);
            foreach (var item in Items)
            {
                item.Draw(canvas, x, y, itemWidth);
                x += itemWidth + Spacing;
            }
        }

        private float ItemWidth(float width) => (width - Spacing * Math.Max(Items.Count - 1, 0)) / Math.Max(Items.Count, 1);
    }

    /// <summary>A grid of cells in relative column widths; rows flow across pages under a repeated header.</summary>
    internal sealed class TableElement : FlowElement
    {
        internal List<float> ColumnWeights { get; } = [];
        internal List<Slot> HeaderCells { get; } = [];
        internal List<Slot> Cells { get; } = [];

        internal override List<Block> Flow(Canvas canvas, float width)
        {
            var widths = ColumnWeights.Select(weight => width * weight / ColumnWeights.Sum()).ToList();
            var header = HeaderCells.Count == 0 ? null : RowBlock(canvas, HeaderCells, widths) with { IsHeader = true };
            var blocks = header is null ? new List<Block>() : [header];
            for (var start = 0; start < Cells.Count; start += widths.Count)
            {
                blocks.Add(RowBlock(canvas, Cells.Skip(start).Take(widths.Count).ToList(), widths) with { RepeatedHeader = header });
            }

            return blocks;
        }

        private static Block RowBlock(Canvas canvas, List<Slot> cells, List<float> widths)
        {
            var height = cells.Select((cell, index) => cell.Measure(canvas, widths[index])).DefaultIfEmpty(0).Max();
            return new Block(height, (target, x, y) =>
            {
                for (var index = 0; index < cells.Count; index++)
                {
                    cells[index].Draw(target, x, y, widths[index]);
                    x += widths[index];
                }
            });
        }
    }

    internal sealed class TextSpan(Func<Canvas, string> text)
    {
        internal Func<Canvas, string> Text { get; } = text;
        internal TextStyle Style { get; set; } = new();
    }

    /// <summary>Spans of styled text wrapped at word boundaries.</summary>
    internal sealed partial class TextElement : Element
    {
        private const float LineSpacing = 1.25f;

        internal List<TextSpan> Spans { get; } = [];
        internal TextStyle DefaultStyle { get; set; } = new();

        internal override float Measure(Canvas canvas, float width) => Lines(canvas, width).Sum(line => line.Height);

        internal override float NaturalWidth(Canvas canvas, float width) => Lines(canvas, width).Max(line => line.Width);

        internal override void Draw(Canvas canvas, float x, float y, float width)
        {
            foreach (var line in Lines(canvas, width))
            {
                var cursor = x;
                foreach (var word in line.Words)
                {
                    canvas.Graphics.DrawString(word.Text, word.Font, new XSolidBrush(word.Color), cursor, y, XStringFormats.TopLeft);
                    cursor += word.Width;
                }

                y += line.Height;
            }
        }

        /// <summary>
        /// Fills lines word by word; a space is kept only between two words on the same line.
        /// </summary>
        private List<Line> Lines(Canvas canvas, float width)
        {
            var baseStyle = DefaultStyle.Over(canvas.Style);
            var lines = new List<Line> { new(baseStyle.Size!.Value * LineSpacing) };
            Word? pendingSpace = null;
            foreach (var span in Spans)
            {
                var style = span.Style.Over(baseStyle);
                var font = canvas.Font(style.Size!.Value, style.IsBold == true);
                var color = Canvas.Color(style.Color);
                var height = style.Size!.Value * LineSpacing;
                foreach (Match token in Tokens().Matches(span.Text(canvas)))
                {
                    var word = new Word(token.Value, font, color, (float)canvas.Graphics.MeasureString(token.Value, font).Width);
                    var line = lines[^1];
                    if (char.IsWhiteSpace(token.Value[0]))
                    {
                        pendingSpace = line.Words.Count > 0 ? word : null;
                        continue;
                    }

                    if (line.Words.Count > 0 && line.Width + (pendingSpace?.Width ?? 0) + word.Width > width)
                    {
                        line = new Line(baseStyle.Size!.Value * LineSpacing);
                        lines.Add(line);
                        pendingSpace = null;
                    }

                    if (pendingSpace is not null)
                    {
                        line.Add(pendingSpace, height);
                        pendingSpace = null;
                    }

                    line.Add(word, height);
                }
            }

            return lines;
        }

        [GeneratedRegex(@"\s+|\S+")]
        private static partial Regex Tokens();

        private sealed record Word(string Text, XFont Font, XColor Color, float Width);

        private sealed class Line(float height)
        {
            internal List<Word> Words { get; } = [];
            internal float Height { get; private set; } = height;
            internal float Width => Words.Sum(word => word.Width);

            /// <summary>Adds a word, joined onto the previous one when it has the same font and color.</summary>
            internal void Add(Word word, float height)
            {
                if (Words.Count > 0 && Words[^1].Font == word.Font && Words[^1].Color == word.Color)
                {
                    Words[^1] = Words[^1] with { Text = Words[^1].Text + word.Text, Width = Words[^1].Width + word.Width };
                }
                else
                {
                    Words.Add(word);
                }

                Height = Math.Max(Height, height);
            }
        }
    }

    /// <summary>
    /// Lays each page set out: header at the top and footer at the bottom of every page, content
    /// blocks in between, a new page when the next block does not fit.
    /// </summary>
    internal static class PdfRenderer
    {
        internal static byte[] Render(List<PageDescriptor> pageSets)
        {
            var pdf = new PdfDocument();
            foreach (var pageSet in pageSets)
            {
                RenderPageSet(pdf, pageSet);
            }

            using var stream = new MemoryStream();
            pdf.Save(stream, closeStream: false);
            return stream.ToArray();
        }

        private static void RenderPageSet(PdfDocument pdf, PageDescriptor pageSet)
        {
            var size = pageSet.PageSize;
            var margin = pageSet.MarginPoints;
            var width = size.Width - 2 * margin;
            var measure = new Canvas(XGraphics.CreateMeasureContext(new XSize(size.Width, size.Height), XGraphicsUnit.Point, XPageDirection.Downwards), pageSet.Style);
            var headerHeight = pageSet.HeaderSlot.Measure(measure, width);
            var footerHeight = pageSet.FooterSlot.Measure(measure, width);
            var available = size.Height - 2 * margin - headerHeight - footerHeight;

            var pages = new List<List<(Block Block, float Y)>> { new() };
            var used = 0f;
            foreach (var block in pageSet.ContentSlot.Flow(measure, width))
            {
                if (used > 0 && used + block.Height > available)
                {
                    pages.Add([]);
                    used = 0;
                    if (block.RepeatedHeader is { } header && !block.IsHeader)
                    {
                        pages[^1].Add((header, used));
                        used += header.Height;
                    }
                }

                pages[^1].Add((block, used));
                used += block.Height;
            }

            for (var index = 0; index < pages.Count; index++)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(size.Width);
                page.Height = XUnit.FromPoint(size.Height);
                using var graphics = XGraphics.FromPdfPage(page);
                var canvas = new Canvas(graphics, pageSet.Style) { PageNumber = index + 1, TotalPages = pages.Count };
                pageSet.HeaderSlot.Draw(canvas, margin, margin, width);
                foreach (var (block, y) in pages[index])
                {
                    block.Draw(canvas, margin, margin + headerHeight + y);
                }

                pageSet.FooterSlot.Draw(canvas, margin, size.Height - margin - footerHeight, width);
            }
        }
    }
}
