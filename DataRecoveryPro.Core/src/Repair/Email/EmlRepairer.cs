using System.Buffers.Binary;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Recovers an individual mail message (.eml, .emlx, .nws) whose headers are
/// damaged.
/// <para>
/// An .emlx is not an .eml with a different name — it leads with a decimal byte
/// count of the message and ends with a property list. Here the message is
/// emitted in its standalone form, and an .emlx whose trailing plist is itself
/// damaged still yields its message.
/// </para>
/// </summary>
public sealed class EmlRepairer : IFileRepairer
{
    private const long MaxMessage = 256L * 1024 * 1024;

    private static readonly HashSet<string> Extensions = ["eml", "emlx", "nws"];

    public string Name => "Email Message Repair";

    IReadOnlySet<string> IFileRepairer.Extensions => Extensions;

    public bool Applies(RecoverableFile file)
        => Extensions.Contains(file.Extension)
           && file.SizeInBytes > 0
           && (file.IsDamaged || file.Confidence == RecoveryConfidence.Partial);

    public IReadOnlyList<RecoverableFile> Repair(
        ISectorReader reader, RecoverableFile file, Func<int> nextId, CancellationToken cancellation)
    {
        var bad = new List<(long Offset, int Length)>();
        // Messages are read up to 256 MB; anything past that is not seen.
        var data = Salvage.ReadAll(reader, file, MaxMessage, bad, cancellation);
        if (data.Length == 0)
        {
            return [];
        }

        // .emlx: a decimal first line names the message's length. The message
        // is taken from after that line; what follows it should be a complete
        // property list, and a short, unterminated or zero-filled tail counts
        // as damaged.
        var start = 0;
        var end = data.Length;
        var stripped = file.Extension == "emlx";
        var tailDamaged = false;
        // When the extension is emlx but no count line is found, the whole data is treated as a
        // plain message and nothing is noted as stripped.
        if (stripped && Emlx(data, out var at, out var length))
        {
            start = at;
            // The declared length is clamped to the data read, so a count larger than the file
            // leaves an empty tail, which is flagged as damaged.
            end = (int)Math.Min(data.Length, (long)at + length);
            var tail = data.AsSpan(end);
            // Under 16 bytes, no closing plist tag, or any zero byte marks the tail damaged.
            tailDamaged = tail.Length < 16 || tail.IndexOf("</plist>"u8) < 0 || tail.IndexOf((byte)0) >= 0;
        }
        else
        {
            stripped = false;
        }

        var analysis = EmlText.Repair(data, start, end);
        cancellation.ThrowIfCancellationRequested();

        // A damaged tail alone is enough to emit, because removing the prefix and tail is itself
        // the repair.
        if (!analysis.Usable || (!analysis.Changed && !tailDamaged))
        {
            return [];
        }

        var notes = new List<string>();
        if (analysis.Changed)
        {
            notes.Add("Reconstructed: " + string.Join(" ", analysis.Fixes));
        }

        if (stripped)
        {
            notes.Add(tailDamaged && !analysis.Changed
                ? "The Apple Mail details after the message are damaged; the message itself is whole and is saved as a standard .eml."
                : "It is saved as a standard .eml, which every mail program opens; Apple Mail's own details after the message are not kept.");
        }

        if (bad.Count > 0)
        {
            notes.Add($"{bad.Count:N0} unreadable stretch{(bad.Count == 1 ? "" : "es")} of the drive fell inside it.");
        }

        if (analysis.Subject is { Length: > 0 } subject)
        {
            notes.Add("Subject: " + subject);
        }

        notes.Add($"Found at byte {file.DataOffset:N0} (0x{file.DataOffset:X}) of the drive.");

        var budget = new LiteralBudget(64L * 1024 * 1024);
        // A stripped emlx is renamed to .eml because its prefix and plist are gone.
        var name = stripped ? Path.GetFileNameWithoutExtension(file.Name) + ".eml" : file.Name;
        var label = analysis.Changed ? analysis.Note : "Message Taken Out";
        var recovered = Salvage.Spliced(reader, file, nextId(), analysis.Pieces, budget,
            confidence: analysis.LostContent ? RecoveryConfidence.Partial : RecoveryConfidence.Partial,
            note: label,
            reasons: notes,
            name: name);

        if (recovered is null)
        {
            return [];
        }

        AuditLog.Info("repair", $"Mail message '{file.Name}': {label} ({analysis.Fixes.Count:N0} fix{(analysis.Fixes.Count == 1 ? "" : "es")}).");
        return [recovered];
    }

    /// <summary>
    /// True when the data opens with a decimal byte count on its first line;
    /// <paramref name="start"/> and <paramref name="length"/> then frame the message.
    /// </summary>
    private static bool Emlx(byte[] data, out int start, out int length)
    {
        start = length = 0;
        // The count line must end within the first 32 bytes; a newline at byte 0 means there is no
        // count.
        var newline = Array.IndexOf(data, (byte)'\n', 0, Math.Min(data.Length, 32));
        if (newline < 1)
        {
            return false;
        }

        var count = data.AsSpan(0, newline).Trim(" \t\r"u8);
        // At most ten digits and nothing else, so the parse below cannot overflow a long.
        if (count.Length > 10 || count.Length == 0 || count.IndexOfAnyExceptInRange((byte)'0', (byte)'9') >= 0)
        {
            return false;
        }

        if (!long.TryParse(count, out var n) || n <= 0 || n > int.MaxValue)
        {
            return false;
        }

        start = newline + 1;
        length = (int)n;
        return true;
    }
}
