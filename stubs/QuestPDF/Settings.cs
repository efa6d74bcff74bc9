// Stand-in for QuestPDF (not served here) that draws with PdfSharpCore: the library settings.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    /// <summary>Kept as the caller sets it; the stand-in draws the same for any value.</summary>
    public static LicenseType License { get; set; }
}
