namespace DataRecoveryPro.Core.FileSystems;

/// <summary>The namespace byte of a $FILE_NAME attribute: which naming rules the name follows.</summary>
internal enum NtfsNamespace : byte
{
    Posix = 0,
    Win32 = 1,
    Dos = 2,
    Win32AndDos = 3,
}
