using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>
/// What a self-encrypting drive says about itself in its TCG level 0 discovery: which
/// security subsystem class it implements, whether locking is on, whether it is locked,
/// and whether it shows its shadow MBR in place of the real drive.
/// </summary>
/// <remarks>
/// The layout is the one the TCG Storage Architecture Core Specification gives: a 48-byte
/// header whose first four bytes hold the length of what follows them, then feature
/// descriptors of a two-byte code, a version byte and a length byte, each followed by
/// that many bytes of data. All numbers are big-endian.
/// </remarks>
public sealed class TcgDiscovery
{
    private const ushort LockingFeature = 0x0002;
    private const ushort EnterpriseFeature = 0x0100;
    private const ushort Opal1Feature = 0x0200;
    private const ushort Opal2Feature = 0x0203;
    private const ushort OpaliteFeature = 0x0301;
    private const ushort Pyrite1Feature = 0x0302;
    private const ushort Pyrite2Feature = 0x0303;
    private const ushort RubyFeature = 0x0304;

    private TcgDiscovery() { }

    /// <summary>The subsystem class, as the list names it: "TCG Opal", "TCG Pyrite", "TCG Enterprise"…</summary>
    public string Name { get; private init; } = "TCG";

    /// <summary>The first ComID the drive's subsystem class answers on.</summary>
    public ushort BaseComId { get; private init; }

    /// <summary>Whether the drive implements locking at all.</summary>
    public bool LockingSupported { get; private init; }

    /// <summary>Whether locking has been switched on (a password has been set).</summary>
    public bool LockingEnabled { get; private init; }

    /// <summary>Whether any locking range is locked now.</summary>
    public bool Locked { get; private init; }

    /// <summary>Whether the shadow MBR is switched on.</summary>
    public bool MbrEnabled { get; private init; }

    /// <summary>Whether the shadow MBR has been marked done, so the real drive shows.</summary>
    public bool MbrDone { get; private init; }

    /// <summary>The drive presents its shadow MBR (a start-up screen) instead of its data.</summary>
    public bool ShowsShadowMbr => MbrEnabled && !MbrDone;

    /// <summary>
    /// Whether it can be unlocked here: Opal, Opalite, Pyrite and Ruby drives can; an
    /// Enterprise drive cannot.
    /// </summary>
    public bool CanUnlock { get; private init; }

    /// <summary>
    /// Whether the list of security protocols a drive returns (SECURITY PROTOCOL IN,
    /// protocol 0) includes protocol 1, TCG. The list's length is at bytes 6 and 7, the
    /// protocol numbers follow from byte 8.
    /// </summary>
    public static bool ListsTcg(byte[] protocolList)
    {
        ArgumentNullException.ThrowIfNull(protocolList);
        if (protocolList.Length < 8) return false;
        int count = BinaryPrimitives.ReadUInt16BigEndian(protocolList.AsSpan(6, 2));
        int end = Math.Min(protocolList.Length, 8 + count);
        for (int i = 8; i < end; i++)
        {
            if (protocolList[i] == 0x01) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads a level 0 discovery answer. Null when it holds no subsystem class this program
    /// knows, or is too short to be one.
    /// </summary>
    public static TcgDiscovery? Parse(byte[] discovery)
    {
        ArgumentNullException.ThrowIfNull(discovery);
        if (discovery.Length < 48) return null;

        // The length field counts the bytes after itself; the answer is never read past the buffer.
        long declared = BinaryPrimitives.ReadUInt32BigEndian(discovery.AsSpan(0, 4));
        int end = (int)Math.Min(discovery.Length, 4 + declared);

        string? name = null;
        ushort comId = 0;
        bool canUnlock = false;
        byte locking = 0;
        bool hasLocking = false;

        for (int at = 48; at + 4 <= end;)
        {
            ushort code = BinaryPrimitives.ReadUInt16BigEndian(discovery.AsSpan(at, 2));
            int length = discovery[at + 3];
            int data = at + 4;
            if (data + length > end) break;

            switch (code)
            {
                case LockingFeature when length >= 1:
                    locking = discovery[data];
                    hasLocking = true;
                    break;
                case EnterpriseFeature or Opal1Feature or Opal2Feature or OpaliteFeature
                    or Pyrite1Feature or Pyrite2Feature or RubyFeature when length >= 2:
                    // The first subsystem class listed is the one the drive is driven by.
                    if (name is null)
                    {
                        comId = BinaryPrimitives.ReadUInt16BigEndian(discovery.AsSpan(data, 2));
                        name = code switch
                        {
                            EnterpriseFeature => "TCG Enterprise",
                            Opal1Feature => "TCG Opal 1.0",
                            Opal2Feature => "TCG Opal",
                            OpaliteFeature => "TCG Opalite",
                            Pyrite1Feature or Pyrite2Feature => "TCG Pyrite",
                            _ => "TCG Ruby",
                        };
                        canUnlock = code != EnterpriseFeature;
                    }
                    break;
            }
            at = data + length;
        }

        if (name is null) return null;
        return new TcgDiscovery
        {
            Name = name,
            BaseComId = comId,
            CanUnlock = canUnlock,
            LockingSupported = hasLocking && (locking & 0x01) != 0,
            LockingEnabled = hasLocking && (locking & 0x02) != 0,
            Locked = hasLocking && (locking & 0x04) != 0,
            MbrEnabled = hasLocking && (locking & 0x10) != 0,
            MbrDone = hasLocking && (locking & 0x20) != 0,
        };
    }
}
