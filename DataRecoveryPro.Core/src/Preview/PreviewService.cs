using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Text.Json;
using DataRecoveryPro.Core.Devices;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Encryption;
using DataRecoveryPro.Core.Formats;
using DataRecoveryPro.Core.Safety;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.Core.Preview;

public sealed partial class PreviewService
{
    /// <summary>No preview reads a file beyond this — past it, the file is described rather than drawn, and
    /// recovery is never affected.</summary>
    private const int MaxPreviewBytes = 48 * 1024 * 1024;
    private const int TextPreviewBytes = 64 * 1024;
    /// <summary>How much of the start of a file is read to decide what it is.</summary>
    public const int HeadBytes = 4 * 1024;
    private const int MaxThumbnailBytes = 4 * 1024 * 1024;

    public const string RecognisedNoViewerNote =
        "Recognised as {0}. DRE Pro has no viewer for this type, so its first bytes are shown. Recovery is not affected.";
    private const string BinaryPropertyList =
        "This is a property list saved in Apple's binary form, which is not text, so its first bytes are shown. " +
        "Recovery is not affected.";

    /// <summary>The note shown on a protected PDF, which can be opened once its password is entered. Exposed so
    /// the preview pane knows what it may swap out once the reader finds the password right.</summary>
    public const string PdfPasswordNote =
        "This PDF is protected with a password. Choose Enter Password to read it here. It is recovered exactly " +
        "as it is, still protected by its password.";

    /// <summary>The note shown where a Word, Excel or PowerPoint file is encrypted with a password. The file is
    /// recovered as it is, still protected.</summary>
    public const string DocumentPasswordNote =
        "This document is protected with a password. Choose Enter Password to read it here. It is recovered " +
        "exactly as it is, still protected by its password.";

    public const string ArchivePasswordNote =
        "The names inside this archive are encrypted with a password. Choose Enter Password to list them here. " +
        "It is recovered exactly as it is, still protected by its password.";
    /// <summary>Shown once a correct password has been given: the page was opened with it, for this preview
    /// only — it is never written to disk, and recovery is unaffected because it copies the file as it is.</summary>
    public const string OpenedWithPasswordNote =
        "Opened with the password you entered, for this preview only: the password is not kept, and the file is " +
        "recovered exactly as it is, still protected by it.";

    private const string MessageWouldNotOpen =
        "The message would not open, which usually means part of it has been overwritten. " +
        "Recovery may still return a repairable file.";

    // An e-mail message holds no more than the text of one message and its pictures; four megabytes has room
    // for both.
    private const int MessagePreviewBytes = 4 * 1024 * 1024;
    // A mailbox holds message after message, so it may be read further in than one message — but it is
    // still bounded.
    private const int MailboxPreviewBytes = 16 * 1024 * 1024;
    private const int MaxListed = 500;
    private const long MailStoreReadBudget = 64L * 1024 * 1024;

    private const int CsvPreviewBytes = 256 * 1024;
    private const int CsvRows = 200;
    private const int CsvColumns = 30;
    // A compressed 4K frame keeps its distinguishing syntax in its first megabytes — see VideoCodecs.
    private const int CodecSearchBytes = 2 * 1024 * 1024;

    public FilePreview Create(ISectorReader reader, RecoverableFile file)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);

        byte[] head;
        try
        {
            head = FileContent.ReadHead(reader, file, HeadBytes);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            head = Array.Empty<byte>();
        }

        if (head.Length == 0)
            return FilePreview.NotAvailable(file.SizeInBytes == 0
                ? "This file is empty, or its size was not recorded, so there is nothing to show."
                : "This region of the drive could not be read, so there is nothing to show. The file may still be partially recoverable.");

        try
        {
            // A vault recognised by its content is named as one before any viewer is chosen by extension.
            var vault = SoftwareVaults.ByContent(head);
            if (vault is not null)
                return ProtectedOffice(reader, file, head) ??
                       Hex(file, head, SoftwareVaults.NoteFor(vault));

            return FormatRegistry.ViewerOf(file.Extension) switch
            {
                PreviewViewer.Image => PreviewImage(reader, file, head),
                PreviewViewer.CameraRaw => PreviewRaw(reader, file, head),
                PreviewViewer.Pdf => PreviewPdf(reader, file, head),
                PreviewViewer.Office => PreviewOffice(reader, file, head),
                PreviewViewer.LegacyOffice => PreviewLegacyOffice(reader, file, head),
                PreviewViewer.OutlookMessage => PreviewOutlookMessage(reader, file, head),
                PreviewViewer.Access => PreviewAccess(reader, file, head),
                PreviewViewer.IWork => PreviewIWork(reader, file, head),
                PreviewViewer.Email => PreviewEmail(reader, file, head),
                PreviewViewer.Mailbox => PreviewMailbox(reader, file, head),
                PreviewViewer.Csv => PreviewCsv(reader, file, head),
                PreviewViewer.Sqlite => PreviewSqlite(reader, file, head),
                PreviewViewer.Rar => PreviewRar(reader, file, head),
                PreviewViewer.SevenZip => PreviewSevenZip(reader, file, head),
                PreviewViewer.OutlookStore => PreviewOutlookStore(reader, file, head),
                PreviewViewer.Text => PreviewText(reader, file, head),
                PreviewViewer.Media => PreviewMedia(reader, file, head),
                PreviewViewer.Zip => PreviewZip(reader, file, head),
                _ => Hex(file, head,
                    FormatRegistry.Of(file.Extension) is null &&
                    SoftwareVaults.ByName(file.Name, file.OriginalPath) is { } named
                        ? SoftwareVaults.NoteFor(named)
                        : Unknown(file))
            } with { Head = head };
        }
        catch (Exception e)
        {
            AuditLog.Debug("preview", "Preview of '" + file.Name + "' failed: " + e.Message);
            return Hex(file, head,
                "The viewer could not open this file, so its first bytes are shown. The file may still be recoverable.")
                with { Head = head };
        }
    }

    /// <summary>
    /// The bytes as a hex listing, 16 to a row: the offset (counted from <paramref name="offset"/>),
    /// the bytes in hex, and the same bytes as text.
    /// </summary>
    public static string HexDump(byte[] data, long offset = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        var text = new StringBuilder(data.Length * 4 + 64);
        foreach (var line in Diagnosis.SectorView.HexDump.Lines(data, offset))
            text.Append(line.OffsetText).Append("  ").Append(line.Hex).Append("  ").Append(line.Text).Append('\n');
        return text.ToString();
    }

    /// <summary>The same file as hex, with a note that says what it is and that recovery is unaffected.</summary>
    private static FilePreview Hex(RecoverableFile file, byte[] head, string note) => new()
    {
        Kind = PreviewKind.Hex,
        Caption = Caption(file, file.Extension.Length > 0 ? file.Extension.ToUpperInvariant() : "Unknown Type"),
        Text = HexDump(head, 0),
        Note = note,
        Head = head,
        IsTruncated = head.Length < file.SizeInBytes
    };

    /// <summary>The designed note when DRE Pro knows a format but has no viewer for it, so the note always names
    /// what it found.</summary>
    private static string Unknown(RecoverableFile file)
    {
        FormatInfo? format = FormatRegistry.Of(file.Extension);
        return format is null
            ? "There is no viewer for " + (file.Extension.Length > 0 ? file.Extension.ToUpperInvariant() + " files" : "this file") +
              ", so its first bytes are shown as they are on the drive."
            : string.Format(CultureInfo.InvariantCulture, RecognisedNoViewerNote, format.DescriptionWithArticle);
    }

    private static string Caption(RecoverableFile file, string kind) =>
        kind + " · " + DestinationGuard.FormatBytes(file.SizeInBytes);

    // --- Images

    private static FilePreview PreviewImage(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (!LooksLikeImage(head, file.Extension))
            return Hex(file, head,
                "The start of this file no longer matches its format, which usually means those clusters have been " +
                "reused. Recovery may still return part of it.");

        int take = (int)Math.Min(file.SizeInBytes, MaxPreviewBytes);
        var data = FileContent.ReadHead(reader, file, take);
        bool cut = data.Length < file.SizeInBytes;

        return new FilePreview
        {
            Kind = PreviewKind.Image,
            Bytes = data,
            Caption = Caption(file, file.Extension.ToUpperInvariant() + " Image"),
            IsTruncated = cut,
            Note = cut
                ? "Only the first part of this file was read for the preview. The whole file is recovered."
                : file.Method == DiscoveryMethod.Signature
                    ? "Found by content signature. If this renders correctly, the recovery is sound."
                    : null
        };
    }

    private static bool LooksLikeImage(byte[] d, string extension)
    {
        if (d.Length < 12) return false;
        return extension switch
        {
            "jpg" or "jpe" or "jpeg" or "jfif" => d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF,
            "png" => d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47,
            "gif" => d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38,
            "bmp" or "dib" => d[0] == 0x42 && d[1] == 0x4D,
            "tif" or "tiff" => (d[0] == 0x49 && d[1] == 0x49) || (d[0] == 0x4D && d[1] == 0x4D),
            "heic" or "heif" or "avif" => d[4] == 0x66 && d[5] == 0x74 && d[6] == 0x79 && d[7] == 0x70,
            "webp" => d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 && d[8] == 0x57 && d[9] == 0x45,
            _ => true
        };
    }

    // --- Camera raw

    /// <summary>Shows the preview a camera wrote into its raw file. The raw data itself is what is
    /// recovered; this only picks it out of the bytes already read.</summary>
    private static FilePreview PreviewRaw(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        var jpeg = MediaDetails.EmbeddedJpeg(
            FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, MaxPreviewBytes)));
        if (jpeg is null)
            return Hex(file, head,
                "No finished picture was found inside this raw file to show. The raw data itself is recovered whole.");

        return new FilePreview
        {
            Kind = PreviewKind.Image,
            Bytes = jpeg,
            Caption = Caption(file, file.Extension.ToUpperInvariant() + " Image"),
            Note = file.Extension is "psd" or "psb"
                ? "Shown from the preview Photoshop saved inside the file."
                : "Shown from the JPEG the camera saved inside the raw file; the raw data is recovered as it is."
        };
    }

    // --- Text (plain, and RTF with its markup stripped)

    private static FilePreview PreviewText(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        int take = (int)Math.Min(file.SizeInBytes, TextPreviewBytes);
        var data = FileContent.ReadHead(reader, file, take);

        // A property list written in Apple's binary form opens with "bplist" and then carries control bytes,
        // not text, so it is shown as hex.
        if (data.AsSpan().StartsWith("bplist"u8))
            return Hex(file, head, BinaryPropertyList);

        string text = DecodeText(data);

        if (file.Extension == "rtf")
            text = StripRtf(text);

        int printable = text.Count(c => c is >= ' ' and < '\uFFFD' or '\n' or '\r' or '\t');
        if (text.Length > 0 && printable / (double)text.Length < 0.85)
            return Hex(file, head,
                "This does not read as text any more, which usually means the clusters have been reused. " +
                "Recovery may still return part of it.");

        bool cut = data.Length < file.SizeInBytes;
        return new FilePreview
        {
            Kind = PreviewKind.Text,
            Text = text,
            Caption = Caption(file, file.Extension.ToUpperInvariant()),
            IsTruncated = cut,
            Note = cut ? "Showing the first " + DestinationGuard.FormatBytes(data.Length) + "." : null
        };
    }

    /// <summary>Decides whether bytes read as text.</summary>
    private static bool ReadsAsText(byte[] data)
    {
        string text = DecodeText(data);
        if (text.Length == 0) return false;
        int printable = text.Count(c => c is >= ' ' and < '\uFFFD' or '\n' or '\r' or '\t');
        return printable / (double)text.Length >= 0.85;
    }

    private static string DecodeText(byte[] data)
    {
        // Order matters: UTF-8 BOM is the common case, then the two UTF-16 BOMs.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return System.Text.Encoding.UTF8.GetString(data, 3, data.Length - 3);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return System.Text.Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return System.Text.Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        return System.Text.Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Strips RTF markup down to the document text. RTF is <c>{\rtf1 ...{...}...}</c> markup with the text
    /// interleaved and special groups for fonts, colours and embedded pictures that must be skipped whole.
    /// Hand-rolled rather than pulled in as a dependency: the subset needed to show a document's words is
    /// small, and a recovery tool's dependency surface is a liability.
    /// </summary>
    internal static string StripRtf(string rtf)
    {
        if (!rtf.StartsWith(@"{\rtf", StringComparison.Ordinal))
            return rtf;

        // Groups whose contents are not text and must go wholesale: font tables, colour tables, stylesheets,
        // pictures, document info, headers and footers.
        var skipKeywords = new[] { "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer" };

        var sb = new System.Text.StringBuilder(rtf.Length / 2);
        int depth = 0;
        int skipFrom = int.MaxValue;        // depth at which the current skipped group began

        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];

            if (c == '{')
            {
                depth++;
                if (i + 2 < rtf.Length && rtf[i + 1] == '\\' && rtf[i + 2] == '*' && skipFrom == int.MaxValue)
                    skipFrom = depth;        // an ignorable group: drop it whatever it is
                continue;
            }
            if (c == '}')
            {
                if (depth == skipFrom) skipFrom = int.MaxValue;
                depth--;
                continue;
            }
            if (depth >= skipFrom) continue;

            if (c != '\\')
            {
                if (c is not ('\n' or '\r'))
                    sb.Append(c);
                continue;
            }

            // An escape sequence: \word, \'hh for a byte, or a symbol such as \\ \{ \}
            if (i + 1 >= rtf.Length) break;
            char next = rtf[i + 1];

            if (next is '\\' or '{' or '}')
            {
                sb.Append(rtf[++i]);
                continue;
            }
            if (next == '\'' && i + 3 < rtf.Length)
            {
                if (int.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out int code))
                    sb.Append((char)code);
                i += 3;
                continue;
            }

            // A control word: letters, an optional numeric parameter (possibly negative), then one space.
            int j = i + 1;
            while (j < rtf.Length && char.IsAsciiLetter(rtf[j])) j++;
            string word = rtf[(i + 1)..j];
            while (j < rtf.Length && (char.IsAsciiDigit(rtf[j]) || rtf[j] == '-')) j++;
            if (j < rtf.Length && rtf[j] == ' ') j++;   // a control word absorbs its one delimiter space

            if (word is "par" or "line" or "row") sb.Append('\n');
            else if (word is "tab" or "cell") sb.Append('\t');
            else if (skipKeywords.Contains(word)) skipFrom = Math.Min(skipFrom, depth);

            i = j - 1;
        }

        // Word writes a carriage return per paragraph, which after the control words are removed becomes a
        // run of blank lines between every line of text.
        return Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
    }

    // --- PDF

    private static FilePreview PreviewPdf(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        // "%PDF-1.7" — the version is on the first line.
        string start = System.Text.Encoding.ASCII.GetString(head);
        int b = start.IndexOf("%PDF-", StringComparison.Ordinal);
        if (b < 0 || b > 1024)
            return Hex(file, head,
                "The start of this file is no longer a PDF header, which usually means those clusters have been reused.");

        string version = start.Length > b + 8 ? start[(b + 5)..(b + 8)].Trim() : "?";

        // The renderer wants the whole file, capped so one enormous PDF cannot exhaust memory in the preview.
        // Past the cap the preview is still useful as a statement that the header is intact.
        if (file.SizeInBytes > MaxPreviewBytes)
            return new FilePreview
            {
                Kind = PreviewKind.Details,
                Caption = Caption(file, "PDF Document"),
                Text = $"PDF Version {version}\n\nThis document is too large to draw in the preview. " +
                       "Its header is intact, which is a good sign.",
                Note = "Recover it and open it to read it."
            };

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);

        // An owner-password-only PDF draws without asking anything; one of revision 5 or later is unlocked
        // here first.
        switch (PdfEncryption.ProtectionOf(data))
        {
            case PdfProtection.PasswordToOpen:
                return Hex(file, head, PdfPasswordNote) with
                {
                    Facts = $"PDF {version}",
                    OpensWithPassword = true
                };
            case PdfProtection.Unsupported:
                return Hex(file, head,
                    "This PDF is encrypted with a certificate or a rights-management server, not a password, " +
                    "so its pages cannot be drawn here. The file itself is recovered whole.");
            case PdfProtection.OwnerPasswordOnly when NeedsOwnDecryption(data) &&
                                                      PdfDecryptor.Decrypt(data, "") is { } unlocked:
                data = unlocked;
                break;
        }

        return new FilePreview
        {
            Kind = PreviewKind.Pdf,
            Bytes = data,
            Caption = Caption(file, "PDF Document"),
            Facts = $"PDF {version}",
            IsTruncated = data.Length < file.SizeInBytes,
            Note = data.Length < file.SizeInBytes
                ? "Part of this file could not be read; pages after that point may not draw."
                : null
        };
    }

    // --- Microsoft Office (the zipped formats: docx, xlsx, pptx)

    /// <summary>If this Office file is password-protected, the page that offers to open it. Null when the
    /// document is not encrypted, however it came to be recovered.</summary>
    private static FilePreview? ProtectedOffice(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (!CompoundFile.LooksLikeOne(head) || file.SizeInBytes <= 0 || file.SizeInBytes > MaxPreviewBytes)
            return null;

        var kind = OfficeEncryption.KindOf(FileContent.ReadHead(reader, file, (int)file.SizeInBytes));
        return kind is OfficeEncryptionKind.Standard or OfficeEncryptionKind.Agile
            ? Hex(file, head, DocumentPasswordNote) with { OpensWithPassword = true }
            : null;
    }

    /// <summary>The same file as it was previewed without a password, but opened with the password the reader
    /// entered — or <c>null</c> if the password is wrong, or the file needs no password to preview at all.
    /// Nothing is stored: the file itself is only copied so it can be drawn.</summary>
    /// <param name="reader">The recovered region to read from, already at the right logical size.</param>
    /// <param name="file">The file being previewed.</param>
    /// <param name="password">What the reader typed. Never written anywhere.</param>
    /// <returns>The page to show instead, carrying <see cref="FilePreview.PdfPassword"/> for a PDF so the
    /// renderer is given the password along with the bytes — or <c>null</c> when the password does not open
    /// the file, so the reader is asked again rather than shown a wrong page.</returns>
    public FilePreview? CreateWithPassword(ISectorReader reader, RecoverableFile file, string password)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(password);
        if (file.SizeInBytes <= 0) return null;

        var head = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, HeadBytes));
        if (head.Length >= 8 && head.AsSpan(0, 8).SequenceEqual(ArchiveProtection.RarSignature))
            return PreviewRar(reader, file, head, password);
        if (head.Length >= 6 && head.AsSpan(0, 6).SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }))
            return PreviewSevenZip(reader, file, head, password);
        if (file.SizeInBytes > MaxPreviewBytes) return null;

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);
        var prelude = data[..Math.Min(data.Length, HeadBytes)];

        // A protected Word, Excel or PowerPoint document is not a ZIP, so it gets none of the checks below.
        var ole = CompoundFile.Open(data);
        if (ole is not null && OpensWithPassword(LegacyOfficeEncryption.ProtectionOf(ole)))
            return LegacyWithPassword(file, prelude, ole, password);

        if (PdfEncryption.ProtectionOf(data) == PdfProtection.PasswordToOpen)
        {
            if (!PdfEncryption.OpensWith(data, password)) return null;

            // A revision 5 or 6 PDF is unlocked here first; any other is given to the renderer along with its
            // password. Recovery is unaffected either way: it copies the file.
            var unlocked = NeedsOwnDecryption(data) ? PdfDecryptor.Decrypt(data, password) : null;
            if (NeedsOwnDecryption(data) && unlocked is null)
                return Hex(file, prelude,
                    "The password is right, but this PDF's pages could not be decrypted for the preview. The file " +
                    "itself is recovered whole; open it with its password after recovery.");

            return new FilePreview
            {
                Kind = PreviewKind.Pdf,
                Bytes = unlocked ?? data,
                PdfPassword = unlocked is null ? password : null,
                Caption = Caption(file, "PDF Document"),
                Note = OpenedWithPasswordNote,
                Head = prelude
            };
        }

        var opened = OfficeEncryption.Decrypt(data, password);
        if (opened is null) return null;

        // The document that was hidden inside the encryption can now be read exactly as if it had never
        // been protected.
        string? inside = PackageExtension(opened);
        var content = OfficeDocuments.Read(opened, inside ?? file.Extension);
        if (content is null)
            return Hex(file, prelude,
                "The password is right, but the document inside would not open, which usually means part of it " +
                "has been overwritten. Recovery may still return a repairable file.");

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, OfficeName(inside ?? file.Extension)),
            Text = content.Text.Length > 0 ? content.Text : "(This document has no text of its own — it may hold only pictures.)",
            Table = content.Table,
            Thumbnail = content.Thumbnail,
            Facts = content.Facts,
            Note = OpenedWithPasswordNote,
            Head = prelude
        };
    }

    /// <summary>
    /// <c>true</c> when this PDF has to be unlocked here before it is drawn — a revision 5 or 6 document, which
    /// carries two passwords and a different key machinery entirely.
    /// </summary>
    private static bool NeedsOwnDecryption(byte[] pdf)
    {
        var handler = PdfEncryption.Read(pdf);
        return handler is not null && handler.R >= 5;
    }

    /// <summary>
    /// What a modern Office container carries once its ZIP shell has been opened — it is named the same way
    /// whether it is encrypted or not. Null for anything that is not one of the three OOXML document formats.
    /// </summary>
    private static string? PackageExtension(byte[] package)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
            if (zip.GetEntry("word/document.xml") is not null) return "docx";
            if (zip.GetEntry("xl/workbook.xml") is not null) return "xlsx";
            if (zip.GetEntry("ppt/presentation.xml") is not null) return "pptx";
        }
        catch (InvalidDataException) { }
        return null;
    }

    private static FilePreview PreviewOffice(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (head.Length < 4 || head[0] != 0x50 || head[1] != 0x4B)
            return Hex(file, head,
                "The start of this file is no longer the ZIP header an Office document begins with, " +
                "which usually means those clusters have been reused.");

        if (file.SizeInBytes > MaxPreviewBytes)
            return Hex(file, head,
                "This document is too large to open for a preview. Recover it and open it to read it.");

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);
        var content = OfficeDocuments.Read(data, file.Extension);
        if (content is null)
            return Hex(file, head,
                "The document would not open, which usually means part of it has been overwritten. " +
                "Recovery may still return a repairable file.");

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, OfficeName(file.Extension)),
            Text = content.Text.Length > 0 ? content.Text : "(This document has no text of its own — it may hold only pictures.)",
            Table = content.Table,
            Thumbnail = content.Thumbnail,
            Facts = content.Facts,
            Note = "The document opened and its contents parsed, so this file is very likely intact."
        };
    }

    // --- Microsoft Office of 1997–2003 (doc, xls, ppt)

    private static FilePreview PreviewLegacyOffice(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (!CompoundFile.LooksLikeOne(head))
            return Hex(file, head,
                "The start of this file is no longer an Office 97–2003 document header, which usually means " +
                "those clusters have been reused.");

        if (file.SizeInBytes > MaxPreviewBytes)
            return Hex(file, head,
                "This document is too large to open for a preview. Recover it and open it to read it.");

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);
        var container = CompoundFile.Open(data);
        if (container is not null && OpensWithPassword(LegacyOfficeEncryption.ProtectionOf(container)))
            return Hex(file, head, DocumentPasswordNote) with { OpensWithPassword = true };

        var content = LegacyOffice.Read(data, file.Extension);
        if (content is null)
            return Hex(file, head,
                "The document's text could not be read, which can mean part of it has been overwritten. " +
                "Recovery may still return a usable file.");

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, OfficeName(file.Extension)),
            Text = content.Text,
            Table = content.Table,
            Facts = content.Facts,
            Note = "Read from the document's own text; formatting and pictures are not shown."
        };
    }

    /// <summary>Whether a legacy Office document's protection is one a password can open for the preview.</summary>
    private static bool OpensWithPassword(LegacyOfficeProtection protection) =>
        protection is LegacyOfficeProtection.Rc4 or LegacyOfficeProtection.Rc4CryptoApi or LegacyOfficeProtection.Xor;

    /// <summary>
    /// A protected legacy Office document, once its password is in hand. Whether the password was the right one
    /// is decided inside Decrypt, against the document's own verifier; nothing about it is kept.
    /// </summary>
    /// <param name="file">The file being previewed.</param>
    /// <param name="head">Its first bytes, for a fallback that shows them.</param>
    /// <param name="container">The document as opened without a password.</param>
    /// <param name="password">What the reader typed. Never written anywhere.</param>
    /// <returns>The document's own text once the password is right; the ordinary page for a document that will
    /// not open; <c>null</c> for a password that is wrong, so the reader is asked again rather than shown one.</returns>
    private static FilePreview? LegacyWithPassword(
        RecoverableFile file, byte[] head, CompoundFile container, string password)
    {
        var streams = LegacyOfficeEncryption.Decrypt(container, password);
        if (streams is null) return null;

        // The kind of document is told from the streams it holds.
        string extension = container.Has("WordDocument") ? "doc" : container.Has("PowerPoint Document") ? "ppt" : "xls";
        var content = LegacyOffice.Read(container.WithStreams(streams), extension);
        if (content is null)
            return Hex(file, head,
                "The password is right, but the document inside would not open, which usually means part of it " +
                "has been overwritten. Recovery may still return a repairable file.");

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, OfficeName(extension)),
            Text = content.Text,
            Table = content.Table,
            Facts = content.Facts,
            Note = OpenedWithPasswordNote,
            Head = head
        };
    }

    private static string OfficeName(string extension) => extension switch
    {
        "doc" or "dot" or "docx" or "docm" or "dotx" => "Word Document",
        "xls" or "xlsx" or "xlsm" => "Excel Workbook",
        "ppt" or "pot" or "pps" or "pptx" or "pptm" or "ppsx" => "PowerPoint Presentation",
        "odt" => "OpenDocument Text",
        "ods" => "OpenDocument Spreadsheet",
        "odp" => "OpenDocument Presentation",
        _ => extension.ToUpperInvariant()
    };

    // --- Outlook message (.msg)

    private static FilePreview PreviewOutlookMessage(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (!CompoundFile.LooksLikeOne(head))
            return Hex(file, head,
                "The start of this file is no longer an Outlook message header, " +
                "which usually means those clusters have been reused.");

        if (file.SizeInBytes > MaxPreviewBytes)
            return Hex(file, head,
                "This message is too large to open for a preview. Recover it and open it to read it.");

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);
        var container = CompoundFile.Open(data);
        if (container is null)
            return Hex(file, head, MessageWouldNotOpen);

        // The message's own properties: 0037 is the subject, 0C1A the sender, 0E04 the recipients, and 1000
        // the plain-text body every message carries.
        string? Prop(string id) => container.Read("__substg1.0_" + id + "001F", 512 * 1024)
            is { } b ? System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0') : null;

        string subject = Prop("0037") ?? "";
        string from = Prop("0C1A") ?? Prop("0042") ?? "";
        string to = Prop("0E04") ?? "";
        string body = Prop("1000") ?? "";

        if (subject.Length == 0 && body.Length == 0)
            return Hex(file, head, MessageWouldNotOpen);

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, "Outlook Message"),
            // A very long body is cut down for the preview.
            Text =
                $"From: {from}\nTo: {to}\nSubject: {subject}\n\n" +
                (body.Length > 60_000 ? body[..60_000] + "…" : body),
            Facts = subject.Length > 0 ? subject : null,
            Note = "Read from the message's own fields; attachments are recovered with it."
        };
    }

    // --- Microsoft Access database (.mdb, .accdb)

    private static FilePreview PreviewAccess(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        string? kind = MediaDetails.AccessKind(head);
        if (kind is null)
            return Hex(file, head,
                "The start of this file is no longer an Access database header, which usually means those " +
                "clusters have been reused.");

        // The names are found through the file's tables, which do not all sit at its start, so more than its
        // head is read — but no more than the file has.
        var data = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, 4L * 1024 * 1024));
        var names = MediaDetails.ReadableNames(data, 80);

        var sb = new System.Text.StringBuilder();
        sb.Append(kind).Append("\n\n");
        if (names.Count > 0)
        {
            sb.Append("Names found inside (tables, fields, forms):\n");
            foreach (string name in names)
                sb.Append("  • ").Append(name).Append('\n');
        }

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, "Access Database"),
            Text = sb.ToString(),
            Facts = kind,
            Note = "The database header is intact. Its tables open in Access once it is recovered."
        };
    }

    // --- Apple iWork (.numbers, .pages, .key)

    private static FilePreview PreviewIWork(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (head.Length < 4 || head[0] != 0x50 || head[1] != 0x4B)
            return Hex(file, head,
                "The start of this file is no longer the ZIP header this document begins with, " +
                "which usually means those clusters have been reused.");

        if (file.SizeInBytes > MaxPreviewBytes)
            return Hex(file, head,
                "This document is too large to open for a preview. Recover it and open it to read it.");

        var data = FileContent.ReadHead(reader, file, (int)file.SizeInBytes);

        try
        {
            using var zip = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(data, false), System.IO.Compression.ZipArchiveMode.Read);

            var thumb = zip.GetEntry("QuickLook/Thumbnail.jpg") ??
                       zip.GetEntry("preview.jpg") ??
                       zip.GetEntry("QuickLook/Preview.jpg");

            if (thumb is null || thumb.Length <= 0 || thumb.Length > MaxThumbnailBytes)
                return Hex(file, head,
                    "This document carries no picture of its first page to show, so its first bytes are shown. " +
                    "Recovery is not affected.");

            using var stream = thumb.Open();
            using var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);

            return new FilePreview
            {
                Kind = PreviewKind.Image,
                Bytes = ms.ToArray(),
                Caption = Caption(file, file.Extension.ToUpperInvariant()),
                Note = "Shown from the picture of the first page saved inside the document."
            };
        }
        catch (InvalidDataException)
        {
            return Hex(file, head,
                "The document would not open, which usually means part of it has been overwritten. " +
                "Recovery may still return a repairable file.");
        }
    }

    // --- ZIP

    private static FilePreview PreviewZip(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (file.SizeInBytes > MaxPreviewBytes)
            return Hex(file, head,
                "This archive is too large to open for a preview. Recover it and open it to check.");

        var data = FileContent.ReadHead(reader, file, MaxPreviewBytes);

        try
        {
            using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{zip.Entries.Count} Items Inside:");
            sb.AppendLine();

            foreach (var entry in zip.Entries.Take(CsvRows))
                sb.AppendLine($"  {entry.FullName}  ({DestinationGuard.FormatBytes(entry.Length)})");

            if (zip.Entries.Count > CsvRows)
                sb.AppendLine($"  … and {zip.Entries.Count - CsvRows} more");

            return new FilePreview
            {
                Kind = PreviewKind.Details,
                Caption = Caption(file, file.Extension.ToUpperInvariant()),
                Text = sb.ToString(),
                Note = "The archive opened and its index parsed, so this file is very likely intact."
            };
        }
        catch (InvalidDataException)
        {
            return Hex(file, head,
                "The archive would not open, which usually means part of it has been overwritten. " +
                "Recovery may still return a repairable file.");
        }
    }

    // --- RAR

    private static FilePreview PreviewRar(ISectorReader reader, RecoverableFile file, byte[] head,
        string password = null)
    {
        // Only the block headers are read; the entry data between them is never decompressed.
        var listing = ContainerListings.ListRar(
            (offset, count) => FileContent.ReadRange(reader, file, offset, count), file.SizeInBytes, MaxListed,
            password);
        if (listing is null)
        {
            // The already-open preview is never given a wrong password: it keeps the note it has.
            if (password is not null) return null;
            return Hex(file, head,
                "The start of this file is no longer a RAR archive header, which usually means those clusters " +
                "have been reused.");
        }

        if (listing.Encrypted)
        {
            if (password is not null) return null;
            // Only a RAR 5 archive is offered a password; for older ones the reader is simply told the names
            // cannot be read.
            bool optional = listing.Version == 5;
            return new FilePreview
            {
                Kind = PreviewKind.Details,
                Caption = Caption(file, file.Extension.ToUpperInvariant()),
                Text = $"RAR {listing.Version}",
                Note = optional
                    ? ArchivePasswordNote
                    : "The names inside this archive are encrypted with a password, so they cannot be listed. " +
                      "Recovery is not affected.",
                OpensWithPassword = optional
            };
        }

        if (password is not null && !listing.OpenedWithPassword) return null;

        if (listing.Total == 0 && !listing.Complete)
            return Hex(file, head,
                "The archive would not open, which usually means part of it has been overwritten. " +
                "Recovery may still return a repairable file.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{listing.Total} Items Inside:");
        sb.AppendLine();

        foreach (var item in listing.Items)
        {
            if (item.Folder)
                sb.AppendLine($"  {item.Name}/");
            else if (item.Size >= 0)
                sb.AppendLine($"  {item.Name}  ({DestinationGuard.FormatBytes(item.Size)})");
            else
                sb.AppendLine("  " + item.Name);
        }

        if (listing.Total > listing.Items.Count)
            sb.AppendLine($"  … and {listing.Total - listing.Items.Count} more");

        return new FilePreview
        {
            Kind = PreviewKind.Details,
            Caption = Caption(file, file.Extension.ToUpperInvariant()),
            Text = sb.ToString(),
            Facts = $"RAR {listing.Version}",
            Note = !listing.Complete
                ? "The archive's headers stop matching part-way, which usually means the rest has been overwritten. " +
                  "Recovery may still return part of it."
                : listing.OpenedWithPassword
                    ? OpenedWithPasswordNote
                    : "The archive's headers read through and their checksums match, so this file is very likely " +
                      "intact. Its contents are not unpacked for the preview."
        };
    }

    // --- 7-Zip

    private static FilePreview PreviewSevenZip(ISectorReader reader, RecoverableFile file, byte[] head,
        string password = null)
    {
        // The signature block and the file header it points at are all that is read; nothing is unpacked.
        var listing = ContainerListings.ListSevenZip(
            (offset, count) => FileContent.ReadRange(reader, file, offset, count), file.SizeInBytes, MaxListed,
            password);
        if (listing is null)
        {
            if (password is not null) return null;
            return Hex(file, head,
                "The start of this file is no longer a 7-Zip archive header, which usually means those " +
                "clusters have been reused.");
        }

        if (listing.Encrypted)
        {
            if (password is not null) return null;
            return new FilePreview
            {
                Kind = PreviewKind.Details,
                Caption = Caption(file, file.Extension.ToUpperInvariant()),
                Text = "7-Zip",
                Note = ArchivePasswordNote,
                OpensWithPassword = true
            };
        }

        if (password is not null && !listing.OpenedWithPassword) return null;

        if (!listing.Complete)
            return Hex(file, head,
                "The archive's index is missing or does not match its checksum, which usually means its end has " +
                "been overwritten. Recovery may still return a repairable file.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{listing.Total} Items Inside:");
        sb.AppendLine();

        foreach (var item in listing.Items)
        {
            if (item.Folder)
                sb.AppendLine($"  {item.Name}/");
            else if (item.Size >= 0)
                sb.AppendLine($"  {item.Name}  ({DestinationGuard.FormatBytes(item.Size)})");
            else
                sb.AppendLine("  " + item.Name);
        }

        if (listing.Total > listing.Items.Count)
            sb.AppendLine($"  … and {listing.Total - listing.Items.Count} more");

        string facts = listing.Methods.Length > 0 ? "7-Zip, " + listing.Methods : "7-Zip";
        return new FilePreview
        {
            Kind = PreviewKind.Details,
            Caption = Caption(file, file.Extension.ToUpperInvariant()),
            Text = sb.ToString(),
            Facts = facts,
            Note = listing.OpenedWithPassword
                ? OpenedWithPasswordNote
                : listing.ContentEncrypted
                    ? "The archive's index read through and its checksums match. " +
                      "Its contents are encrypted with a password, so only the names are shown."
                    : "The archive's index read through and its checksums match, so this file is very likely " +
                      "intact. Its contents are not unpacked for the preview."
        };
    }

    // --- E-mail (.eml)

    private static FilePreview PreviewEmail(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        var data = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, MessagePreviewBytes));
        var message = MailPreview.Read(data);
        if (message is null)
            return Hex(file, head,
                "This does not read as an e-mail message any more, which usually means the clusters have been " +
                "reused. Recovery may still return part of it.");

        bool cut = data.Length < file.SizeInBytes;
        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, "E-mail Message"),
            Text = MailPreview.Format(message),
            Facts = message.Subject.Length > 0 ? message.Subject : null,
            IsTruncated = cut,
            Note = cut
                ? "Only the first part of this file was read for the preview. The whole file is recovered."
                : "Read from the message's own headers and text; attachments are recovered with it."
        };
    }

    // --- Mailbox (.mbox)

    private static FilePreview PreviewMailbox(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        var data = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, MailboxPreviewBytes));
        var entries = MailPreview.ListMailbox(data, MaxListed, out int total);

        if (total == 0)
            return Hex(file, head,
                "No message was found where this mailbox should begin, which usually means the clusters have " +
                "been reused. Recovery may still return part of it.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(total == 1 ? "1 Message:" : $"{total:N0} Messages:");
        sb.AppendLine();
        foreach (var entry in entries)
        {
            sb.AppendLine($"  {(entry.Subject.Length > 0 ? entry.Subject : "(No Subject)")}");
            sb.AppendLine($"      {string.Join("  ·  ", new[] { entry.From, entry.Date }.Where(s => s.Length > 0))}");
        }
        if (total > entries.Count)
            sb.AppendLine($"  … and {total - entries.Count} more");

        bool cut = data.Length < file.SizeInBytes;
        return new FilePreview
        {
            Kind = PreviewKind.Details,
            Caption = Caption(file, "Mailbox"),
            Text = sb.ToString(),
            IsTruncated = cut,
            Note = cut
                ? "Only the first " + DestinationGuard.FormatBytes(data.Length) +
                  " of this mailbox were read, so it may hold more messages than are listed."
                : "Listed from the messages' own headers. Every message is recovered with the mailbox."
        };
    }

    /// <summary>
    /// An Outlook data file (.pst or .ost): whether its header reads, and — where its indexes do — the folders
    /// it holds and how many messages each has. A part of the indexes that cannot be followed shortens the
    /// list rather than wrongly passing the file.
    /// </summary>
    private static FilePreview PreviewOutlookStore(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        var listing = ContainerListings.ListPst(
            (offset, count) => FileContent.ReadRange(reader, file, offset, count),
            file.SizeInBytes, MailStoreReadBudget);
        if (listing is null)
            return Hex(file, head,
                "The start of this file is no longer an Outlook data file header, which usually means those clusters " +
                "have been reused.");

        string name = listing.Format switch
        {
            Repair.Email.PstFormat.Ansi => "Outlook Data File (ANSI, Outlook 97–2002)",
            Repair.Email.PstFormat.Unicode4K => "Outlook Data File (Unicode, 4 KB Pages)",
            _ => "Outlook Data File (Unicode)"
        };

        if (listing.Folders is null)
            return new FilePreview
            {
                Kind = PreviewKind.Details,
                Caption = Caption(file, "Outlook Data File"),
                Text = name,
                Note = listing.Format == Repair.Email.PstFormat.Unicode4K
                    ? "This is the newer layout with 4 KB pages that Outlook 2013 and later use for offline stores; " +
                      "its folders are not listed here. Recovery is not affected."
                    : "This data file is too large to list its folders in a preview. Its header is intact; " +
                      "recovery is not affected."
            };

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(name);
        sb.AppendLine();
        sb.AppendLine(listing.Folders.Count == 1 ? "1 Folder:" : $"{listing.Folders.Count:N0} Folders:");
        foreach (var folder in listing.Folders.Take(MaxListed))
            sb.AppendLine($"  {folder.Path}  ({(folder.Messages == 1 ? "1 message" : $"{folder.Messages:N0} messages")})");
        if (listing.Folders.Count > MaxListed)
            sb.AppendLine($"  … and {listing.Folders.Count - MaxListed} more");

        int messages = listing.Folders.Sum(f => f.Messages);
        return new FilePreview
        {
            Kind = PreviewKind.Details,
            Caption = Caption(file, "Outlook Data File"),
            Text = sb.ToString(),
            Facts = messages == 1 ? "1 message" : $"{messages:N0} messages",
            Note = listing.IndexesWhole && listing.HeaderOk
                ? "The data file's indexes read through and their checksums match, so this file is very likely intact."
                : "Part of this data file's indexes does not read as it should, so the list may be short. " +
                  "Recovery may still return the messages."
        };
    }

    /// <summary>
    /// A SQLite database (.db, .sqlite, .sqlite3, .sqlitedb): whether its header reads, and — where its pages
    /// do — the tables it holds and how many rows each has. The pages are parsed from the recovered bytes and
    /// nothing else.
    /// </summary>
    private static FilePreview PreviewSqlite(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        if (head.Length < 16 ||
            !head.AsSpan(0, 16).SequenceEqual(Repair.Databases.SqliteFormat.Magic))
        {
            // Windows's thumbnail cache is also named .db; it is an OLE compound file, not a SQLite database,
            // so it is said so rather than called damaged.
            if (CompoundFile.LooksLikeOne(head))
                return Hex(file, head,
                    "This is not a SQLite database but an OLE compound file, such as a Windows thumbnail cache, " +
                    "so its first bytes are shown. Recovery is not affected.");
            return Hex(file, head,
                "The start of this file is no longer a SQLite database header, " +
                "which usually means those clusters have been reused.");
        }

        var data = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, MaxPreviewBytes));
        bool cut = data.Length < file.SizeInBytes;
        var listing = ContainerListings.ListSqlite(data, CancellationToken.None);

        if (listing is null)
            return Hex(file, head,
                "The database would not open, which usually means part of it has been overwritten. " +
                "Recovery may still return a repairable file.");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"SQLite Database · {listing.Pages:N0} pages of {listing.PageSize:N0} bytes");
        sb.AppendLine();
        sb.AppendLine(listing.Tables.Count == 1 ? "1 Table:" : $"{listing.Tables.Count:N0} Tables:");
        foreach (var table in listing.Tables.Take(MaxListed))
            sb.AppendLine($"  {table.Name}  ({(table.Rows == 1 ? "1 row" : $"{table.Rows:N0} rows")})");
        if (listing.Tables.Count > MaxListed)
            sb.AppendLine($"  … and {listing.Tables.Count - MaxListed} more");

        if (listing.Views.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(listing.Views.Count == 1 ? "1 View:" : $"{listing.Views.Count:N0} Views:");
            foreach (string view in listing.Views.Take(MaxListed))
                sb.AppendLine($"  {view}");
        }

        if (listing.Indexes > 0)
        {
            sb.AppendLine();
            sb.AppendLine(listing.Indexes == 1 ? "1 index" : $"{listing.Indexes:N0} indexes");
        }

        return new FilePreview
        {
            Kind = PreviewKind.Details,
            Caption = Caption(file, "SQLite Database"),
            Text = sb.ToString(),
            IsTruncated = cut,
            Note = cut
                ? "Only the first " + DestinationGuard.FormatBytes(data.Length) +
                  " of this database were read, so tables past that point are counted short."
                : listing.Whole
                    ? "The database's pages and tables read through, so this file is very likely intact."
                    : "Part of this database does not read as it should, so the counts are what could be read. " +
                      "Recovery may still return a repairable file."
        };
    }

    // --- CSV / TSV

    private static FilePreview PreviewCsv(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        var data = FileContent.ReadHead(reader, file, (int)Math.Min(file.SizeInBytes, CsvPreviewBytes));
        if (!ReadsAsText(data))
            return Hex(file, head,
                "This does not read as text any more, which usually means the clusters have been reused. " +
                "Recovery may still return part of it.");

        string text = DecodeText(data);
        bool bigger = data.Length < file.SizeInBytes;
        char delimiter = file.Extension == "tsv" ? '\t' : Delimiter(text);

        var rows = CsvRowsOf(text, delimiter, bigger);

        return new FilePreview
        {
            Kind = PreviewKind.Document,
            Caption = Caption(file, file.Extension.ToUpperInvariant()),
            Text = text.Length > TextPreviewBytes ? text[..TextPreviewBytes] : text,
            Table = rows.Count > 0 ? rows : null,
            IsTruncated = bigger,
            Note = bigger ? "Showing the first " + DestinationGuard.FormatBytes(data.Length) + "." : null
        };
    }

    /// <summary>The character a separated-values file is divided on, from its first line.</summary>
    private static char Delimiter(string text)
    {
        int end = text.IndexOf('\n');
        string line = end < 0 ? text : text[..end];

        char best = ',';
        int bestCount = line.Count(c => c == ',');
        foreach (char candidate in (char[])[';', '\t'])
        {
            int count = line.Count(c => c == candidate);
            if (count > bestCount) { best = candidate; bestCount = count; }
        }
        return best;
    }

    /// <summary>
    /// Splits comma, semicolon or tab separated text into rows, following the quoting rules: a value that
    /// holds the delimiter, a line break or a quote is wrapped in quotes, and a quote inside is doubled.
    /// More than the first rows of a file nobody is reading whole are not worth the time they would take,
    /// so the split stops at the row and column limits — unless <paramref name="cut"/> is false, meaning
    /// the whole file was read, in which case the last row is a finished one and is kept.
    /// </summary>
    internal static List<IReadOnlyList<string>> CsvRowsOf(string text, char delimiter, bool cut)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool quoted = false;
        bool any = false;

        void AddCell()
        {
            if (row.Count < CsvColumns) row.Add(cell.ToString());
            cell.Clear();
        }
        void EndRow()
        {
            AddCell();
            // A trailing blank line is not a row worth showing.
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
            row = new List<string>();
            any = false;
        }

        for (int i = 0; i < text.Length && rows.Count < CsvRows; i++)
        {
            char c = text[i];

            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) { quoted = true; any = true; }
            else if (c == delimiter) { AddCell(); any = true; }
            else if (c == '\n') EndRow();
            else if (c is not '\r') { cell.Append(c); any = true; }
        }
        if (!cut && rows.Count < CsvRows && (any || cell.Length > 0)) EndRow();
        return rows;
    }

    // --- Audio and video

    private static FilePreview PreviewMedia(ISectorReader reader, RecoverableFile file, byte[] head)
    {
        string kind = DescribeContainer(head, file.Extension, out bool recognised);
        if (!recognised && FormatRegistry.IsTextKind(file.Extension) && ReadsAsText(head))
            // A playlist or subtitle track is plain text, so it reads as that rather than as a failed
            // recording guess.
            return PreviewText(reader, file, head);

        if (!recognised)
            return Hex(file, head,
                "The start of this file does not match the " + file.Extension.ToUpperInvariant() +
                " format, which usually means those clusters have been reused.");

        // An MP3's ID3 tag says what it is and, usually, what it looks like — neither is knowable from the
        // first frames, which in most files are the tag's padding.
        MediaDetails.Tags tags = null;
        if (head.Length >= 10 && head[0] == 0x49 && head[1] == 0x44 && head[2] == 0x33)
        {
            int length = ((head[6] & 0x7F) << 21) | ((head[7] & 0x7F) << 14) |
                         ((head[8] & 0x7F) << 7) | (head[9] & 0x7F);
            tags = MediaDetails.Id3(FileContent.ReadHead(
                reader, file, Math.Min(length + 10, MaxThumbnailBytes * 2)));
        }

        // A compressed 4K frame cannot be told from the bytes the preview reads first — they are all SPS and
        // PPS — so the codec is read from syntax further in (VideoCodecs). Found only in what holds the frames.
        string codec = "";
        if (file.Category == FileCategory.Video && CarriesStartCodes(head, file.Extension))
        {
            var beyond = file.SizeInBytes > head.Length
                ? FileContent.ReadHead(reader, file, CodecSearchBytes)
                : head;
            codec = VideoCodecs.NameOf(VideoCodecs.Identify(beyond));
            if (codec.Length > 0)
                kind = kind.Replace(". The header is intact.", " with " + codec + " video. The header is intact.",
                    StringComparison.Ordinal);
        }

        // A container Windows cannot open is identified by its name.
        bool cannotPlay = PreviewConverter.WindowsCannotPlay(file.Extension);

        return new FilePreview
        {
            Kind = PreviewKind.Media,
            Caption = Caption(file, file.Category == FileCategory.Video
                ? file.Extension.ToUpperInvariant() + " Video"
                : file.Extension.ToUpperInvariant() + " Audio"),
            Text = kind,
            Facts = tags?.Line ?? (codec.Length > 0 ? codec : null),
            Thumbnail = tags?.Cover,
            MediaType = FormatRegistry.MediaTypeOf(file.Extension),
            // A container Windows has no decoder for is offered a conversion, told its input format from the
            // extension and the header.
            ConvertToPlay = cannotPlay,
            ConverterInputFormat = PreviewConverter.InputFormat(file.Extension, head),
            Note = file.Method == DiscoveryMethod.Signature
                ? "Found by content signature. If it plays to the end, the recovery is sound."
                : null
        };
    }

    /// <summary>
    /// Whether the file holds its video as a stream of units the codec can be read from further in: an MPEG
    /// start-code stream, a transport stream, or a CCTV recording.
    /// </summary>
    private static bool CarriesStartCodes(byte[] head, string extension)
    {
        bool startCodes =
            (head.Length >= 4 && head[0] == 0x00 && head[1] == 0x00 && (head[2] == 0x01 || (head[2] == 0x00 && head[3] == 0x01))) ||
            (head.Length >= 189 && head[0] == 0x47 && head[188] == 0x47) ||
            (head.Length >= 197 && head[4] == 0x47 && head[196] == 0x47) ||     // a camera's 192-byte TS
            (head.Length >= 4 && ((head[0] == 0x44 && head[1] == 0x48 && head[2] == 0x41 && head[3] == 0x56) ||
                                  (head[0] == 0x49 && head[1] == 0x4D && head[2] == 0x4B && head[3] == 0x48)));

        return startCodes || extension == "dav";
    }

    /// <summary>Names what a media file's header says it is, or reports that it does not read as one.</summary>
    private static string DescribeContainer(byte[] head, string extension, out bool recognised)
    {
        recognised = true;

        if (head.Length >= 12 && head[4] == 0x66 && head[5] == 0x74 && head[6] == 0x79 && head[7] == 0x70)
        {
            var brand = System.Text.Encoding.ASCII.GetString(head, 8, 4).Trim();
            return "ISO media container, brand \"" + brand + "\". The header is intact.";
        }
        if (head.Length >= 12 && head[0] == 0x52 && head[1] == 0x49 && head[2] == 0x46 && head[3] == 0x46)
        {
            var form = System.Text.Encoding.ASCII.GetString(head, 8, 4).Trim();
            return "RIFF container (" + form + "). The header is intact.";
        }
        if (head.Length >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
            return "Matroska / WebM container. The header is intact.";
        if (head.Length >= 3 && head[0] == 0x49 && head[1] == 0x44 && head[2] == 0x33)
            return "MP3 with an ID3 tag. The header is intact.";
        if (head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0)
            return "MPEG audio frames. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x66 && head[1] == 0x4C && head[2] == 0x61 && head[3] == 0x43)
            return "FLAC audio. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x4F && head[1] == 0x67 && head[2] == 0x67 && head[3] == 0x53)
            return "Ogg container. The header is intact.";
        if (head.Length >= 16 && head[0] == 0x30 && head[1] == 0x26 && head[2] == 0xB2 && head[3] == 0x75)
            return "Windows Media (ASF) container. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x00 && head[1] == 0x00 && head[2] == 0x01 && (head[3] == 0xBA || head[3] == 0xB3))
            return "MPEG program stream. The header is intact.";
        if (head.Length >= 189 && head[0] == 0x47 && head[188] == 0x47)
            return "MPEG transport stream. The header is intact.";
        if (head.Length >= 197 && head[4] == 0x47 && head[196] == 0x47)
            return "MPEG transport stream in 192-byte packets, as AVCHD camcorders and Blu-ray write it. " +
                   "The header is intact.";
        if (head.Length >= 12 && head[0] == 0x46 && head[1] == 0x4F && head[2] == 0x52 && head[3] == 0x4D)
            return "AIFF audio. The header is intact.";
        if (head.Length >= 6 && head[0] == 0x23 && head[1] == 0x21 && head[2] == 0x41 && head[3] == 0x4D && head[4] == 0x52)
            return "AMR audio. The header is intact.";
        if (head.Length >= 3 && head[0] == 0x46 && head[1] == 0x4C && head[2] == 0x56)
            return "Flash video. The header is intact.";
        if (extension == "aac" && head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xF0) == 0xF0)
            return "AAC (ADTS) audio. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x44 && head[1] == 0x48 && head[2] == 0x41 && head[3] == 0x56)
            return "Dahua CCTV recording (DHAV frames). The header is intact.";
        if (extension == "dav" && head.Length >= 1024 + 4 &&
            head[1024] == 0x44 && head[1025] == 0x48 && head[1026] == 0x41 && head[1027] == 0x56)
            return "Dahua CCTV recording with its file header (DHAV frames). The header is intact.";
        if (head.Length >= 4 && head[0] == 0x49 && head[1] == 0x4D && head[2] == 0x4B && head[3] == 0x48)
            return "Hikvision CCTV recording (an MPEG program stream after the IMKH header). The header is intact.";
        if ((extension is "264" or "h264" or "265" or "h265" or "hevc") && VideoCodecs.IsRawStream(head))
            return "Raw video stream, with no container, as recorders and IP cameras write it. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x06 && head[1] == 0x0E && head[2] == 0x2B && head[3] == 0x34)
            return "MXF container. The header is intact.";
        if (head.Length >= 4 && head[0] == 0x2E && head[1] == 0x52 && head[2] == 0x4D && head[3] == 0x46)
            return "RealMedia container. The header is intact.";

        recognised = false;
        return "";
    }

    /// <summary>The MIME type the preview page plays a format as.</summary>
    public static string MimeType(string extension) => FormatRegistry.MediaTypeOf(extension.ToLowerInvariant());
}
