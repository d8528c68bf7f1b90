/*
 * Stamps each message with the local time and level, adds the exception's text on a new line, then
 * under one lock prints the line and appends it to that day's file, which is named from the same
 * timestamp.
 */
namespace DalleVan.Core;

/// <summary>Writes timestamped lines to DataDir/logs/yyyy-MM-dd.log and the console; never throws.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss} {level} {message}" + (ex is null ? "" : Environment.NewLine + ex);
        try
        {
            // The one lock keeps lines from concurrent callers whole and in the same order on the
            // console and in the file.
            lock (Gate)
            {
                Console.WriteLine(line);
                var dir = Path.Combine(AppPaths.DataDir, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch { /* logging must never break the caller */ }
    }
}
