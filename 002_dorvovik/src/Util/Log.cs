namespace dorvovik.Util
{
    /// <summary>
    /// Console log with a time stamp and the camera number. MisaTro captures this output.
    /// </summary>
    public static class Log
    {
        public static int CameraNo { get; set; } = 0;

        /// <summary>
        /// Debug lines are written only when this is true (DEBUG_LOG=true).
        /// </summary>
        public static bool EnableDebug { get; set; } = false;

        private static readonly object _lock = new();

        private static void Write(string level, string message, TextWriter writer)
        {
            lock (_lock)
            {
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}][dorvovik:{CameraNo}] {message}");
            }
        }

        public static void Info(string message) => Write("INFO", message, Console.Out);

        public static void Warn(string message) => Write("WARN", message, Console.Out);

        public static void Debug(string message)
        {
            if (EnableDebug) Write("DEBUG", message, Console.Out);
        }

        public static void Error(string message) => Write("ERROR", message, Console.Error);

        public static void Error(Exception ex) => Write("ERROR", ex.ToString(), Console.Error);
    }
}
