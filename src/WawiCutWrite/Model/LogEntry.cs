/*
 * A plain record of one log line: time stamp, numeric level, two exception type/text pairs with a
 * stack trace, project, three free comments, and the app version, machine, source and user. It
 * holds no logic, and its string properties start as null, not empty.
 */
namespace BelnoTo.WawiCutWrite.Model
{
    /// <summary>
    /// A complete log entry, written as one line by Logger.WriteLog(LogEntry).
    /// </summary>
    public class LogEntry
    {
        public DateTime TimeStamp { get; set; }
        public int Level { get; set; }
        public string ExceptionTyp { get; set; }
        public string ExceptionText { get; set; }
        public string Exception2Typ { get; set; }
        public string Exception2Text { get; set; }
        public string StackTrace { get; set; }
        public string Project { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        public string Comment3 { get; set; }
        public string AppVersion { get; set; }
        public string MachineName { get; set; }
        public string Source { get; set; }
        public string User { get; set; }
    }
}
