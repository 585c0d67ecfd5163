/*
 * Turns a tree node or a bare extension into the label for Explorer's Type column. Volumes, disks,
 * Lost And Found and unread partitions get fixed labels, folders get "File Folder", and everything
 * else goes by its extension. An extension is tried first against the fixed table of common names,
 * then against the signature catalog's descriptions, and last gets a name built from the extension
 * itself. Names from the last two steps are kept in a thread-safe cache, so later calls for the
 * same extension reuse them. Matching ignores letter case at every step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>The names a file kind is given in Explorer's Type column.</summary>
public static class FileTypeNames
{
    /// <summary>The label a node's Type column carries.</summary>
    public static string Describe(FileTreeNode node) => node.Kind switch
    {
        FileTreeNodeKind.Volume => "Volume",
        FileTreeNodeKind.Disk => "Disk",
        FileTreeNodeKind.LostAndFound => "Lost And Found",
        FileTreeNodeKind.UnreadPartition => "Partition Not Read",
        _ => node.IsDirectory ? "File Folder" : Describe(node.Extension),
    };

    /// <summary>A file's type name, by its extension.</summary>
    public static string Describe(string extension)
    {
        // Every leading dot is removed, so ".jpg" and "..jpg" both become "jpg", which matches the
        // undotted keys in both dictionaries.
        extension = extension.TrimStart('.');
        // An extension that is empty after trimming, such as "" or ".", has nothing to look up and
        // gets the plain label.
        if (extension.Length == 0)
            return "File";
        // Only extensions missing from the fixed table reach the cache. Its case-insensitive key
        // lets "RAW" and "raw" share one entry, and LookUp runs only when the cache has no entry
        // for that extension.
        return Known.TryGetValue(extension, out var name) ? name : Looked.GetOrAdd(extension, LookUp);
    }

    /// <summary>The name <see cref="Signatures.SignatureCatalog"/> gives this extension, else a plain one.</summary>
    private static string LookUp(string extension)
    {
        // The first catalog signature whose extension matches, ignoring case, supplies the
        // description. When no signature matches, the null-conditional leaves the result null.
        var described = Signatures.SignatureCatalog.All
            .FirstOrDefault(s => string.Equals(s.Extension, extension, StringComparison.OrdinalIgnoreCase))
            ?.Description;
        // A null or empty description falls through to a name built from the extension.
        if (!string.IsNullOrEmpty(described))
            return described;
        // The extension becomes an uppercase name only when it has at most 8 characters, all
        // letters or digits. For example, "backup12" has 8 characters and gives "BACKUP12 File",
        // "backup123" has 9 and gives "File", and "tar-bak" gives "File" because of its hyphen.
        return extension.Length <= 8 && extension.All(char.IsLetterOrDigit)
            ? extension.ToUpperInvariant() + " File"
            : "File";
    }

    /// <summary>Type names for common extensions.</summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jpg"] = "JPEG Image", ["jpeg"] = "JPEG Image", ["png"] = "PNG Image", ["gif"] = "GIF Image",
        ["bmp"] = "Bitmap Image", ["tif"] = "TIFF Image", ["tiff"] = "TIFF Image", ["webp"] = "WebP Image",
        ["heic"] = "HEIC Image", ["ico"] = "Icon", ["svg"] = "SVG Image", ["psd"] = "Photoshop Image",
        ["cr2"] = "Canon Raw Image", ["cr3"] = "Canon Raw Image", ["nef"] = "Nikon Raw Image",
        ["arw"] = "Sony Raw Image", ["dng"] = "Digital Negative Image",
        ["mp4"] = "MP4 Video", ["mov"] = "QuickTime Video", ["avi"] = "AVI Video", ["mkv"] = "Matroska Video",
        ["wmv"] = "Windows Media Video", ["mts"] = "AVCHD Video", ["m2ts"] = "AVCHD Video",
        ["mpg"] = "MPEG Video", ["mpeg"] = "MPEG Video", ["dav"] = "Dahua CCTV Video",
        ["h264"] = "H.264 Video Stream", ["h265"] = "H.265 Video Stream", ["3gp"] = "3GP Video",
        ["webm"] = "WebM Video", ["flv"] = "Flash Video",
        ["mp3"] = "MP3 Audio", ["wav"] = "WAV Audio", ["flac"] = "FLAC Audio", ["m4a"] = "MPEG-4 Audio",
        ["aac"] = "AAC Audio", ["ogg"] = "Ogg Audio", ["wma"] = "Windows Media Audio",
        ["pdf"] = "PDF Document", ["doc"] = "Word Document", ["docx"] = "Word Document",
        ["rtf"] = "Rich Text Document", ["xls"] = "Excel Workbook", ["xlsx"] = "Excel Workbook",
        ["csv"] = "CSV File", ["ppt"] = "PowerPoint Presentation", ["pptx"] = "PowerPoint Presentation",
        ["odt"] = "OpenDocument Text", ["ods"] = "OpenDocument Spreadsheet", ["txt"] = "Text Document",
        ["log"] = "Log File", ["md"] = "Markdown Document", ["xml"] = "XML Document", ["json"] = "JSON File",
        ["htm"] = "HTML Document", ["html"] = "HTML Document", ["ini"] = "Configuration Settings",
        ["cfg"] = "Configuration File",
        ["zip"] = "ZIP Archive", ["rar"] = "RAR Archive", ["7z"] = "7-Zip Archive", ["gz"] = "GZip Archive",
        ["tar"] = "TAR Archive", ["cab"] = "Cabinet File", ["iso"] = "Disc Image", ["img"] = "Disk Image",
        ["vhd"] = "Virtual Hard Disk", ["vhdx"] = "Virtual Hard Disk", ["vmdk"] = "Virtual Machine Disk",
        ["exe"] = "Application", ["dll"] = "Application Extension", ["sys"] = "System File",
        ["msi"] = "Windows Installer Package", ["bat"] = "Windows Batch File", ["cmd"] = "Windows Command Script",
        ["ps1"] = "PowerShell Script", ["lnk"] = "Shortcut", ["url"] = "Internet Shortcut",
        ["tmp"] = "Temporary File", ["bak"] = "Backup File", ["dat"] = "Data File", ["db"] = "Database File",
        ["sqlite"] = "SQLite Database", ["mdb"] = "Access Database", ["accdb"] = "Access Database",
        ["pst"] = "Outlook Data File", ["ost"] = "Outlook Offline Data File", ["eml"] = "Email Message",
        ["msg"] = "Outlook Message", ["mbox"] = "Mailbox File",
        ["ttf"] = "TrueType Font", ["otf"] = "OpenType Font",
        ["cs"] = "C# Source File", ["js"] = "JavaScript File", ["css"] = "Cascading Style Sheet",
        ["py"] = "Python File", ["java"] = "Java Source File",
    };

    /// <summary>Type names already worked out for extensions not in <see cref="Known"/>.</summary>
    private static readonly ConcurrentDictionary<string, string> Looked = new(StringComparer.OrdinalIgnoreCase);
}
