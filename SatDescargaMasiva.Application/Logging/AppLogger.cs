/*
 * Static file logger for the whole process. The type's first use fixes one per-day log path under
 * the local application data folder. Info, Warning, Error and Debug each tag a message with its
 * level and with the calling member and source file name that the compiler fills in, then pass it
 * to Write. Write and LogHexPreview each append one line under the shared Lock, so lines from
 * concurrent threads in this process do not interleave.
 */
namespace SatDescargaMasiva.Application.Logging;

public static class AppLogger
{
    private static readonly string LogDirectory;
    private static readonly string LogFilePath;
    private static readonly object Lock = new();

    /// <summary>
    /// Runs once, before the first member is used. The date in the file name is taken at that
    /// moment, so a process that keeps running past midnight goes on appending to the file named
    /// for its first day.
    /// </summary>
    static AppLogger()
    {
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SatDescargaMasiva", "logs");

        Directory.CreateDirectory(LogDirectory);
        LogFilePath = Path.Combine(LogDirectory, $"app_{DateTime.Now:yyyyMMdd}.log");
    }

    public static void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Write("INFO", message, member, Path.GetFileName(file));

    public static void Warning(string message, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Write("WARN", message, member, Path.GetFileName(file));

    public static void Error(string message, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Write("ERROR", message, member, Path.GetFileName(file));

    public static void Debug(string message, [System.Runtime.CompilerServices.CallerMemberName] string member = "", [System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Write("DEBUG", message, member, Path.GetFileName(file));

    private static void Write(string level, string message, string member, string file)
    {
        lock (Lock)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{file}] [{member}] {message}";
                // The empty catch below swallows any I/O failure, such as a locked or read-only
                // file, so logging never throws into the caller and the line is simply lost.
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch { }
        }
    }

    public static string GetLogFilePath() => LogFilePath;

    public static void LogHexPreview(string label, string content, int maxChars = 200)
    {
        lock (Lock)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [HEX] {label}: ";
                // Only the first maxChars characters are dumped, while len still reports the full
                // length.
                var preview = content.Length > maxChars ? content[..maxChars] : content;
                for (int i = 0; i < preview.Length; i++)
                    line += $"{(int)preview[i]:X4} ";
                line += $" (len={content.Length})";
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
