// Stand-in for QuestPDF (not served here) that draws with PdfSharpCore: the types of
// QuestPDF.Infrastructure that PdfRepresentacionService uses.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Professional }

public enum Unit { Point }

/// <summary>A place in the layout that takes one piece of content (see QuestPDF.Fluent).</summary>
public interface IContainer { }

/// <summary>A table cell; ColumnSpan is set on it before its content.</summary>
public interface ITableCellContainer : IContainer { }

public sealed class TextStyle
{
    internal float Size { get; private init; } = 12;
    internal string Family { get; private init; } = "Arial";

    public TextStyle FontSize(float size) => new() { Size = size, Family = Family };
    public TextStyle FontFamily(string family) => new() { Size = Size, Family = family };
}
