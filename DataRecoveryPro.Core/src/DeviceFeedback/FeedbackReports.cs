/*
 * Holds the inputs for a device report. FeedbackSource ties a sector reader to an index and a
 * display name, and FeedbackForm collects the details the person fills in, with empty strings and
 * zeros as defaults.
 */
using DataRecoveryPro.Core.Devices;

namespace DataRecoveryPro.Core.DeviceFeedback
{
    /// <summary>
    /// One thing the person chose to include in the report.
    /// </summary>
    public sealed record FeedbackSource(ISectorReader Reader, int Index, string DisplayName);

    public sealed class FeedbackForm
    {
        public DeviceCategory Category { get; set; } = DeviceCategory.Other;
        public string Filesystem { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";
        public string Controller { get; set; } = "";
        public string Firmware { get; set; } = "";
        public string Connection { get; set; } = "";
        public string Notes { get; set; } = "";

        /// <summary>
        /// The RAID and CCTV fields stay empty or zero unless set. Nothing here checks them against
        /// Category.
        /// </summary>
        public string RaidLevel { get; set; } = "";
        public string RaidParity { get; set; } = "";
        public int RaidStripeKb { get; set; }
        public long RaidStartOffset { get; set; }

        public int CctvChannels { get; set; }
        public string CctvRecordingFormat { get; set; } = "";

        public FeedbackScanMode ScanMode { get; set; }
    }
}
