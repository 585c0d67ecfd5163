using System.Threading;

namespace DataRecoveryPro.Core.Repair;

public static partial class VideoRebuilder
{
    /// <summary>
    /// Decodes an Annex B byte stream so that candidate stream settings can be tested.
    /// </summary>
    internal interface IStreamProbe
    {
        /// <summary>
        /// When luma is set, decoded luma data is also returned, optionally in strips.
        /// </summary>
        ProbeResult Decode(byte[] annexB, bool luma, CancellationToken cancellation, int strip = 0);
    }
}
