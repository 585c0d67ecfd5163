using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>
/// Unlocks a TCG Opal 2.x drive (NVMe and SATA) for reading, through its own
/// SECURITY PROTOCOLS: no third-party command line is needed, even when the
/// drive was locked through one.
///
/// A session is opened as Admin1 or User1, Locking.GlobalRange.ReadLocked is set
/// to 0, and the session is closed. No password and no on-disk encryption key
/// is ever changed.
/// The message formats are taken from the open TCG Storage Security Subsystem
/// Class specification and from sedutil's documented command line.
/// </summary>
public static class TcgOpal
{
    /// <summary>Security protocol 0: the list of protocols the drive supports.</summary>
    public const byte ProtocolInfo = 0;

    /// <summary>Security protocol 1: TCG, the protocol the commands below use.</summary>
    public const byte ProtocolTcg = 1;

    #region TCG Storage Security Subsystem Class object ids

    internal const ulong SessionManager = 0xFF;           // SMUID
    internal const ulong StartSessionMethod = 0x0000_0000_0000_FF02;
    internal const ulong SyncSessionMethod = 0x0000_0000_0000_FF03;
    internal const ulong SetMethod = 0x0000_0006_0000_0017;
    internal const ulong LockingSp = 0x0000_0205_0000_0002;
    internal const ulong GlobalRange = 0x0000_0802_0000_0001;
    internal const ulong MbrControl = 0x0000_0803_0000_0001;
    internal const ulong Admin1 = 0x0000_0009_0001_0001;
    internal const ulong User1 = 0x0000_0009_0003_0001;

    /// <summary>Locking.GlobalRange.ReadLocked.</summary>
    internal const uint ReadLockedColumn = 0x0000_0007;

    /// <summary>MBRControl.Done: 0 while the drive shows its startup screen instead of the real drive.</summary>
    internal const uint MbrDoneColumn = 0x0000_0002;

    /// <summary>
    /// Host session number sent with StartSession. The drive echoes it in its
    /// answer, together with its own session number, which is what is used for
    /// the rest of the session.
    /// </summary>
    internal const uint HostSessionId = 0x4452_4550; // "DREP"

    #endregion

    /// <summary>
    /// Lists what the drive supports through its own TCG security protocol.
    /// Null when the drive does not answer (for example when its USB adapter
    /// does not pass SECURITY PROTOCOL IN).
    /// </summary>
    public static TcgDiscovery? Discover(ITrustedPort port)
    {
        // A null port throws rather than returning null, so null here always means the drive gave
        // no usable answer.
        ArgumentNullException.ThrowIfNull(port);

        // Protocol list plus a level 0 discovery.
        byte[]? info = port.Receive(ProtocolInfo, 0, 512);
        // Asking the TCG protocol for discovery on a drive that does not list it could fail or be
        // misread, so the protocol list is checked first.
        if (info is null || !TcgDiscovery.ListsTcg(info))
            return null;

        // ComID 1 on protocol 1 is the level 0 discovery request; 2048 bytes leaves room for the
        // feature descriptors.
        byte[]? features = port.Receive(ProtocolTcg, 1, 2048);
        return features is null ? null : TcgDiscovery.Parse(features);
    }

    /// <summary>
    /// Turns the password as the user typed it into the credential blob the
    /// locking SP expects. For a raw password that is the UTF-8 bytes; with
    /// sedutil's hashed form the password is derived as sedutil does
    /// (PBKDF2-HMAC-SHA1, 75000 iterations, salt = serial number, 32 bytes).
    /// </summary>
    public static byte[] Credential(string password, OpalPasswordForm form, string serialNumber)
    {
        // The raw bytes are the hash input as well, so they are wiped in the finally block once
        // the hash is done.
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(password);
        // The raw form returns the array itself, so the caller owns it and the finally block below
        // never clears it.
        if (form == OpalPasswordForm.Raw) return raw;

        try
        {
            // The salt is always 20 bytes. A shorter serial is padded with spaces and a longer one
            // is cut, so "AB12" gives "AB12" plus 16 spaces.
            byte[] salt = new byte[20];
            Array.Fill(salt, (byte)' ');
            System.Text.Encoding.ASCII.GetBytes(serialNumber.Length > 20 ? serialNumber[..20] : serialNumber)
                .CopyTo(salt, 0);
            // The same password and serial always give the same 32 bytes. Any change in
            // iterations, salt padding or length gives a credential the drive rejects as a wrong
            // try.
            return Rfc2898DeriveBytes.Pbkdf2(raw, salt, 75000, HashAlgorithmName.SHA1, 32);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Unlocks the drive's readable ranges: opens an SP session as <paramref name="authority"/>,
    /// clears Locking.GlobalRange.ReadLocked, marks the MBR shadow done, and closes the
    /// session. The drive keeps the change until the next power cycle; nothing
    /// on the platter is modified. If the drive cannot be unlocked for reading,
    /// the existing lock state is left alone.
    /// </summary>
    public static OpalUnlockResult Unlock(ITrustedPort port, TcgDiscovery discovery, byte[] credential,
        OpalAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(port);
        ArgumentNullException.ThrowIfNull(discovery);

        // The checks below never send anything to the drive, so no wrong try is counted when there
        // is nothing to do.
        if (!discovery.CanUnlock)
            return new OpalUnlockResult(false,
                "This drive uses TCG Enterprise locking, which DRE Pro cannot open. Unlock it with the tool that locked it.");

        // A drive that is unlocked but still shows its startup screen still goes through the
        // session, so that MBR Done can be set.
        if (!discovery.Locked && !discovery.ShowsShadowMbr)
            return new OpalUnlockResult(true, "The drive is already unlocked.");

        // Every frame in this session, including EndOfSession, goes to this ComID.
        ushort comId = discovery.BaseComId;

        // StartSession(HostSessionID, SP, write, authority, credential), TCG Core SPC.
        var start = new TokenWriter()
            .Call(SessionManager, StartSessionMethod)
            .StartList()
                .UInt(HostSessionId)
                .Uid(LockingSp)
                .UInt(1).StartName().UInt(0).Bytes(credential).EndName()
                .StartName().UInt(3).Uid(authority == OpalAuthority.Admin1 ? Admin1 : User1).EndName()
            .EndList()
            .EndOfData()
            .Status();

        // Session numbers 0 and 0 tell the drive that this packet goes to the session manager and
        // not to an open session.
        List<Token>? reply = Exchange(port, comId, 0, 0, start.ToArray());
        if (reply is null)
            return new OpalUnlockResult(false,
                "The drive did not answer. Its USB adapter may not pass security commands: connect it by SATA or NVMe and try again.");

        // A reply with no readable status counts as 63, so it fails rather than being taken as
        // success.
        uint status = StatusOf(reply);
        if (status != 0)
            return new OpalUnlockResult(false, StatusMessage(status));

        // A session that did open but gave unreadable numbers cannot be closed here, because
        // EndOfSession needs the TPer's number.
        if (!SessionNumbers(reply, out uint tperSession, out uint hostSession))
            return new OpalUnlockResult(false,
                "The drive's answer to the session request could not be read. Nothing was changed.");

        // The session is always closed, even when the change could not be made.
        try
        {
            // Locking.GlobalRange.ReadLocked = 0: every range becomes readable.
            var clear = new TokenWriter()
                .Call(GlobalRange, SetMethod)
                .SetColumn(ReadLockedColumn, 0)
                .EndOfData()
                .Status();
            List<Token>? cleared = Exchange(port, comId, tperSession, hostSession, clear.ToArray());
            // A missing reply is turned into a nonzero status, so it is never taken as success.
            uint clearStatus = cleared is null ? 63 : StatusOf(cleared);
            if (clearStatus != 0)
                return new OpalUnlockResult(false,
                    clearStatus == 1 ? "The password is right, but this authority may not unlock the drive. Try the Admin1 password." :
                    StatusMessage(clearStatus));

            // Some machines show a startup screen instead of the real drive
            // while the MBR shadow is enabled but not done. Marking it done
            // shows the real drive until the next power cycle.
            if (discovery.MbrEnabled && !discovery.MbrDone)
            {
                var done = new TokenWriter()
                    .Call(MbrControl, SetMethod)
                    .SetColumn(MbrDoneColumn, 1)
                    .EndOfData()
                    .Status();
                // The result is ignored. A drive that refuses MBR Done has still cleared
                // ReadLocked, and that is what makes it readable.
                Exchange(port, comId, tperSession, hostSession, done.ToArray());
            }
        }
        finally
        {
            // This always runs, even after an early return or an exception, so the drive is never
            // left with a session open that would make the next try answer "busy".
            Exchange(port, comId, tperSession, hostSession, [Token.EndOfSession], expectReply: false);
        }

        // The drive is discovered again after the session closes, so the message reflects the
        // drive's real state and not just the status it returned.
        TcgDiscovery? after = Discover(port);

        // A range that is still locked after the change is reported rather
        // than treated as a failure.
        return after is not null && after.Locked
            ? new OpalUnlockResult(true,
                "Unlocked for reading. The drive reports another range still locked; that part stays unreadable.")
            : new OpalUnlockResult(true,
                "Unlocked for reading until the drive is switched off. Writing stays locked, and the password is unchanged.");
    }

    internal static string StatusMessage(uint status) => status switch
    {
        1 => "The drive refused that password. Passwords are case-sensitive. If it was set with sedutil, choose that form; the drive counts wrong tries.",
        18 => "The drive refuses more attempts after too many wrong passwords. Switch it off and on again, then try once more.",
        3 => "The drive is busy with another session. Wait a minute, or switch it off and on again, then try again.",
        _ => "The drive refused the request. Nothing was changed.",
    };

    #region Frames

    /// <summary>
    /// Sends one method call to the drive and reads the method list from its reply.
    /// </summary>
    private static List<Token>? Exchange(ITrustedPort port, ushort comId, uint tperSession, uint hostSession,
        byte[] payload, bool expectReply = true)
    {
        // The command is checked as a whole framed packet. A payload that only looks approved
        // before framing can never slip through.
        byte[] packet = BuildComPacket(comId, tperSession, hostSession, payload);

        // Checked against the bytes that will actually leave the machine.
        if (!IsApprovedSend(packet))
            throw new InvalidOperationException("That command is not one DRE Pro sends to a drive.");

        if (!port.Send(ProtocolTcg, comId, packet))
            return null;
        // EndOfSession is sent without reading the drive's answer, so closing never waits on a
        // drive that has stopped answering.
        if (!expectReply)
            return new List<Token>();

        // A drive that is still working on the request returns no data yet.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            byte[]? response = port.Receive(ProtocolTcg, comId, 2048);
            // Anything shorter than the 56-byte headers cannot hold a payload, and is treated as
            // no answer.
            if (response is null || response.Length < 56)
                return null;

            // Outstanding data is read from the packet header and the length from the ComPacket
            // header. Work still pending with nothing returned means the drive is busy.
            uint outstanding = BinaryPrimitives.ReadUInt32BigEndian(response.AsSpan(8));
            uint length      = BinaryPrimitives.ReadUInt32BigEndian(response.AsSpan(16));
            if (outstanding != 0 && length == 0)
            {
                System.Threading.Thread.Sleep(20);
                continue;
            }

            // If the payload is malformed this returns null, which callers treat the same as no
            // answer.
            return PayloadTokens(response);
        }

        // After 50 tries of about 20 ms, roughly one second, the drive counts as not answering.
        return null;
    }

    /// <summary>
    /// Builds the 56-byte-framed payload of one method call. The layout is the
    /// TCG Communications Management Layer; a drive that does not follow it
    /// rejects the packet.
    /// </summary>
    internal static byte[] BuildComPacket(ushort comId, uint tperSession, uint hostSession, byte[] payload)
    {
        // The token stream must be padded to a multiple of four bytes.
        int paddedPayload = payload.Length + ((4 - payload.Length % 4) % 4);
        // The subpacket length includes its 12-byte header and the padding, but the payload length
        // written at 52 holds only the real bytes.
        int subpacketLength = 12 + paddedPayload;                 // Reserved(6) Kind(2) Length(4)
        int packetLength = 24 + subpacketLength;                  // packet header
        // This rounds up to whole 512-byte blocks with the 20-byte ComPacket header included. A
        // 40-byte payload gives 12+40=52, then 76, then 96, and so 512 bytes.
        int paddedPacket = (20 + packetLength + 511) / 512 * 512;

        byte[] packet = new byte[paddedPacket];
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), comId);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16), (uint)packetLength);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(20), tperSession);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(24), hostSession);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(40), (uint)subpacketLength);
        // Readers take exactly this many bytes from offset 56, so the zero padding is never read
        // as tokens.
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(52), (uint)payload.Length);

        payload.CopyTo(packet, 56);
        return packet;
    }

    /// <summary>
    /// The tokens in a received ComPacket, or null if the packet is malformed.
    /// </summary>
    internal static List<Token>? PayloadTokens(ReadOnlySpan<byte> comPacket)
    {
        if (comPacket.Length < 56)
            return null;

        int payloadLength = (int)BinaryPrimitives.ReadUInt32BigEndian(comPacket[52..]);
        // The cast from a uint above int.MaxValue gives a negative number, so the first check
        // rejects huge lengths before the sum can overflow.
        if (payloadLength < 0 || 56 + payloadLength > comPacket.Length)
            return null;

        return Token.Read(comPacket.Slice(56, payloadLength));
    }

    /// <summary>
    /// True when an outgoing ComPacket is one DRE Pro sends: StartSession on the
    /// Locking SP, one of the two Set calls that unlock reading, or EndOfSession.
    /// </summary>
    public static bool IsApprovedSend(ReadOnlySpan<byte> comPacket)
    {
        List<Token>? payload = PayloadTokens(comPacket);
        if (payload is null || payload.Count == 0) return false;

        // A lone token is allowed only when it is EndOfSession; a lone method call can never pass.
        if (payload.Count == 1) // just EndOfSession
            return payload[0].IsControl(Token.EndOfSession);

        if (!payload[0].IsControl(Token.Call) || payload.Count < 4) return false;

        ulong invoking = payload[1].AsUid;
        ulong method = payload[2].AsUid;

        // StartSession is only allowed on the Locking SP.
        if (invoking == SessionManager && method == StartSessionMethod)
            return payload.Count > 5 && payload[5].AsUid == LockingSp;

        if (method != SetMethod) return false;

        bool writesGlobalRangeReadLock = invoking is GlobalRange
            || ((invoking & ~(ulong)0xFFFFFFFF) == 0x0000080200000000 && ((invoking & 0xFFFFFFFF) is > 0 and < 0x30000));
        bool writesTheShadowMbrDone = invoking == MbrControl;
        if (!writesGlobalRangeReadLock && !writesTheShadowMbrDone) return false;

        // Exactly two names: Values (1), then the one column that is written.
        int first = payload.FindIndex(token => token.IsControl(Token.StartName));
        int second = payload.FindIndex(first + 1, token => token.IsControl(Token.StartName));
        // The column and value must come right after the second name, so both indexes must exist
        // in the list.
        if (first < 0 || second < 0 || second + 2 >= payload.Count) return false;
        if (payload[first + 1].AsUInt != 1) return false;

        ulong column = payload[second + 1].AsUInt;
        ulong value = payload[second + 2].AsUInt;
        // Any extra name, such as a second column in the same Set, makes the packet fail the
        // check.
        if (payload.Count(token => token.IsControl(Token.StartName)) != 2) return false;

        return (writesGlobalRangeReadLock && column == ReadLockedColumn && value == 0) ||
               (writesTheShadowMbrDone && column == MbrDoneColumn && value == 1);
    }

    /// <summary>
    /// Status of a method response: the first value of the status list after the last EndOfData.
    /// </summary>
    private static uint StatusOf(List<Token> tokens)
    {
        int end = tokens.FindLastIndex(token => token.IsControl(Token.EndOfData));
        // Index end+2 skips the StartList after EndOfData and lands on the status. A cut-off reply
        // counts as 63, which is a failure.
        return end < 0 || end + 2 >= tokens.Count ? 63 : (uint)tokens[end + 2].AsUInt;
    }

    /// <summary>
    /// The TPer's session number and this machine's session number from a
    /// StartSession response: [HostSessionID, SPSessionID].
    /// </summary>
    private static bool SessionNumbers(List<Token> tokens, out uint tperSession, out uint hostSession)
    {
        tperSession = hostSession = 0;
        // Only an 8-byte UID equal to SyncSession matches. Integers have no data, so their AsUid
        // is 0 and never matches.
        int started = tokens.FindIndex(token => token.AsUid == SyncSessionMethod);
        if (started < 0 || started + 3 >= tokens.Count) return false;

        // After the SyncSession method id: a start of list, then HostSessionID
        // (an echo of ours), then the TPer's new SPSessionID.
        hostSession = (uint)tokens[started + 2].AsUInt;
        tperSession = (uint)tokens[started + 3].AsUInt;
        // A reply that does not echo our host number, or that gives TPer session 0, is rejected,
        // so no Set can be sent outside a real session.
        return hostSession == HostSessionId && tperSession != 0;
    }

    #endregion
}
