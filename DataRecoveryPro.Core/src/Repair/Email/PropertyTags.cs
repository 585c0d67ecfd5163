namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// The property ids ([MS-OXPROPS]) a message's properties are read by, in an Outlook item file
/// (.msg) as in a PST.
/// </summary>
internal static class PropertyTags
{
    /// <summary>
    /// Each constant is only the 16-bit property id; the value's type is stored beside it and
    /// matched against PstTypes, so one id can arrive as String8 or as Unicode.
    /// </summary>
    public const ushort MessageClass = 0x001A;
    public const ushort ClientSubmitTime = 0x0039;
    public const ushort SentRepresentingName = 0x0042;
    public const ushort SentRepresentingType = 0x0064;
    public const ushort SentRepresentingEmail = 0x0065;
    public const ushort TransportMessageHeaders = 0x007D;
    /// <summary>
    /// Readers keep only the values 1 to 3 and file anything else as a main recipient.
    /// </summary>
    public const ushort RecipientType = 0x0C15;
    public const ushort SenderName = 0x0C1A;
    public const ushort SenderAddressType = 0x0C1E;
    public const ushort SenderEmailAddress = 0x0C1F;
    public const ushort DisplayBcc = 0x0E02;
    public const ushort DisplayCc = 0x0E03;
    public const ushort DisplayTo = 0x0E04;
    public const ushort MessageDeliveryTime = 0x0E06;
    public const ushort Body = 0x1000;
    public const ushort RtfCompressed = 0x1009;
    /// <summary>
    /// This value may be stored as binary or as a string, so a reader must check its type before
    /// decoding it.
    /// </summary>
    public const ushort Html = 0x1013;
    public const ushort InternetMessageId = 0x1035;
    public const ushort InReplyToMessageId = 0x1042;
    public const ushort DisplayName = 0x3001;
    public const ushort AddressType = 0x3002;
    public const ushort EmailAddress = 0x3003;
    public const ushort AttachData = 0x3701;
    public const ushort AttachFilename = 0x3704;
    public const ushort AttachLongFilename = 0x3707;
    public const ushort AttachMimeTag = 0x370E;
    public const ushort AttachContentId = 0x3712;
    public const ushort SmtpAddress = 0x39FE;
    public const ushort InternetCodepage = 0x3FDE;
    public const ushort MessageCodepage = 0x3FFD;
    public const ushort SenderSmtpAddress = 0x5D01;
    public const ushort SentRepresentingSmtp = 0x5D02;
    public const ushort RecipientDisplayName = 0x5FF6;
}
