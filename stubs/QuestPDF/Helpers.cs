// Stand-in for QuestPDF (not served here) that draws with PdfSharpCore: the types of
// QuestPDF.Helpers that PdfRepresentacionService uses.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public sealed class PageSize
{
    internal float Width { get; }
    internal float Height { get; }

    // Unit has only Point, so the sizes are already in points.
    public PageSize(float width, float height, Unit unit)
    {
        Width = width;
        Height = height;
    }
}

public static class Colors
{
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Lighten2 = "#EEEEEE";
    }
}
