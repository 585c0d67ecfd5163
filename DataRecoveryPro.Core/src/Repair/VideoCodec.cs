/*
 * Two codecs; H264 has ordinal zero, so it is the default.
 */
namespace DataRecoveryPro.Core.Repair;

public enum VideoCodec { H264, H265 }
