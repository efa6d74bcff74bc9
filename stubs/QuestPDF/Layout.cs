// Stand-in for QuestPDF (not served here) that draws with PdfSharpCore: the element tree that the
// fluent API builds, its layout (texts and images in document order, rows side by side where they
// fit, tables as rows of cells) and its drawing with PdfSharpCore's XGraphics.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF;

internal sealed class RenderContext
{
    private readonly Dictionary<(string, double, bool), XFont> _fonts = new();

    public required XGraphics Graphics { get; set; }
    public required TextStyle TextStyle { get; init; }

    public XFont Font(float? size, bool bold)
    {
        var key = (TextStyle.Family, (double)(size ?? TextStyle.Size), bold);
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = new XFont(key.Item1, key.Item2, bold ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }
}

/// <summary>One piece of layout: its natural (unwrapped) width, its height at a width, and its drawing in a box.</summary>
internal abstract class Element
{
    public abstract double Width(RenderContext context);
    public abstract double Height(RenderContext context, double width);
    public abstract void Draw(RenderContext context, double x, double y, double width, double height);

    protected static XColor ToColor(string hex)
    {
        // Reads the value only as #RRGGBB. QuestPDF also accepts #AARRGGBB and short hex forms;
        // here an eight-digit value loses its alpha, and a short form gives a different colour.
        var value = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
    }
}

/// <summary>The IContainer behind the fluent API: empty, or holding one element.</summary>
internal class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    public Element? Owner { get; init; }

    public override double Width(RenderContext context) => Child?.Width(context) ?? 0;
    public override double Height(RenderContext context, double width) => Child?.Height(context, width) ?? 0;
    public override void Draw(RenderContext context, double x, double y, double width, double height) =>
        Child?.Draw(context, x, y, width, height);
}

internal sealed class TableCell : Slot, ITableCellContainer
{
    public int Span { get; set; } = 1;
}

internal abstract class WrapperElement : Element
{
    public Slot Inner { get; }

    protected WrapperElement() => Inner = new Slot { Owner = this };

    public override double Width(RenderContext context) => Inner.Width(context);
    public override double Height(RenderContext context, double width) => Inner.Height(context, width);
    public override void Draw(RenderContext context, double x, double y, double width, double height) =>
        Inner.Draw(context, x, y, width, height);
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : WrapperElement
{
    public override double Width(RenderContext context) => Inner.Width(context) + left + right;
    public override double Height(RenderContext context, double width) =>
        Inner.Height(context, Math.Max(0, width - left - right)) + top + bottom;
    public override void Draw(RenderContext context, double x, double y, double width, double height) =>
        Inner.Draw(context, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
}

internal sealed class HeightElement(float height) : WrapperElement
{
    public override double Height(RenderContext context, double width) => height;
    public override void Draw(RenderContext context, double x, double y, double width, double boxHeight) =>
        Inner.Draw(context, x, y, width, height);
}

internal sealed class BackgroundElement(string color) : WrapperElement
{
    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        context.Graphics.DrawRectangle(new XSolidBrush(ToColor(color)), x, y, width, height);
        Inner.Draw(context, x, y, width, height);
    }
}

/// <summary>Left and right border lines.</summary>
internal sealed class BorderElement(float thickness) : WrapperElement
{
    public string Color { get; set; } = "#000000";

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        Inner.Draw(context, x, y, width, height);
        var pen = new XPen(ToColor(Color), thickness);
        // Only the left and right edges get a line here. QuestPDF's Border(thickness) draws all
        // four edges.
        context.Graphics.DrawLine(pen, x, y, x, y + height);
        context.Graphics.DrawLine(pen, x + width, y, x + width, y + height);
    }
}

/// <summary>Gives the content its natural width (at most the box) and places it: 0.5 centre, 1 right.</summary>
internal sealed class AlignElement(float position) : WrapperElement
{
    public override double Height(RenderContext context, double width) =>
        Inner.Height(context, Math.Min(width, Inner.Width(context)));

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        var innerWidth = Math.Min(width, Inner.Width(context));
        Inner.Draw(context, x + (width - innerWidth) * position, y, innerWidth, height);
    }
}

internal sealed class ColumnElement : Element
{
    public List<Slot> Items { get; } = new();
    public float Spacing { get; set; }

    public override double Width(RenderContext context) => Items.Count == 0 ? 0 : Items.Max(i => i.Width(context));

    public override double Height(RenderContext context, double width) =>
        Items.Sum(i => i.Height(context, width)) + Spacing * Math.Max(0, Items.Count - 1);

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        foreach (var item in Items)
        {
            var itemHeight = item.Height(context, width);
            item.Draw(context, x, y, width, itemHeight);
            y += itemHeight + Spacing;
        }
    }
}

internal enum RowItemKind { Relative, Constant, Auto }

internal sealed class RowElement : Element
{
    public List<(RowItemKind Kind, float Size, Slot Slot)> Items { get; } = new();

    public override double Width(RenderContext context) =>
        Items.Sum(i => i.Kind == RowItemKind.Constant ? i.Size : i.Slot.Width(context));

    /// <summary>The items' widths side by side, or null when the constant and auto items do not fit.</summary>
    private double[]? Widths(RenderContext context, double width)
    {
        var widths = Items.Select(i => i.Kind switch
        {
            RowItemKind.Constant => i.Size,
            RowItemKind.Auto => i.Slot.Width(context),
            _ => 0d
        }).ToArray();
        var free = width - widths.Sum();
        if (free < -0.01) return null;
        var weights = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
        for (var n = 0; n < Items.Count; n++)
            if (Items[n].Kind == RowItemKind.Relative && weights > 0)
                widths[n] = Math.Max(0, free) * Items[n].Size / weights;
        return widths;
    }

    public override double Height(RenderContext context, double width)
    {
        var widths = Widths(context, width);
        if (widths == null) return Items.Sum(i => i.Slot.Height(context, width));
        return Items.Count == 0 ? 0 : Items.Select((i, n) => i.Slot.Height(context, widths[n])).Max();
    }

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        var widths = Widths(context, width);
        for (var n = 0; n < Items.Count; n++)
        {
            var slot = Items[n].Slot;
            if (widths == null)
            {
                // Stacked: the items do not fit side by side.
                var itemHeight = slot.Height(context, width);
                slot.Draw(context, x, y, width, itemHeight);
                y += itemHeight;
            }
            else
            {
                slot.Draw(context, x, y, widths[n], height);
                x += widths[n];
            }
        }
    }
}

internal sealed class TableElement : Element
{
    public List<float> Columns { get; } = new();
    public List<TableCell> Cells { get; } = new();

    /// <summary>
    /// Each row as an element of its own, so that a page can break between rows. The cells go left to
    /// right, and a new row starts where the next cell's span does not fit.
    /// </summary>
    public List<TableRowElement> RowElements()
    {
        var rows = new List<List<(TableCell, int)>>();
        var column = Columns.Count;
        foreach (var cell in Cells)
        {
            if (column + cell.Span > Columns.Count)
            {
                rows.Add(new());
                column = 0;
            }
            rows[^1].Add((cell, column));
            column += cell.Span;
        }
        return rows.Select(r => new TableRowElement(this, r)).ToList();
    }

    public double CellWidth(double width, int column, int span) =>
        width * Columns.Skip(column).Take(span).Sum() / Columns.Sum();

    public override double Width(RenderContext context) =>
        RowElements().Select(r => r.Width(context)).DefaultIfEmpty(0).Max();

    public override double Height(RenderContext context, double width) =>
        RowElements().Sum(r => r.Height(context, width));

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        foreach (var row in RowElements())
        {
            var rowHeight = row.Height(context, width);
            row.Draw(context, x, y, width, rowHeight);
            y += rowHeight;
        }
    }
}

internal sealed class TableRowElement(TableElement table, List<(TableCell Cell, int Column)> cells) : Element
{
    public override double Width(RenderContext context) => cells.Sum(c => c.Cell.Width(context));

    public override double Height(RenderContext context, double width) =>
        cells.Max(c => c.Cell.Height(context, table.CellWidth(width, c.Column, c.Cell.Span)));

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        foreach (var (cell, column) in cells)
            cell.Draw(context, x + table.CellWidth(width, 0, column), y, table.CellWidth(width, column, cell.Span), height);
    }
}

internal sealed class TextElement(string text) : Element
{
    public float? Size { get; set; }
    public bool IsBold { get; set; }

    private XFont Font(RenderContext context) => context.Font(Size, IsBold);

    private double Measure(RenderContext context, string value) =>
        context.Graphics.MeasureString(value, Font(context)).Width;

    /// <summary>Word wrap; a word longer than the line (a seal, a chain) is broken between characters.</summary>
    private List<string> Lines(RenderContext context, double width)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Measure(context, candidate) <= width + 0.01)
            {
                line = candidate;
                continue;
            }
            if (line.Length > 0)
            {
                lines.Add(line);
                line = "";
            }
            foreach (var ch in word)
            {
                if (line.Length > 0 && Measure(context, line + ch) > width + 0.01)
                {
                    lines.Add(line);
                    line = "";
                }
                line += ch;
            }
        }
        lines.Add(line);
        return lines;
    }

    public override double Width(RenderContext context) => Measure(context, text);

    public override double Height(RenderContext context, double width) =>
        Lines(context, width).Count * Font(context).GetHeight();

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        var font = Font(context);
        foreach (var line in Lines(context, width))
        {
            context.Graphics.DrawString(line, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
            y += font.GetHeight();
        }
    }
}

/// <summary>An image scaled into its box, keeping its proportions; without a set height it takes the box width.</summary>
internal sealed class ImageElement(byte[] data) : Element
{
    private XImage? _image;

    private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(data));

    public override double Width(RenderContext context) => Image.PointWidth;
    public override double Height(RenderContext context, double width) => width * Image.PixelHeight / Image.PixelWidth;

    public override void Draw(RenderContext context, double x, double y, double width, double height)
    {
        var scale = Math.Min(width / Image.PixelWidth, height / Image.PixelHeight);
        context.Graphics.DrawImage(Image, x, y, Image.PixelWidth * scale, Image.PixelHeight * scale);
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override double Width(RenderContext context) => 0;
    public override double Height(RenderContext context, double width) => thickness;

    public override void Draw(RenderContext context, double x, double y, double width, double height) =>
        context.Graphics.DrawLine(new XPen(ToColor(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2);
}

internal static class Renderer
{
    private static readonly object FontLock = new();

    /// <summary>
    /// PdfSharpCore's own resolver scans the system fonts and, for a family that is not installed (Arial
    /// on Linux), takes the first font it found; this one takes a sans-serif family that is installed instead.
    /// </summary>
    private sealed class FallbackFontResolver : IFontResolver
    {
        private static readonly string[] Fallbacks = { "Liberation Sans", "DejaVu Sans" };
        private readonly PdfSharpCore.Utils.FontResolver _system = new() { NullIfFontNotFound = true };
        private readonly PdfSharpCore.Utils.FontResolver _any = new();

        public string DefaultFontName => _system.DefaultFontName;

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            Fallbacks.Prepend(familyName).Select(f => _system.ResolveTypeface(f, isBold, isItalic)).FirstOrDefault(i => i != null)
            ?? _any.ResolveTypeface(familyName, isBold, isItalic);

        public byte[] GetFont(string faceName) => _system.GetFont(faceName);
    }

    /// <summary>Replaces PdfSharpCore's default resolver (left alone when the program set its own) before the first font.</summary>
    public static void EnsureFontResolver()
    {
        lock (FontLock)
            if (GlobalFontSettings.FontResolver?.GetType() == typeof(PdfSharpCore.Utils.FontResolver))
                GlobalFontSettings.FontResolver = new FallbackFontResolver();
    }

    /// <summary>
    /// Draws a page; the items of a top-level column, and the rows of a table that is such an item,
    /// go on to a new page where they no longer fit.
    /// </summary>
    public static void RenderPage(PdfDocument pdf, PageDescriptor page)
    {
        var context = new RenderContext { Graphics = NewPage(pdf, page), TextStyle = page.TextStyle };
        var width = page.PageSize.Width - page.Left - page.Right;
        var bottom = page.PageSize.Height - page.Bottom;
        var column = page.Body.Child as ColumnElement;
        var blocks = new List<(Element Block, double SpaceAfter)>();
        foreach (var item in column?.Items ?? new List<Slot> { page.Body })
        {
            var parts = item.Child is TableElement table ? table.RowElements().ToList<Element>() : new List<Element> { item };
            for (var n = 0; n < parts.Count; n++)
                blocks.Add((parts[n], n == parts.Count - 1 ? column?.Spacing ?? 0 : 0));
        }
        double y = page.Top;
        foreach (var (block, spaceAfter) in blocks)
        {
            var height = block.Height(context, width);
            // A block is never split across pages. One taller than the space left starts a new
            // page, and one taller than a whole page is drawn past the bottom margin. QuestPDF
            // would instead carry long text or nested content over the page break.
            if (y > page.Top && y + height > bottom)
            {
                context.Graphics.Dispose();
                context.Graphics = NewPage(pdf, page);
                y = page.Top;
            }
            block.Draw(context, page.Left, y, width, height);
            y += height + spaceAfter;
        }
        context.Graphics.Dispose();
    }

    private static XGraphics NewPage(PdfDocument pdf, PageDescriptor page)
    {
        var pdfPage = pdf.AddPage();
        pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
        pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
        return XGraphics.FromPdfPage(pdfPage);
    }
}
