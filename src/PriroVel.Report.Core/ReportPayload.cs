/*
 * Serialises a scan into a compact, versioned JSON document and gzips it into a byte array.
 * Folders and files are written column by column: one array per property, holding the values in
 * list order. Files are flattened folder by folder, and each folder's file count lets a reader map
 * the flat file arrays back to their folders.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PriroVel.Report.Core;

public static class ReportPayload {
    /// <summary>
    /// Written as "v" so a reader can tell the payload layout apart.
    /// </summary>
    public const int FormatVersion = 2;

    /// <summary>
    /// Relaxed escaping writes non-ASCII and HTML-sensitive characters as they are, which keeps
    /// names short.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static byte[] BuildCompressed(
        ScanResult scan,
        ReportDetails details,
        string rootLabel,
        DateTimeOffset generated) {
        using var buffer = new MemoryStream();
        // The JSON writer is disposed before the gzip stream, and gzip before ToArray runs, so
        // every layer is flushed into the buffer; leaveOpen keeps the buffer usable after gzip
        // closes.
        using (var gzip = new GZipStream(buffer, CompressionLevel.SmallestSize, leaveOpen: true))
        using (var json = new Utf8JsonWriter(gzip, WriterOptions)) {
            Write(json, scan, details, rootLabel, generated);
        }
        return buffer.ToArray();
    }

    private static void Write(
        Utf8JsonWriter json,
        ScanResult scan,
        ReportDetails details,
        string rootLabel,
        DateTimeOffset generated) {
        var folders = scan.Folders;

        json.WriteStartObject();
        json.WriteNumber("v", FormatVersion);

        // "n" holds the title and description, with surrounding whitespace trimmed.
        json.WriteStartObject("n");
        json.WriteString("t", details.Title.Trim());
        json.WriteString("o", details.Description.Trim());
        json.WriteEndObject();

        json.WriteString("r", rootLabel);
        // The generation time is stored in Unix seconds.
        json.WriteNumber("g", generated.ToUnixTimeSeconds());

        json.WriteStartObject("d");
        json.WriteStartArray("n");
        for (var i = 0; i < folders.Count; i++) {
            // The name of folder 0 is replaced with rootLabel.
            json.WriteStringValue(i == 0 ? rootLabel : folders[i].Name);
        }
        json.WriteEndArray();

        // Each folder's Parent value goes out as is, in the same order as the names.
        json.WriteStartArray("p");
        foreach (var folder in folders) {
            json.WriteNumberValue(folder.Parent);
        }
        json.WriteEndArray();

        json.WriteStartArray("m");
        foreach (var folder in folders) {
            json.WriteNumberValue(folder.Modified);
        }
        json.WriteEndArray();

        // File counts per folder, for example [2, 1], mean the first two entries of every "f"
        // array belong to folder 0 and the next one to folder 1.
        json.WriteStartArray("c");
        foreach (var folder in folders) {
            json.WriteNumberValue(folder.Files.Count);
        }
        json.WriteEndArray();

        // Lists only the indices of folders that have an Error, not their messages.
        json.WriteStartArray("e");
        for (var i = 0; i < folders.Count; i++) {
            if (folders[i].Error != null) {
                json.WriteNumberValue(i);
            }
        }
        json.WriteEndArray();

        json.WriteEndObject();

        // The three file arrays share one order: folder order, then file order within each folder.
        json.WriteStartObject("f");
        json.WriteStartArray("n");
        foreach (var folder in folders) {
            foreach (var file in folder.Files) {
                json.WriteStringValue(file.Name);
            }
        }
        json.WriteEndArray();
        json.WriteStartArray("s");
        foreach (var folder in folders) {
            foreach (var file in folder.Files) {
                json.WriteNumberValue(file.Size);
            }
        }
        json.WriteEndArray();
        json.WriteStartArray("m");
        foreach (var folder in folders) {
            foreach (var file in folder.Files) {
                json.WriteNumberValue(file.Modified);
            }
        }
        json.WriteEndArray();
        json.WriteEndObject();

        json.WriteEndObject();
    }
}
