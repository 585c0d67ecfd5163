namespace DataRecoveryPro.Core.Scanning;

public enum DiscoveryMethod
{
    /// <summary>
    /// FileSystemRecord is the zero value and so the default method.
    /// </summary>
    FileSystemRecord,
    Signature,

    // The same methods under the names other readers give them.
    FileSystem = FileSystemRecord,
    FileTable = FileSystemRecord,
    FileSystemScan = FileSystemRecord,
    SignatureScan = Signature,
    RawScan = Signature,
    StructuralScan = FileSystemRecord,
}
