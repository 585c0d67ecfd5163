namespace DataRecoveryPro.App.ViewModels;

/// <summary>Whether the licence server can be reached.</summary>
public enum ConnectionState
{
    Checking,
    Connected,
    Unavailable,
}
