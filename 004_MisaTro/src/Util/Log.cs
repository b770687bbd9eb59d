namespace MisaTro.Util;

/// <summary>
/// 標準出力/標準エラーへのログ。Debug は EnableDebug のときだけ出す。
/// </summary>
public static class Log
{
    public static bool EnableDebug { get; set; } = false;

    /// <summary>
    /// Timestamps are local time with milliseconds. Warn goes to standard output, and only Error
    /// goes to standard error.
    /// </summary>
    private static void Write(TextWriter w, string level, string msg)
        => w.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}");

    public static void Info(string msg) => Write(Console.Out, "INFO", msg);
    public static void Warn(string msg) => Write(Console.Out, "WARN", msg);
    public static void Error(string msg) => Write(Console.Error, "ERROR", msg);
    public static void Error(Exception e) => Write(Console.Error, "ERROR", e.ToString());
    public static void Debug(string msg)
    {
        if (EnableDebug) Write(Console.Out, "DEBUG", msg);
    }
}
