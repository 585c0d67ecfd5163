namespace DataRecoveryPro.App;

/// <summary>What the drive-selection step shows: the landing of all locations, or one drive's detail.</summary>
public enum LocationView
{
    Locations,
    DriveDetail,
}
