using System.IO;
using System.Text.Json;
using BelnoTo.WawiCutWrite.Model;

namespace BelnoTo.WawiCutWrite.Logging
{
    /// <summary>
    /// Writes log lines to %AppData%\WawiCut\wawicut.log. Level 0 = Info, 1 = Fehler, 2 = Warnung.
    /// One WriteLog takes every call shape of the program: the positional form
    /// (message, level, category, exception, context...) and the named forms, whose names are kept
    /// as optional parameters.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new();
        private static bool reportError;

        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "wawicut.log");

        /// <summary>
        /// Debug mode: while on, every entry is written with its stack trace and machine data.
        /// </summary>
        public static void SetReportError(bool value) => reportError = value;

        public static void WriteLog(
            string message,
            int logType = 0,
            string category = "",
            object ex = null,
            string additionalDetails = "",
            string source = "",
            string userAction = "",
            int? SeverityLevel = null,
            int? logLevel = null,
            Exception exception = null,
            string FunctionContext = "",
            string ClassContext = "",
            string logHeader = "",
            string logHeader2 = "",
            string technicalContext = "",
            string klasse = "",
            string customTag1 = "",
            string customTag2 = "")
        {
            var error = exception ?? ex as Exception;
            var context = string.Join(" | ", new[] { category, ex as string, additionalDetails, source, userAction,
                FunctionContext, ClassContext, logHeader, logHeader2, technicalContext, klasse, customTag1, customTag2 }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{LevelName(SeverityLevel ?? logLevel ?? logType)}] {message}";
            if (context.Length > 0) line += $" ({context})";
            if (error != null) line += $"{Environment.NewLine}    {error.GetType().Name}: {error.Message}";
            if (reportError) line += $"{Environment.NewLine}    {error?.StackTrace ?? Environment.StackTrace}";
            Append(line);
        }

        public static void WriteLog(LogEntry entry)
        {
            Append($"{entry.TimeStamp:yyyy-MM-dd HH:mm:ss} [{LevelName(entry.Level)}] {JsonSerializer.Serialize(entry)}");
        }

        private static string LevelName(int level) => level switch { 1 => "Fehler", 2 => "Warnung", _ => "Info" };

        private static void Append(string line)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // Logging must never break the caller.
            }
        }
    }
}
