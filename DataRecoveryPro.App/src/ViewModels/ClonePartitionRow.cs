/*
 * Wraps one layout partition as a selectable row, exposing a translated title, a formatted size
 * and a role label. Setting IsIncluded calls the owner's callback when Set reports a change, while
 * SetQuietly updates the field and raises the notification without calling it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.App.Services;
using DataRecoveryPro.Core.Cloning;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.App.ViewModels;

public sealed class ClonePartitionRow : ObservableObject
{
    private readonly System.Action _changed;
    private bool _isIncluded;
    private bool _isLocked;

    public ClonePartitionRow(LayoutPartition partition, System.Action changed)
    {
        _changed = changed;
        Model = partition;
    }

    public LayoutPartition Model { get; }
    public string Title => Loc.Instance.TranslateExact(Model.Description);
    public string SizeText => DestinationGuard.FormatBytes(Model.LengthBytes);
    /// <summary>
    /// Any role not matched here falls through to "Data".
    /// </summary>
    public string RoleText => Model.Role switch
    {
        PartitionRole.Windows => "Windows",
        PartitionRole.EfiSystem => "Boot",
        PartitionRole.MicrosoftReserved => "Reserved",
        PartitionRole.Recovery => "Recovery",
        _ => "Data"
    };

    /// <summary>
    /// These are the same four roles that get their own label in RoleText.
    /// </summary>
    public bool IsSystem => Model.Role is PartitionRole.Windows or PartitionRole.EfiSystem or PartitionRole.MicrosoftReserved or PartitionRole.Recovery;

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            if (Set(ref _isIncluded, value))
            {
                _changed();
            }
        }
    }

    /// <summary>
    /// Skips the owner callback, so bulk updates by the owner do not call back into it.
    /// </summary>
    internal void SetQuietly(bool value)
    {
        _isIncluded = value;
        Raise(nameof(IsIncluded));
    }
    /// <summary>
    /// A change to IsLocked only raises notification and never calls the owner callback.
    /// </summary>
    public bool IsLocked { get => _isLocked; set => Set(ref _isLocked, value); }
}
