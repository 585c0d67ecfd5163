namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>A hash that takes its input in pieces and gives the digest once at the end.</summary>
public interface IIncrementalHash
{
    /// <summary>The digest size in bytes.</summary>
    int OutputSize { get; }

    /// <summary>Adds <paramref name="data"/> to the input hashed so far.</summary>
    void Append(ReadOnlySpan<byte> data);

    /// <summary>Writes the digest into the first <see cref="OutputSize"/> bytes of <paramref name="output"/>.</summary>
    void FinishInto(Span<byte> output);

    /// <summary>Returns the digest of everything appended.</summary>
    byte[] Finish();
}
