using System;
using System.Collections.Generic;

namespace DataRecoveryPro.App.Views;

/// <summary>
/// One accepted way to prove a volume's password: what the form offers,
/// and the operations behind it.
/// </summary>
public sealed record PasswordScheme(
    string Title, string Intro,
    IReadOnlyList<string> KeyDerivations,
    Func<string, int, string, (bool Ok, string Result)> Unlock)
{
    /// <summary>Whether the form offers the PIM field.</summary>
    public bool UsesPim { get; init; }

    /// <summary>Whether an empty password is accepted.</summary>
    public bool AllowsEmptyPassword { get; init; }

    /// <summary>
    /// Non-nullable but no initializer, so it can be null if not set.
    /// </summary>
    public string ChoiceLabel { get; init; }

    /// <summary>Unlocks with a key file's bytes standing in as the password.
    /// Null where the scheme has no such proof.</summary>
    public Func<byte[], string, (bool Ok, string Result)>? UnlockWithFile { get; init; }

    /// <summary>
    /// The key-file fields only matter when UnlockWithFile is non-null.
    /// </summary>
    public string KeyFileHint { get; init; } = "";
    public bool KeyFileTakesPassword { get; init; }
    public string KeyFileFilter { get; init; } = "";

    /// <summary>Several files pooled into one keyfile proof rather than
    /// each being a proof on its own. Null where the concept doesn't exist.</summary>
    public Func<string, int, string, IReadOnlyList<byte[]>, (bool Ok, string Result)>? UnlockWithKeyfiles { get; init; }

    /// <summary>
    /// Footer and ActionText lack defaults and stay null unless set.
    /// </summary>
    public string Footer { get; init; }
    public string ActionText { get; init; }
    public string BusyText { get; init; } = "Checking the password… Each key derivation takes a few seconds.";
}
