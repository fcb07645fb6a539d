using System.Security.Cryptography;
using System.Text.Json;

namespace PublisherToPDF;

/// <summary>One conversion waiting to be finished, with the hashes both files had when it was made.</summary>
internal sealed record FinishRecord(string Source, string Pdf, string SourceHash, string PdfHash);

/// <summary>
/// The conversions waiting for Review &amp; Finish, kept beside the folder list, and the finish
/// itself: each verified PDF moves beside its original under the normal .pdf name.
/// </summary>
internal static class FinishRecords
{
    public static readonly string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublisherToPDF", "finish-records.json");

    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Only the extension is replaced, so duplicate.doc and duplicate.docx share one target.</summary>
    public static string Target(FinishRecord record) =>
        Path.Combine(Path.GetDirectoryName(record.Source)!, Path.GetFileNameWithoutExtension(record.Source) + ".pdf");

    public static List<FinishRecord> Load(string? store = null)
    {
        var file = store ?? StorePath;
        return File.Exists(file) ? JsonSerializer.Deserialize<List<FinishRecord>>(File.ReadAllText(file)) ?? [] : [];
    }

    /// <summary>A record for the same original replaces the one stored before.</summary>
    public static void Save(FinishRecord record, string? store = null) =>
        Store(Load(store).Where(r => !Same(r.Source, record.Source)).Append(record), store);

    private static void Store(IEnumerable<FinishRecord> records, string? store) =>
        FolderQueue.Write(store ?? StorePath, JsonSerializer.Serialize(records.ToList()));

    private static bool Same(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every check runs before anything moves, so a refused selection leaves every file as it was.
    /// A missing file fails its hash with FileNotFoundException, which is an IOException too.
    /// </summary>
    public static void Preflight(List<FinishRecord> records)
    {
        foreach (var record in records)
        {
            if (Hash(record.Source) != record.SourceHash) throw new IOException(record.Source + " changed after it was converted. Convert it again before finishing.");
            if (Hash(record.Pdf) != record.PdfHash) throw new IOException(record.Pdf + " changed after it was converted. Convert its original again before finishing.");
            // A PDF moved by an earlier finish already stands at its target.
            string target = Target(record);
            if (File.Exists(target) && !Same(target, record.Pdf)) throw new IOException(target + " already exists. Move or rename it, then finish again.");
        }
        if (records.GroupBy(Target, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } shared)
            throw new IOException("More than one selected file would be finished as " + shared.Key + ". Finish them one at a time.");
    }

    public static void Finish(List<FinishRecord> records, bool deleteOriginals, Action<string> log, string? store = null)
    {
        Preflight(records);
        foreach (var record in records)
        {
            string target = Target(record);
            if (!Same(record.Pdf, target))
            {
                File.Move(record.Pdf, target);
                log($"MOVED {record.Pdf} -> {target}");
                Save(record with { Pdf = target }, store);
                // Empty folders are removed upward from the PDF's old one, but never the
                // original's own folder or anything above it.
                string original = Path.GetDirectoryName(record.Source)!;
                for (var folder = Path.GetDirectoryName(record.Pdf); folder is not null && FolderQueue.Inside(folder, original) && !Directory.EnumerateFileSystemEntries(folder).Any(); folder = Path.GetDirectoryName(folder))
                {
                    Directory.Delete(folder);
                    log($"REMOVED empty folder {folder}");
                }
            }
            if (deleteOriginals)
            {
                File.Delete(record.Source);
                log($"DELETED {record.Source}");
                Store(Load(store).Where(r => !Same(r.Source, record.Source)), store);
            }
        }
    }
}
