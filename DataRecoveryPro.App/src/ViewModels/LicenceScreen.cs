namespace DataRecoveryPro.App.ViewModels;

/// <summary>The screen the Licence page shows.</summary>
public enum LicenceScreen
{
    /// <summary>The licence's state and what can be done with it.</summary>
    Overview,
    /// <summary>Activation over the internet.</summary>
    Online,
    /// <summary>Activation by machine code and activation key, without a connection.</summary>
    Offline,
    /// <summary>An offline activation key being checked.</summary>
    OfflineVerifying,
    /// <summary>An activation or deactivation that failed.</summary>
    Error,
    /// <summary>An activation that succeeded.</summary>
    Success,
    /// <summary>The licence was deactivated; the code to free its seat is shown.</summary>
    Deactivated,
}
