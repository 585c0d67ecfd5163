namespace DataRecoveryPro.Core.Diagnosis.SectorView;

#region fields and spans

/// <summary>One value in a decoded structure, and where it is in the data.</summary>
/// <param name="Name">What the field is.</param>
/// <param name="Value">It already formatted: a UUID, an LBA, a date, a list of flags.</param>
/// <param name="Offset">Offset of the first byte within the buffer.</param>
/// <param name="Length">How many bytes it occupies.</param>
public sealed record TemplateField(string Name, string Value, int Offset, int Length);

/// <summary>One contiguous group of fields drawn as one region of the grid.</summary>
/// <param name="Title">Heading shown above the group.</param>
/// <param name="Note">
/// One line of context that is not a field but that the reader needs to interpret them, or that
/// connects this group to another one - "Start of slot 0: the second copy is written first so that a
/// failed write cannot corrupt both". <c>null</c> when a heading is enough.
/// </param>
/// <param name="Fields">The fields, in offset order, contiguous.</param>
public sealed record TemplateSection(string Title, IReadOnlyList<TemplateField> Fields, string? Note = null);

#endregion

#region context

/// <summary>
/// The extra numbers a structure's location elsewhere in the drive determines: a GPT header is only
/// legible once the LBA its partition entries start at is known.
/// </summary>
/// <param name="GptEntriesLba">LBA the GPT partition entries start at, if known.</param>
/// <param name="GptEntryCount">How many GPT entries there are, if known.</param>
/// <param name="GptEntrySize">Bytes per GPT entry, if known.</param>
public sealed record SectorContext(long GptEntriesLba = -1, int GptEntryCount = 0, int GptEntrySize = 128);

#endregion
