namespace DataRecoveryPro.Core.Updates;

/// <summary>What <see cref="UpdateJournal.Reconcile"/> found and did at startup.</summary>
public enum UpdateReconcileOutcome
{
    /// <summary>There is no pending marker.</summary>
    NothingPending,

    /// <summary>The update had been applied; backups and the marker are cleared.</summary>
    Installed,

    /// <summary>
    /// The update was offline and the installed product is unchanged; the
    /// download and marker are removed, and nothing was installed.
    /// </summary>
    NotInstalled,
}
