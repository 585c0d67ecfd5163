using System.Collections.Generic;
using DataRecoveryPro.Core.Diagnosis.SectorView;
using System.Globalization;

namespace DataRecoveryPro.App.ViewModels
{
    /// <summary>A named sector position.</summary>
    public sealed record SectorLandmark(string Name, long Sector)
    {
        /// <summary>The sector as a culture-grouped string.</summary>
        public string SectorText => Sector.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>One titled layout section: its named rows and an optional note.</summary>
    public sealed record TemplateSectionRow(
        string Title,
        string? Note,
        IReadOnlyList<TemplateField> Fields)
    {
        /// <summary>Whether the section carries a note line worth rendering.</summary>
        public bool HasNote => !string.IsNullOrEmpty(Note);
    }
}
