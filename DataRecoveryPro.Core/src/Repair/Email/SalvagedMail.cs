/*
 * Holds one message as far as it could be read from a damaged mailbox: its header fields, its body
 * as text, HTML and RTF, its recipient rows, attachments and lists, all set from outside.
 * AttachmentBytes walks the attachments recursively, adding each embedded message's own attachment
 * total, so attachments nested in attached mail count too.
 */
namespace DataRecoveryPro.Core.Repair.Email;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A message as far as it could be read out of a damaged mailbox.</summary>
internal sealed class SalvagedMail
{
    public string? Subject { get; set; }
    public string? FromName { get; set; }
    public string? FromAddress { get; set; }
    public string? DisplayTo { get; set; }
    public string? DisplayCc { get; set; }
    public string? DisplayBcc { get; set; }
    public DateTime? Date { get; set; }
    public string? MessageId { get; set; }
    public string? InReplyTo { get; set; }
    public string? Body { get; set; }
    public byte[]? Html { get; set; }
    public byte[]? Rtf { get; set; }
    public string? TransportHeaders { get; set; }
    public string? MessageClass { get; set; }
    public bool Deleted { get; set; }

    /// <summary>The bytes of every attachment, embedded messages included.</summary>
    public long AttachmentBytes =>
        Attachments.Sum(a => (a.Data?.Length ?? 0) + (a.Embedded?.AttachmentBytes ?? 0L));

    public List<string> Folder { get; init; } = new();
    public List<SalvagedRecipient> Recipients { get; } = new();
    /// <summary>
    /// Starts as 65001, the UTF-8 code page, until something sets it.
    /// </summary>
    public int HtmlCodepage { get; set; } = 65001;
    public List<SalvagedAttachment> Attachments { get; } = new();
    public List<string> Missing { get; } = new();
    public string Source { get; set; } = "";
}
