using System.Text.Json;
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>
/// The compatibility definitions in use on this computer: the last set the server sent, kept in
/// a file so it is there on the next start, and matched against a source's bytes so a report can
/// say which definition recognised the disk.
/// </summary>
public sealed class CompatDefinitionStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly object _gate = new();
    private CompatDefinitions? _current;

    /// <param name="path">The file the definitions are kept in.</param>
    public CompatDefinitionStore(string path)
    {
        _path = path;
    }

    /// <summary>The store in this program's data folder.</summary>
    public static CompatDefinitionStore Shared { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DataRecoveryPro", "compat-definitions.json"));

    /// <summary>The definitions in use; <see cref="CompatDefinitions.Empty"/> until a set has been received.</summary>
    public CompatDefinitions Current
    {
        get
        {
            lock (_gate)
            {
                return _current ??= Load();
            }
        }
    }

    /// <summary>
    /// The ids of every format whose signatures are found in <paramref name="reader"/> at their
    /// offsets. A format matches when any one of its signatures does.
    /// </summary>
    public IReadOnlyList<string> Match(ISectorReader reader)
    {
        var found = new List<string>();
        foreach (var format in Current.Formats)
        {
            foreach (var signature in format.Signatures)
            {
                if (signature.Bytes.Length == 0 || signature.Offset < 0
                    || signature.Offset + signature.Bytes.Length > reader.Length)
                    continue;
                var data = reader.Read(signature.Offset, signature.Bytes.Length);
                if (Matches(data, signature))
                {
                    found.Add(format.Id);
                    break;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Asks the server for newer definitions and, when it sends a set newer than the one in use and
    /// written for this version of the program, keeps it. Returns the version in use afterwards.
    /// </summary>
    /// <exception cref="InvalidDataException">The server sent definitions that cannot be read.</exception>
    public async Task<int> UpdateAsync(FeedbackClient client, string appVersion, CancellationToken cancellation = default)
    {
        var have = Current.Version;
        var (version, replacement) = await client.CompatAsync(have, cancellation);
        if (version <= have || string.IsNullOrEmpty(replacement))
            return have;

        CompatDefinitions received;
        try
        {
            received = JsonSerializer.Deserialize<CompatDefinitions>(replacement, Json)
                       ?? throw new InvalidDataException("The compatibility definitions are empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The compatibility definitions could not be read: " + ex.Message);
        }

        // Definitions written for a later program are not used by this one.
        if (received.Version <= have || received.Formats is null
            || (Version.TryParse(received.MinAppVersion, out var needed)
                && Version.TryParse(appVersion, out var running) && running < needed))
            return have;

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, replacement);
        File.Move(tmp, _path, overwrite: true);
        lock (_gate)
        {
            _current = received;
        }
        return received.Version;
    }

    private CompatDefinitions Load()
    {
        try
        {
            if (!File.Exists(_path)) return CompatDefinitions.Empty;
            var loaded = JsonSerializer.Deserialize<CompatDefinitions>(File.ReadAllText(_path), Json);
            return loaded is { Formats: not null } ? loaded : CompatDefinitions.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return CompatDefinitions.Empty;
        }
    }

    private static bool Matches(byte[] data, CompatSignature signature)
    {
        if (data.Length < signature.Bytes.Length) return false;
        for (var i = 0; i < signature.Bytes.Length; i++)
        {
            var mask = signature.Mask is { } m && i < m.Length ? m[i] : (byte)0xFF;
            if ((data[i] & mask) != (signature.Bytes[i] & mask)) return false;
        }
        return true;
    }
}
