namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>An attachment of a salvaged message; an attached message is in <see cref="Embedded"/>.</summary>
internal sealed class SalvagedAttachment
{
    public string? FileName { get; set; }
    public string? MimeType { get; set; }
    public string? ContentId { get; set; }
    public byte[]? Data { get; set; }
    /// <summary>
    /// When set, this attachment is a message; its own attachments count toward the parent's
    /// AttachmentBytes.
    /// </summary>
    public SalvagedMail? Embedded { get; set; }
}
