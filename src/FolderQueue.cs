/*
 * Keeps a list of source and PDF output folder pairs as JSON in the local application data folder,
 * and turns that list into conversion jobs. Load checks the saved list, and Save goes through
 * Write's temp-file-then-move step. Plan first runs Normalize, which resolves full paths and
 * rejects rows whose folders coincide or nest across rows. It then asks Conversion.Plan for each
 * pair's jobs and rejects duplicate job destinations.
 */
using System.Text.Json;
namespace PublisherToPDF;
internal sealed record FolderQueueSettings(bool Enabled, List<FolderPair> Folders);
internal static class FolderQueue
{
    public static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublisherToPDF", "folder-list.json");
    public static FolderQueueSettings Load(string path = null)
    {
        // A missing file is not an error; it yields a disabled, empty list.
        if (!File.Exists(path ?? SettingsPath)) return new FolderQueueSettings(false, new());
        try
        {
            // Only JSON errors are rewrapped, so read and permission failures reach the caller
            // unchanged. A file holding just null becomes an IOException.
            var s = JsonSerializer.Deserialize<FolderQueueSettings>(File.ReadAllText(path ?? SettingsPath)) ?? throw new IOException("Empty folder list.");
            if (s.Folders == null || s.Folders.Count > 1000 || s.Folders.Any(p => p == null || string.IsNullOrWhiteSpace(p.Source) || string.IsNullOrWhiteSpace(p.Destination))) throw new IOException("Invalid folder list.");
            return s;
        }
        catch (JsonException ex) { throw new IOException("The saved folder list is unreadable. Open Folder list to recreate it.", ex); }
    }
    public static void Save(FolderQueueSettings settings, string path = null) => Write(path ?? SettingsPath, JsonSerializer.Serialize(settings));
    /// <summary>
    /// Writes the text to the file in the way the folder list is saved; the review records are
    /// stored the same way.
    /// </summary>
    public static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The unique suffix keeps concurrent writers apart. Moving with overwrite replaces the
        // target in one step, and the finally block removes the temp file if the write or move
        // failed.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, text); File.Move(tmp, file, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public static bool Inside(string child, string parent)
    {
        // The separator ending the prefix stops sibling folders from matching. With parent
        // C:\Data\Ann, C:\Data\Anna fails but C:\Data\Ann\x passes. A root such as C:\ already
        // ends in one, so none is added.
        var parentPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)); var prefix = Path.EndsInDirectorySeparator(parentPath) ? parentPath : parentPath + Path.DirectorySeparatorChar;
        var childPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(child));
        // The same folder does not count as inside itself, and case is ignored.
        return !childPath.Equals(parentPath, StringComparison.OrdinalIgnoreCase) && Path.GetFullPath(child).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
    public static List<FolderPair> Normalize(IEnumerable<FolderPair> folders)
    {
        // Trimmed full paths without trailing separators let the checks below compare plain text.
        var safe = folders.Select(p => new FolderPair(Path.TrimEndingDirectorySeparator(Path.GetFullPath(p.Source.Trim())), Path.TrimEndingDirectorySeparator(Path.GetFullPath(p.Destination.Trim())))).ToList();
        if (safe.Count == 0 || safe.Count > 1000) throw new IOException("Add between one and 1,000 folder pairs.");
        // Each unordered pair of rows is compared once. A destination inside its own row's source
        // is still allowed.
        for (int i = 0; i < safe.Count; i++) for (int j = i + 1; j < safe.Count; j++)
        {
            var a = safe[i]; var b = safe[j];
            if (a.Source.Equals(b.Source, StringComparison.OrdinalIgnoreCase) || Inside(a.Source, b.Source) || Inside(b.Source, a.Source)) throw new IOException("Source folders overlap: " + a.Source + " and " + b.Source + ". Add each employee once.");
            if (a.Destination.Equals(b.Destination, StringComparison.OrdinalIgnoreCase) || Inside(a.Destination, b.Destination) || Inside(b.Destination, a.Destination)) throw new IOException("PDF output folders overlap. Choose a separate output folder for each employee.");
            if (a.Destination.Equals(b.Source, StringComparison.OrdinalIgnoreCase) || b.Destination.Equals(a.Source, StringComparison.OrdinalIgnoreCase) || Inside(a.Destination, b.Source) || Inside(b.Destination, a.Source) || Inside(b.Source, a.Destination) || Inside(a.Source, b.Destination))
                throw new IOException("An output folder belongs to another source row. Keep each employee's output inside their own folder or in separate destinations.");
        }
        return safe;
    }
    /// <summary>
    /// Only direct subfolders are taken, links and junctions are skipped, and each gets a Converted
    /// to PDF output subfolder.
    /// </summary>
    public static List<FolderPair> Employees(string parent) => Directory.EnumerateDirectories(parent).Where(p => (File.GetAttributes(p)&FileAttributes.ReparsePoint)==0).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => new FolderPair(p, Path.Combine(p, "Converted to PDF"))).ToList();
    public static List<Job> Plan(List<FolderPair> folders, Options options, CancellationToken token, Action<string> log)
    {
        var safe = Normalize(folders);
        var jobs = new List<Job>();
        // Each pair gets a copy of the options with its own folders, and cancellation is checked
        // before every folder.
        foreach (var pair in safe) { token.ThrowIfCancellationRequested(); log($"FOLDER {pair.Source} -> {pair.Destination}"); var scan = Conversion.Plan(options with { Source = pair.Source, Destination = pair.Destination }, token, log); log($"FOUND {scan.Count} files in {pair.Source}"); jobs.AddRange(scan); }
        // Destinations are compared ignoring case, and one clash rejects the whole plan.
        if (jobs.GroupBy(j => j.Destination, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new IOException("The folder list creates duplicate PDF destinations.");
        return jobs;
    }
}
