using System.Text.RegularExpressions;

namespace GalroDex.Core.Util;

// A diagnostic log for support. Query strings, session cookies and email addresses are redacted before anything is written.
// Files older than fourteen days are removed when the log is opened.

public sealed class NullLog : ILog
{
    public void Info(string msg) { }
    public void Warn(string msg) { }
    public void Error(string msg, Exception? e = null) { }
}

public sealed class MemoryLog : ILog
{
    public List<string> Lines { get; } = new();
    public void Info(string msg) { lock (Lines) Lines.Add("INFO " + FileLog.Scrub(msg)); }
    public void Warn(string msg) { lock (Lines) Lines.Add("WARN " + FileLog.Scrub(msg)); }
    public void Error(string msg, Exception? e = null) { lock (Lines) Lines.Add("ERROR " + FileLog.Scrub(msg + (e == null ? "" : ": " + e.Message))); }
}


public sealed class FileLog : ILog
{
    // A day is appended to one file; past this size it rolls to a numbered one instead.
    public const long MaxBytes = 5L * 1024 * 1024;

    private readonly string _dir;
    private readonly object _lock = new();

    public FileLog(string dir)
    {
        _dir = dir;
        try
        {
            Directory.CreateDirectory(dir);
            // Pruned by age only, so today's file is never clipped.
            foreach (string f in Directory.GetFiles(dir, "*.log"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)) File.Delete(f);
        }
        catch { /* the service keeps running without a log */ }
    }

    public string Folder => _dir;

    // The day's file, starting a new one once the current is past the rotation size.
    private string FileFor(DateTime now)
    {
        for (int n = 1; ; n++)
        {
            // The first file of a day has no number; later ones are named .2.log, .3.log and so
            // on.
            string path = Path.Combine(_dir, n == 1 ? $"{now:yyyy-MM-dd}.log" : $"{now:yyyy-MM-dd}.{n}.log");
            var i = new FileInfo(path);
            // The search stops at 50, so that file keeps growing past MaxBytes and the loop always
            // ends.
            if (!i.Exists || i.Length < MaxBytes || n >= 50) return path;
        }
    }

    private void Write(string level, string msg)
    {
        try
        {
            // Local time, so files change at local midnight.
            DateTime now = DateTime.Now;
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {Scrub(msg)}{Environment.NewLine}";
            // Choosing the file and appending share the lock, so two threads cannot both pass the
            // size check and split a day unevenly.
            lock (_lock) File.AppendAllText(FileFor(now), line);
        }
        catch { /* losing one line is not worth crashing over */ }
    }

    /// <summary>
    /// "INFO " and "WARN " are padded to the width of "ERROR" so the columns line up.
    /// </summary>
    public void Info(string msg) => Write("INFO ", msg);
    public void Warn(string msg) => Write("WARN ", msg);

    public void Error(string msg, Exception? e = null) =>
        Write("ERROR", e == null ? msg : $"{msg}: {e.GetType().Name}: {e.Message}");

    // Query strings, session cookies and email addresses never reach a file. Applied on every line so a caller cannot skip it.
    // The query itself is replaced first: once redacted it no longer looks like an address or a cookie, so the two rules
    // after it never have to undo anything.
    private static readonly Regex Query = new(@"\?[^\s'""]*", RegexOptions.Compiled);
    private static readonly Regex Cookie = new(@"officially_session=[^;\s]*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@([A-Za-z0-9.-]+\.[A-Za-z]{2,})", RegexOptions.Compiled);

    public static string Scrub(string s)
    {
        s = Query.Replace(s, "?...");
        s = Cookie.Replace(s, "officially_session=***");
        return Email.Replace(s, m => "***@" + m.Groups[1].Value);
    }
}
