/*
 * Builds the single JSON report sent from this computer, from a feedback form and the collected
 * diagnostics. A local builder runs twice with the same inputs and client reference: once compact
 * with samples in Base64, giving the bytes to save or send, and once indented with each sample cut
 * to a hex excerpt, giving the preview. FromSaved reads saved bytes back without rebuilding them
 * and leaves the preview empty. Clip trims and truncates every free-text field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DataRecoveryPro.Core.DeviceFeedback;

/// <summary>
/// The report exactly as it leaves this computer: one JSON object.
///
/// <para>The user can see it first through <see cref="PreviewJson"/>, which is built by the
/// same code as <see cref="Bytes"/>; in the preview the samples are shortened to a hex excerpt.</para>
/// </summary>
public sealed class FeedbackPackage
{
    /// <summary>Format tag ("DRE-DFB"), written into every package.</summary>
    public const string Format = "DRE-DFB";

    /// <summary>The reference this report is identified by.</summary>
    public required string ClientRef { get; init; }

    /// <summary>The package as UTF-8 JSON, ready to save or to upload in chunks.</summary>
    public required byte[] Bytes { get; init; }

    /// <summary>
    /// Recomputed on every read from Bytes, as 64 lowercase hex digits, so it always matches the
    /// exact bytes held.
    /// </summary>
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    /// <summary>The same package indented, so the user can see what they send.</summary>
    public required string PreviewJson { get; init; }

    public static FeedbackPackage Build(FeedbackForm form, CollectedDiagnostics found, string appVersion, string os, string? clientRef = null)
    {
        // Generated once, before either build, so the preview and the sent bytes carry the same
        // reference; "N" gives 32 hex digits with no hyphens.
        clientRef ??= Guid.NewGuid().ToString("N");

        // Captures form, found and clientRef; forPreview only changes how sample data is written.
        JsonObject Build(bool forPreview)
        {
            // capacityBytes adds up every disk, while sectorSize and partitionStyle come from the
            // first disk only, with 512 and "" when no disk was found.
            var device = new JsonObject
            {
                ["category"] = CategoryCode(form.Category),
                ["filesystem"] = Clip(form.Filesystem, 80),
                ["manufacturer"] = Clip(form.Manufacturer, 120),
                ["model"] = Clip(form.Model, 160),
                ["controller"] = Clip(form.Controller, 160),
                ["firmware"] = Clip(form.Firmware, 80),
                ["capacityBytes"] = found.Disks.Sum(r => r.CapacityBytes),
                ["sectorSize"] = found.Disks.FirstOrDefault()?.SectorSize ?? 512,
                ["connection"] = Clip(form.Connection, 40),
                ["scanMode"] = form.ScanMode switch
                {
                    FeedbackScanMode.Quick => "explorer", FeedbackScanMode.Deep => "deep", FeedbackScanMode.Raw => "raw", _ => "",
                },
                ["notes"] = Clip(form.Notes, 2000),
            };
            // Present for a RAID or NAS category, a detected RAID, or more than one disk;
            // otherwise the node is null. "manual" is true only when the user typed a RAID level,
            // and diskOrder follows the order of found.Disks.
            JsonObject? raid = form.Category is DeviceCategory.Raid or DeviceCategory.Nas || found.RaidDetected != null || found.Disks.Count > 1
                ? new JsonObject
                {
                    ["level"] = Clip(form.RaidLevel, 20),
                    ["stripeKb"] = form.RaidStripeKb,
                    ["parity"] = Clip(form.RaidParity, 40),
                    ["startOffset"] = form.RaidStartOffset,
                    ["diskOrder"] = new JsonArray(found.Disks.Select(t => (JsonNode)t.Index).ToArray()),
                    ["controller"] = Clip(form.Controller, 160),
                    ["manual"] = !string.IsNullOrWhiteSpace(form.RaidLevel),
                    ["detected"] = JsonSerializer.SerializeToNode(found.RaidDetected),
                }
                : null;
            // Filled only for the CCTV/DVR category, even if a CCTV layout was detected under
            // another category.
            JsonObject? cctv = form.Category == DeviceCategory.CctvDvr
                ? new JsonObject
                {
                    ["manufacturer"] = Clip(form.Manufacturer, 120),
                    ["model"] = Clip(form.Model, 160),
                    ["firmware"] = Clip(form.Firmware, 80),
                    ["channels"] = form.CctvChannels,
                    ["recordingFormat"] = Clip(form.CctvRecordingFormat, 80),
                    ["detected"] = JsonSerializer.SerializeToNode(found.CctvDetected),
                }
                : null;

            // A copy, so adding the definitions line leaves found.Notes unchanged.
            var notes = new List<string>(found.Notes);
            if (found.KnownByDefinitions.Count > 0)
                notes.Add("Recognised by compatibility definitions: " + string.Join(", ", found.KnownByDefinitions) + ".");
            // Errors and notes are capped at their first 64 entries; the definitions line is
            // appended last, so it is dropped when 64 notes already exist.
            var detection = new JsonObject
            {
                ["filesystem"] = found.DetectedFileSystem,
                ["supportLevel"] = found.Support.ToString().ToLowerInvariant(),
                ["clusterSize"] = found.ClusterSize,
                ["partitionStyle"] = found.Disks.FirstOrDefault()?.PartitionStyle ?? "",
                ["partitions"] = JsonSerializer.SerializeToNode(found.Partitions),
                ["markers"] = JsonSerializer.SerializeToNode(found.Markers),
                ["unknownMarkers"] = JsonSerializer.SerializeToNode(found.UnknownMarkers),
                ["errors"] = JsonSerializer.SerializeToNode(found.Errors.Take(64).ToList()),
                ["notes"] = JsonSerializer.SerializeToNode(notes.Take(64).ToList()),
            };

            // In the preview a 600-byte sample reads "600 bytes: " plus the hex of its first 32
            // bytes (64 digits) and an ellipsis; a 10-byte sample shows all 20 digits.
            var samples = new JsonArray(found.Samples.Select(s => (JsonNode)new JsonObject
            {
                ["diskIndex"] = s.DiskIndex,
                ["offset"] = s.Offset,
                ["label"] = s.Label,
                ["data"] = forPreview ? $"{s.Data.Length} bytes: {Convert.ToHexString(s.Data, 0, Math.Min(32, s.Data.Length))}…" : Convert.ToBase64String(s.Data),
            }).ToArray());

            return new JsonObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["clientRef"] = clientRef,
                ["appVersion"] = Clip(appVersion, 50),
                ["os"] = Clip(os, 80),
                ["device"] = device,
                ["raid"] = raid,
                ["cctv"] = cctv,
                ["detection"] = detection,
                ["disks"] = JsonSerializer.SerializeToNode(found.Disks),
                ["samples"] = samples,
            };
        }

        // Compact UTF-8 JSON without indentation; these bytes are what Sha256 hashes and what is
        // uploaded.
        var compressed = JsonSerializer.SerializeToUtf8Bytes(Build(false)!);
        var preview = Build(true)!.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        return new FeedbackPackage { ClientRef = clientRef, Bytes = compressed, PreviewJson = preview };
    }

    /// <summary>Parse a saved package back into a sendable one. Returns null if the bytes are not
    /// a Device Feedback package.</summary>
    public static FeedbackPackage? FromSaved(byte[] bytes)
    {
        // Malformed JSON, a root that is not an object, or a "format" or "clientRef" that is not
        // a string all end in null.
        try
        {
            // The original bytes are kept as they are rather than re-serialized, so a reloaded
            // package has the same hash as the saved file.
            var n = JsonNode.Parse(bytes);
            // A missing "format" compares as null and is rejected just like a wrong tag.
            if (n?["format"]?.GetValue<string>() != Format) return null;
            var clientRef = n["clientRef"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(clientRef)) return null;
            // The preview is left empty because the samples are not parsed back into a hex
            // excerpt.
            return new FeedbackPackage { ClientRef = clientRef!, Bytes = bytes, PreviewJson = "" };
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Any category not listed here, including new enum values, is sent as "other".
    /// </summary>
    public static string CategoryCode(DeviceCategory c) => c switch
    {
        DeviceCategory.CctvDvr => "cctv",
        DeviceCategory.Raid => "raid",
        DeviceCategory.Nas => "nas",
        DeviceCategory.Linux => "linux",
        DeviceCategory.Macintosh => "macos",
        DeviceCategory.Windows => "windows",
        _ => "other",
    };

    private static string Clip(string? s, int max)
    {
        // Null becomes empty, and trimming comes before the length check, so "  abcd  " with max 2
        // gives "ab".
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }
}
