namespace DataRecoveryPro.Core.Interop;

/// <summary>STORAGE_PROPERTY_ID values written into a raw property query.</summary>
internal enum PropertyId
{
    StorageDeviceProperty = 0,
    StorageAdapterProperty = 1,
    StorageAdapterProtocolSpecificProperty = 49,
    StorageDeviceProtocolSpecificProperty = 50,
}

/// <summary>STORAGE_QUERY_TYPE values written into a raw property query.</summary>
internal enum StorageQueryType
{
    PropertyStandardQuery = 0,
    PropertyExistsQuery = 1,
}

/// <summary>STORAGE_QUERY_TYPE under its short name.</summary>
internal enum StoragePropertyQuery
{
    Standard = 0,
    Exists = 1,
}

/// <summary>Device control codes used with <see cref="NativeMethods.DeviceIoControl"/>.</summary>
internal static class DeviceControlCode
{
    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY.</summary>
    public const uint QueryProperty = NativeMethods.IOCTL_STORAGE_QUERY_PROPERTY;
}

/// <summary>STORAGE_PROTOCOL_TYPE values, as the protocol-specific descriptor carries them.</summary>
internal static class StorageProtocolType
{
    public const int Unknown = 0;
    public const int Scsi = 1;
    public const int Ata = 2;
    public const int Nvme = 3;
    public const int Sd = 4;
}

/// <summary>STORAGE_PROTOCOL_NVME_DATA_TYPE values.</summary>
internal static class StorageProtocolNvmeDataType
{
    public const int Unknown = 0;
    public const int Identify = 1;
    public const int Logpage = 2;
    public const int Feature = 3;
}
