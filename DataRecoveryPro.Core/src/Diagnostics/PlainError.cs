using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataRecoveryPro.Core.Diagnostics;

/// <summary>
/// The one place a failure is turned into something a person can be shown.
///
/// <para><b>Plain English for the person at the screen.</b> Somebody should never be
/// asked to interpret "Win32 error 1117: The request could not be performed because of an
/// I/O device error." And the difference between error 19 (write-protected) and error 1117
/// (an I/O device error, the drive may be going) is the difference between a reassuring
/// sentence and a damaged disk.</para>
///
/// <para>Choosing what to show depends on the destination:</para>
/// <list type="bullet">
///   <item><description><b>Somebody reads it</b> — the status bar, an operation's error,
///     the message dialog — where it must be a sentence: use <see cref="For"/>.</description></item>
///   <item><description><b>A technician investigates</b> — the raw <c>ex.ToString()</c>
///     keeps type, stack, inner exceptions and HResult.</description></item>
///   <item><description><b>Both want the Windows code</b> — use <see cref="Win32CodeOf"/>,
///     which reads the exception's type and HResult before its message.</description></item>
/// </list>
///
/// <para><b>Not localised, and not trying to be.</b> This app is English. Every string here
/// is fixed.</para>
/// </summary>
public static partial class PlainError
{
    public const string AccessDenied = "Windows refused access. Make sure DRE Pro is running as administrator and that no other program is using it.";
    public const string NotFound = "The file, folder or drive could not be found. It may have been moved, renamed or disconnected.";
    public const string InUse = "Another program is using it. Close that program and try again.";
    public const string DiskFull = "The destination drive is full. Free some space or choose another drive.";
    public const string NotReady = "The drive is not ready. Check that it is connected and powered, then try again.";
    public const string Unreadable = "The drive could not read this area. It may have bad sectors.";
    public const string Disconnected = "The drive stopped answering or was disconnected.";
    public const string WriteProtected = "The drive is write-protected, so nothing can be written to it.";
    public const string PathTooLong = "The path is too long for Windows. Choose a shorter destination folder.";
    public const string BadName = "The name or path is not valid on Windows.";
    public const string NetworkDown = "The network location could not be reached.";
    public const string NoServer = "The server could not be reached. Check the internet connection and try again.";
    public const string Timeout = "The operation took too long and was stopped. Try again.";
    public const string NotSupported = "Windows does not support this for this drive.";
    public const string OutOfMemory = "There is not enough free memory. Close other programs and try again.";
    public const string Unexpected = "Something went wrong. The details are in Logs.";

    /// <summary>
    /// Every sentence this type can produce, fixed and concrete, so that a caller can
    /// recognise one of them.
    /// </summary>
    public static IReadOnlyList<string> Sentences { get; } =
    [
        AccessDenied, NotFound, InUse, DiskFull, NotReady, Unreadable, Disconnected,
        WriteProtected, PathTooLong, BadName, NetworkDown, NoServer, Timeout,
        NotSupported, OutOfMemory, Unexpected
    ];

    /// <summary>
    /// The sentence for a Windows error code, or <c>null</c> when the code is not one this
    /// program has a specific sentence for — because then there is no honest sentence, only
    /// the number, and the number is what the caller should keep.
    /// </summary>
    /// <remarks>
    /// Deliberately small. A code appears here only because a person can *act* on the
    /// distinction: "access denied" and "file not found" each need a different first move,
    /// and "the disk is full" is not the same problem as "the request could not be performed
    /// because of an I/O device error".
    /// </remarks>
    public static string? ForWin32(int code) => code switch
    {
        5 or 65 or 1314 => AccessDenied,
        2 or 3 or 15 or 161 => NotFound,                       // not found / no such drive / no such directory
        32 or 33 or 170 => InUse,                              // sharing violation / lock violation / busy
        39 or 112 or 1295 => DiskFull,                  // disk full / out of space on device
        21 or 1112 => NotReady,                                // device not ready / no media
        23 or 25 or 27 or 30 or 483 or 1117 or 1784 => Unreadable, // CRC, seek, sector not found, read fault, device errors
        31 or 55 or 121 or 433 or 1110 or 1167 or 1460 or 1617 => Disconnected, // device stopped answering or was removed
        19 => WriteProtected,
        206 => PathTooLong,                                    // filename or extension too long
        123 or 267 => BadName,                                 // invalid name / invalid directory name
        53 or 64 or 67 or 1231 or 1232 => NetworkDown,         // not found / lost / bad net name / unreachable
        1 or 50 => NotSupported,                               // invalid function / not supported
        8 or 14 or 1450 => OutOfMemory,                        // insufficient memory, out of memory resources
        _ => null
    };

    /// <summary>The sentence to show a person for a failure.</summary>
    public static string For(Exception ex)
    {
        // Unwrapping comes first so the code and type tests below see the real failure, not an
        // AggregateException or reflection wrapper.
        ex = Unwrap(ex);

        var code = ForWin32(Win32CodeOf(ex));

        // An own message takes precedence over the type-based sentences below, but a recognised
        // Windows code is still added to it.
        if (IsOwn(ex))
        {
            // Own failures own their text on purpose. When a Windows code is also recognised,
            // its sentence is added after the own one, unless the own one already says it.
            var own = Strip(ex.Message);

            if (code is null)
                return own.Length > 0 ? own : Unexpected;

            // Ordinal containment stops the same sentence appearing twice when own text already
            // embeds the fixed sentence.
            if (own.Length == 0 || own.Contains(code, StringComparison.Ordinal))
                return code;

            // Own text is given a full stop first, so "Copy failed" plus code 19 reads "Copy
            // failed. The drive is write-protected, so nothing can be written to it."
            return EndSentence(own) + " " + code;
        }

        if (code is not null)
            return code;

        // Foreign types last: a recognised Windows code is more specific than the type.
        switch (ex)
        {
            case UnauthorizedAccessException:
                return AccessDenied;
            case FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException:
                return NotFound;
            case PathTooLongException:
                return PathTooLong;
            case TimeoutException:
                return Timeout;
            // Only a cancellation caused by a timeout maps here; an ordinary cancellation falls
            // through to Unexpected.
            case OperationCanceledException when ex.InnerException is TimeoutException:
                return Timeout;
            case System.Net.Http.HttpRequestException:
                return NoServer;
            case OutOfMemoryException:
                return OutOfMemory;
            case PlatformNotSupportedException or NotSupportedException:
                return NotSupported;
            // These types often carry a readable message, so it is shown rather than the generic
            // sentence when it passes the technical check.
            case IOException or InvalidDataException or FormatException or InvalidOperationException:
            {
                // A readable message is kept unless it looks technical.
                var message = Strip(ex.Message);
                if (message.Length > 0 && !LooksTechnical(message))
                    return message;

                break;
            }
        }

        return Unexpected; // the raw is NOT lost: the log has it.
    }

    /// <summary>
    /// Removes Windows's own technical dressing from a message: error numbers, HRESULTs and
    /// device paths.
    /// </summary>
    public static string Strip(string message)
    {
        // Order matters: error numbers go first because their pattern also consumes a trailing
        // "(0x…)", which the HRESULT pattern would not match.
        var s = WindowsErrorPart().Replace(message, "");
        s = HResultPart().Replace(s, "");
        s = DevicePathPart().Replace(s, "");
        // Tidy what the removals leave behind.
        return Regex.Replace(s, @"\s{2,}", " ")
            .Replace(" .", ".").Replace(" ,", ",")
            .Replace("()", "")
            .Trim()
            .TrimEnd(':', ' ')
            .Trim();
    }

    /// <summary>
    /// The Windows error code behind an exception, or 0 when none can be found.
    ///
    /// <para>Handles: <see cref="Win32Exception"/>; an HResult that *encodes* a Win32 code
    /// (<c>0x80070019</c> → 19); and a message that names one.</para>
    /// </summary>
    public static int Win32CodeOf(Exception ex)
    {
        // A NativeErrorCode of 0 carries no information, so the HResult and message are tried
        // next.
        if (ex is Win32Exception w && w.NativeErrorCode != 0) return w.NativeErrorCode;

        // Only a high word of 0x8007 counts; for example HResult 0x80070019 gives 0x19, which is
        // 25. Any other facility falls through to the message.
        if ((ex.HResult & unchecked((int)0xFFFF_0000)) == unchecked((int)SeverityWinError))
            return ex.HResult & 0xFFFF;

        var match = WindowsErrorNumber().Match(ex.Message);
        // A message with no matching number, or one too large for int, yields 0, which ForWin32
        // maps to null.
        return match.Success && int.TryParse(match.Groups[1].Value, out var n) ? n : 0;
    }

    // 0x80070000 — FACILITY_WIN32 | SEVERITY_ERROR, which .NET stamps onto every Win32-derived
    // HResult, so checking the high word and keeping the low 16 bits recovers the code.

    private const uint SeverityWinError = 0x8007_0000;

    /// <summary>
    /// True for an exception this program threw itself, including one it re-threw with
    /// <c>throw new InvalidOperationException($"… {ex.Message}")</c>.
    ///
    /// <para>A wrap carries our own message, but its *type* is <c>InvalidOperationException</c> —
    /// indistinguishable from the runtime's own. So the thrower is checked as well, which for a
    /// wrap <i>is</i> our code.</para>
    /// </summary>
    private static bool IsOwn(Exception ex)
    {
        var ownType = ex.GetType().Namespace?.StartsWith("DataRecoveryPro", StringComparison.Ordinal) ?? false;
        if (ownType) return true;

        // TargetSite can be null for an exception never thrown, which counts as not own.
        var ownThrower =
            ex.TargetSite?.DeclaringType?.Namespace?.StartsWith("DataRecoveryPro", StringComparison.Ordinal) ?? false;
        // Only these four types qualify by thrower; an ArgumentException thrown from own code is
        // still treated as foreign.
        return ownThrower && ex is InvalidOperationException or IOException or InvalidDataException or NotSupportedException;
    }

    private static bool LooksTechnical(string text) =>
        text.Contains("0x", StringComparison.OrdinalIgnoreCase)
        || text.Contains("HRESULT", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Exception", StringComparison.Ordinal)
        || text.Contains(@"\\.\", StringComparison.Ordinal)
        || text.Contains("Parameter name", StringComparison.Ordinal)   // a code-contract parameter name
        || text.Contains("Object reference", StringComparison.Ordinal); // "Object reference not set to an instance of an object."

    private static string EndSentence(string s) =>
        s.EndsWith('.') || s.EndsWith('!') || s.EndsWith('?') ? s : s + ".";

    // The wrappers the runtime puts between the real exception and a caller.
    private static Exception Unwrap(Exception ex)
    {
        while (true)
        {
            // Only a single-inner aggregate is unwrapped; with several inners no one failure
            // represents the whole, so the aggregate stays.
            if (ex is AggregateException { InnerExceptions.Count: 1 } agg)
            {
                ex = agg.InnerExceptions[0];
                continue;
            }
            if (ex is TargetInvocationException { InnerException: { } tie })
            {
                ex = tie;
                continue;
            }
            if (ex is TypeInitializationException { InnerException: { } init })
            {
                ex = init;
                continue;
            }
            return ex;
        }
    }

    [GeneratedRegex(@"\b(?:Windows|Win32) error (\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsErrorNumber();

    // "Win32 error 483 (0x1E3) while reading …" starts with the code, and the sentence the
    // person sees should not.
    [GeneratedRegex(@"\s*\(?\b(?:Windows|Win32) error \d+(?:\s*\(0x[0-9A-F]+\))?\)?\.?", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsErrorPart();

    // "(Exception from HRESULT: 0x80070013)" — the COMException idiom, as in
    // "The media is write protected. (Exception from HRESULT: 0x80070013)".
    [GeneratedRegex(@"\s*\(?(?:Exception from )?HRESULT:?\s*0x[0-9A-F]{8}\)?\.?", RegexOptions.IgnoreCase)]
    private static partial Regex HResultPart();

    // A device path such as '\\.\PhysicalDrive1' that Windows put into its message.
    [GeneratedRegex(@"\s*:?\s*'?\\\\[.?]\\[^'\s]+'?", RegexOptions.IgnoreCase)]
    private static partial Regex DevicePathPart();
}
