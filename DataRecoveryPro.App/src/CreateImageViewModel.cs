using System;
using System.IO;
using System.Runtime.CompilerServices;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Imaging;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App;

/// <summary>
/// A step in the wizard's stepper. <see cref="IsCurrent"/> and <see cref="IsDone"/>
/// are derived from the current step number passed to <see cref="MoveTo"/>.
/// </summary>
public sealed class WizardStep : ObservableObject
{
    private int _current;

    public WizardStep(int number, string title, string subtitle)
    {
        Number = number;
        Title  = title;
        Subtitle = subtitle;
        _current = 1;
    }

    public int Number { get; }
    public string Title { get; }
    public string Subtitle { get; }

    /// <summary>
    /// Every step starts at 1 until MoveTo is called; with current 3, step 3 is current and steps 1
    /// and 2 are done.
    /// </summary>
    public bool IsCurrent => _current == Number;
    public bool IsDone    => _current  > Number;

    public bool IsLast => Number == 4;

    public void MoveTo(int current)
    {
        _current = current;
        // IsCurrent and IsDone are computed, so they must be raised here or bound views keep the
        // old state.
        Raise(nameof(IsCurrent)); Raise(nameof(IsDone));
    }
}

/// <summary>
/// One row of the Create-Image wizard's image-format grid. <see cref="Group"/> is
/// the group label; <see cref="Format"/> carries the format enum directly.
/// <c>RawExtension</c> defaults to "img".
/// </summary>
public sealed record ImageFormatChoice(string Group, string Name, string Extension, string Hint, ImageFormat Format, string RawExtension = "img")
{
    public bool CanSplit => ImageLayout.CanSplit(Format);
    /// <summary>
    /// VirtualBoxChunked gets its own label ahead of the CanSplit check.
    /// </summary>
    public string SplitTag => Format switch
    {
        ImageFormat.Vmdk => "Single File Or 2 GB Files",
        _                              => CanSplit ? "Single File Or Segments" : "Single File Only"
    };
}

/// <summary>
/// One row of the segment-size picker. Stored in MB so the picker stays
/// integer-valued; <see cref="Bytes"/> is the same size in bytes.
/// </summary>
public sealed record SegmentSizeChoice(int Mb, string Name)
{
    /// <summary>
    /// Shifting by 20 multiplies by 1,048,576, so 4096 MB gives 4,294,967,296 bytes; the cast to
    /// long comes first so sizes of 2048 MB and above do not overflow int.
    /// </summary>
    public long Bytes => (long)Mb << 20;
}
