using System.Text;

namespace DataRecoveryPro.Core.Diagnostics;

/// <summary>
/// The program's own diary. Every operation can leave a line here, so that if something
/// goes wrong the person has something honest to look at instead of a blank message.
///
/// Two very different kinds of line live in here, and they should not be confused:
///
///  - What the program is doing: "scanning PhysicalDrive1", "copying, 8% done".
///  - What went wrong underneath: "Windows error 1117 (a CRC error in data)".
///
/// The second kind is the whole point. A status bar that says "Recovery error: the request
/// could not be performed because of an I/O device error." — which is what Win32 error 1117
/// looks like once .NET has translated it — tells a sales assistant absolutely nothing about
/// whether the data is gone or one re-read away from appearing.
/// </summary>
public static class AuditLog
{
    /// <summary>
    /// The in-memory copy is trimmed from the oldest end once it passes this, so the Logs view
    /// shows at most the last 2000 lines.
    /// </summary>
    private const int MaxBufferedEntries = 2000;

    private static readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> _buffer = new();
    private static readonly Lock _fileGate = new();

    // Lines that arrive while a drive is held. Kept in memory, flushed when the hold is
    // released, so the record of what happened during the hold is not lost.
    private static readonly System.Collections.Generic.Queue<LogEntry> _held = new();
    /// <summary>
    /// Counted under the same lock as _held and reset on flush, so the warning written at release
    /// reports only lines lost during that hold.
    /// </summary>
    private static int _heldDropped;
    private const int MaxHeldEntries = 50_000; // bounded: the gate is held, the drive should not be

    /// <summary>Raised for every line, on whatever thread wrote it. Subscribers marshal themselves.</summary>
    public static event Action<LogEntry>? Written;

    /// <summary>The log file, named for the day the program started.</summary>
    public static string LogFilePath { get; }

    /// <summary>The lines written this session, oldest first, for the in-app Logs view.</summary>
    public static IReadOnlyList<LogEntry> Entries => _buffer.ToArray();

    static AuditLog()
    {
        // Computed once, so a session that runs past midnight keeps writing to the file named for
        // the day it started.
        LogFilePath = BuildLogPath();

        // While the application's data writes are held, appending to the log file is paused
        // too. The hold is checked here, in the write path every operation passes through,
        // so a caller cannot forget it. The in-memory log and the Written event still see
        // every line, in order.
        //
        // Lines written while the hold is up are kept in memory and put on disk the moment it
        // is released.
        Safety.AppDataWriteHold.Released += FlushHeld;
    }

    /// <summary>A condition worth almost nothing in a diagnostic log besides noise.</summary>
    public static void Trace(string category, string message) => Write(LogLevel.Trace, category, message);
    public static void Debug(string category, string message) => Write(LogLevel.Debug, category, message);
    public static void Info(string category, string message) => Write(LogLevel.Info, category, message);
    public static void Warning(string category, string message) => Write(LogLevel.Warning, category, message);
    public static void Error(string category, string message) => Write(LogLevel.Error, category, message);
    public static void Critical(string category, string message) => Write(LogLevel.Critical, category, message);

    /// <summary>
    /// Pass a sentence _someone wrote_ — not an exception's <c>ToString()</c> and not a Win32
    /// message. Use <see cref="PlainError.For"/> for a caught exception, and
    /// <see cref="PlainError.ForWin32"/> for a raw error code. This method writes whatever it
    /// is given, so what it is given decides whether Logs is legible.
    /// </summary>
    public static void Write(LogLevel level, string category, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, category, OneLine(message ?? ""));

        // Enqueue then trim is not atomic across threads, so the count can briefly exceed the
        // limit; only the oldest lines are removed.
        _buffer.Enqueue(entry);
        while (_buffer.Count > MaxBufferedEntries)
            _buffer.TryDequeue(out _);

        // The file append happens on the writer's thread, before subscribers are told, so a slow
        // disk delays the Written event.
        AppendToFile(entry);

        try { Written?.Invoke(entry); } catch { /* a broken subscriber must not break the writer */ }
    }

    /// <summary>
    /// One message is one line. Control characters are escaped so that every record stays on
    /// a line of its own.
    /// </summary>
    /// <param name="message">The logged message that may contain control characters.</param>
    /// <returns>The same message with any control characters escaped.</returns>
    internal static string OneLine(string message)
    {
        // Not a rejection: the last thing that catches a bad input should not be the thing
        // that silently drops it. Readable characters stay; anything else becomes visible.

        static bool IsPlain(char ch)
            => ch == '\t' || ch >= ' ' && ch != '\u007f' && ch != '\u0085' && ch != '\u2028' && ch != '\u2029';

        // The common case returns the same string with no allocation; the builder below runs only
        // when something needs escaping.
        if (message.All(IsPlain))
            return message;

        var sb = new StringBuilder(message.Length + 8);
        foreach (var ch in message)
        {
            // Tab passes through. CR and LF get their familiar escapes; any other control
            // character becomes \x followed by its hex value, e.g. an escape character becomes
            // \x1B.
            if (IsPlain(ch)) sb.Append(ch);
            else if (ch == '\r') sb.Append("\\r");
            else if (ch == '\n') sb.Append("\\n");
            else sb.Append($"\\x{(int)ch:X2}");
        }
        return sb.ToString();
    }

    // While the hold is up, lines are kept in memory instead of being written to disk.
    private static void AppendToFile(LogEntry entry)
    {
        // Checked on every line, so lines logged after the hold is taken go to memory even if an
        // earlier append is still running.
        if (Safety.AppDataWriteHold.IsHeld)
        {
            lock (_held)
            {
                _held.Enqueue(entry);
                // Past 50,000 held lines the oldest are discarded first, so what survives a long
                // hold is its most recent part.
                while (_held.Count > MaxHeldEntries)
                {
                    _held.Dequeue();
                    _heldDropped++;
                }
            }
            return;
        }

        try
        {
            using var gate = _fileGate.EnterScope();
            // Up to five failed attempts are retried 15 ms apart, about 75 ms in all; a sixth
            // IOException escapes the filter and is swallowed below.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.AppendAllText(LogFilePath, entry + Environment.NewLine, Encoding.UTF8);
                    break;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(15);
                }
            }
        }
        catch (IOException) { }            // the in-memory log still has it; view that
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Runs when the hold is released. What was said while it was held is written now, in order,
    /// after anything that reached the file before the hold was taken. If lines had to be
    /// dropped, a warning saying how many comes first.
    ///
    /// Bounded at <see cref="MaxHeldEntries"/> so that a long hold cannot become an unbounded
    /// amount of memory or an unbounded write at the end of it.
    /// </summary>
    private static void FlushHeld()
    {
        LogEntry[] pending;
        int dropped;
        lock (_held)
        {
            // The queue is copied and cleared under the lock, so lines arriving during the file
            // write start a fresh queue instead of being written twice.
            pending = _held.ToArray();
            _held.Clear();
            dropped = _heldDropped;
            _heldDropped = 0;
        }

        // A release with nothing held leaves the file untouched.
        if (pending.Length == 0 && dropped == 0) return;

        var text = new StringBuilder();
        // The warning is stamped at flush time, so it carries a later time than the held lines
        // written after it.
        if (dropped > 0)
            text.AppendLine(new LogEntry(DateTime.Now, LogLevel.Warning, "log",
                $"{dropped:N0} earlier lines were held in memory while this drive was being " +
                "recovered and were not kept.").ToString());
        foreach (var entry in pending)
            text.AppendLine(entry.ToString());

        try
        {
            using var gate = _fileGate.EnterScope();
            // A single append for the whole batch keeps held lines together; unlike AppendToFile,
            // a failure here is not retried and the batch is lost from the file.
            File.AppendAllText(LogFilePath, text.ToString(), Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string BuildLogPath()
    {
        try
        {
            // An environment variable can point the log at other storage, for example so that
            // running tests does not fill the real log.
            var fromEnvironment = Environment.GetEnvironmentVariable("DREPRO_LOG_DIR");
            // An empty variable counts as unset and falls back to the per-user folder.
            var dir = fromEnvironment is { Length: > 0 }
                ? fromEnvironment
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DataRecoveryPro", "logs");
            Directory.CreateDirectory(dir);
            // A single date-stamped name per day, so runs on the same day share one file and
            // append to it.
            return Path.Combine(dir, $"drp-{DateTime.Now:yyyy-MM-dd}.log");
        }
        catch
        {
            // not BaseDirectory: the program is installed under Program Files, where every
            // write needs elevation, and which may be the very disk being recovered.
            return Path.Combine(Path.GetTempPath(), $"drp-{DateTime.Now:yyyy-MM-dd}.log");
        }
    }
}
