namespace DataRecoveryPro.Core.FileSystems;

/// <summary>The type code at the start of every NTFS attribute header. Codes the reader does
/// not name (such as $VOLUME_NAME, 0x60) are cast from their raw value.</summary>
internal enum NtfsAttributeType : uint
{
    StandardInformation = 0x10,
    AttributeList = 0x20,
    FileName = 0x30,
    Data = 0x80,
    IndexRoot = 0x90,
    IndexAllocation = 0xA0,
    Bitmap = 0xB0,
}
