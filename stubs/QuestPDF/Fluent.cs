// Stand-in for QuestPDF (not served here) that draws with PdfSharpCore: the fluent API of
// QuestPDF.Fluent that PdfRepresentacionService calls. It only builds the element tree of Layout.cs.
using PdfSharpCore.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();

    private Document() { }

    public static Document Create(Action<DocumentDescriptor> handler)
    {
        var document = new Document();
        handler(new DocumentDescriptor(document._pages));
        return document;
    }

    public byte[] GeneratePdf()
    {
        Renderer.EnsureFontResolver();
        using var pdf = new PdfDocument();
        foreach (var page in _pages)
            Renderer.RenderPage(pdf, page);
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }
}

public sealed class DocumentDescriptor
{
    private readonly List<PageDescriptor> _pages;

    internal DocumentDescriptor(List<PageDescriptor> pages) => _pages = pages;

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = new(595.4f, 842f, Unit.Point);
    internal float Top { get; private set; }
    internal float Left { get; private set; }
    internal float Right { get; private set; }
    internal float Bottom { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Slot Body { get; } = new();

    // Unit has only Point, so the margins are already in points.
    public void Size(PageSize size) => PageSize = size;
    public void MarginTop(float value, Unit unit) => Top = value;
    public void MarginLeft(float value, Unit unit) => Left = value;
    public void MarginRight(float value, Unit unit) => Right = value;
    public void MarginBottom(float value, Unit unit) => Bottom = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);
    public IContainer Content() => Body;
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

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    private Slot Add(RowItemKind kind, float size)
    {
        var item = new Slot();
        Row.Items.Add((kind, size, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table.Columns));

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        Table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;

    public void RelativeColumn(float size) => _columns.Add(size);
}

public sealed class TextSpanDescriptor
{
    internal TextElement Element { get; }

    internal TextSpanDescriptor(TextElement element) => Element = element;

    public TextSpanDescriptor FontSize(float size) { Element.Size = size; return this; }
    public TextSpanDescriptor Bold() { Element.IsBold = true; return this; }
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
}

public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Put(container, descriptor.Table);
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer ColumnSpan(this ITableCellContainer cell, int columns)
    {
        ((TableCell)cell).Span = columns;
        return cell;
    }

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingLeft(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, value));
    public static IContainer Height(this IContainer container, float value) => Wrap(container, new HeightElement(value));
    public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(color));
    public static IContainer BorderVertical(this IContainer container, float width) => Wrap(container, new BorderElement(width));
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new AlignElement(0.5f));
    public static IContainer AlignRight(this IContainer container) => Wrap(container, new AlignElement(1f));

    /// <summary>Sets the color of the border that the container was opened by.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is BorderElement border)
            border.Color = color;
        return container;
    }

    public static void Image(this IContainer container, byte[] imageData) => Put(container, new ImageElement(imageData));

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var element = new TextElement(text);
        Put(container, element);
        return new TextSpanDescriptor(element);
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var line = new LineElement(thickness);
        Put(container, line);
        return new LineDescriptor(line);
    }

    /// <summary>
    /// Giving a container a second child silently replaces the first here, whereas QuestPDF throws
    /// a DocumentComposeException when a single-child container is given another child.
    /// </summary>
    private static void Put(IContainer container, Element element) => ((Slot)container).Child = element;

    private static IContainer Wrap(IContainer container, WrapperElement element)
    {
        Put(container, element);
        return element.Inner;
    }
}
