using System.Runtime.InteropServices;
using System.Text;

namespace PublisherToPDF;

/// <summary>Thrown by the trial gate once the free conversions are used.</summary>
internal sealed class TrialLimitException(string message) : Exception(message);

/// <summary>
/// Finds the files to convert and converts them one at a time. Each export goes to a temporary
/// file beside its PDF first, so a PDF only ever appears whole.
/// </summary>
internal static class Conversion
{
    private const string TemporaryPrefix = ".PublisherToPDF-";

    public static List<Job> Plan(Options options, CancellationToken token = default, Action<string>? log = null)
    {
        string source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.Source));
        // Path.Combine keeps a rooted entry as it is and takes any other under the source.
        var excluded = (options.ExcludedFolders ?? []).Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => Path.GetFullPath(Path.Combine(source, f.Trim()))).ToList();
        var jobs = new List<Job>();
        foreach (string file in Directory.EnumerateFiles(source, "*", options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            // "~$" names are the lock files Office keeps beside open documents.
            if (Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal) || (OfficeExport.Format(file) & options.Formats) == OfficeFormats.None) continue;
            if (excluded.Any(folder => FolderQueue.Inside(file, folder))) { log?.Invoke($"EXCLUDED {file}"); continue; }
            string folder = options.Preserve ? Path.Combine(options.Destination, Path.GetDirectoryName(Path.GetRelativePath(source, file))!) : options.Destination;
            // The whole source name stays before ".pdf", so report.doc and report.docx stay apart.
            jobs.Add(new Job(file, Path.Combine(folder, Path.GetFileName(file) + ".pdf")));
        }
        if (jobs.GroupBy(j => j.Destination, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } clash)
            throw new IOException("Two files would be saved as " + clash.Key + ". Turn on Keep folder structure, or convert them separately.");
        return jobs;
    }

    public static void Run(List<Job> jobs, bool skipExisting, CancellationToken token, Action<string> log, Action<Totals, Job?> progress,
        Action<string, string>? exporter = null, int batchSize = 0, long minimumFreeSpace = 0, Action<string>? pause = null,
        Func<string, long>? freeSpace = null, Action? beforeExport = null, Action<bool>? afterExport = null)
    {
        exporter ??= OfficeExport.Export; freeSpace ??= AvailableSpace;
        var totals = new Totals { Found = jobs.Count };
        int exported = 0;
        try
        {
            foreach (var job in jobs)
            {
                if (token.IsCancellationRequested) break;
                progress(totals, job);
                if (skipExisting && File.Exists(job.Destination)) { totals.Skipped++; log($"SKIPPED {job.Source}"); continue; }
                if (batchSize > 0 && exported > 0 && exported % batchSize == 0)
                {
                    pause?.Invoke($"The run paused after {exported} files. Continue with the next {batchSize}?");
                    if (token.IsCancellationRequested) break;
                }
                string folder = Path.GetDirectoryName(Path.GetFullPath(job.Destination))!;
                while (minimumFreeSpace > 0 && freeSpace(folder) < minimumFreeSpace && !token.IsCancellationRequested)
                {
                    string message = $"Less than {minimumFreeSpace / (1024 * 1024)} MB is free for {folder}. Free some space, then continue.";
                    // Without anyone to ask, the run stops rather than filling the drive.
                    if (pause is null) throw new IOException(message);
                    pause(message);
                }
                if (token.IsCancellationRequested) break;
                // The trial's TrialLimitException ends the run; any other refusal fails this file.
                try { beforeExport?.Invoke(); }
                catch (Exception exception) when (exception is not TrialLimitException) { totals.Failed++; log($"FAILED authorization {job.Source}: {exception.Message}"); continue; }
                exported++;
                string temporary = Path.Combine(folder, TemporaryPrefix + Guid.NewGuid().ToString("N") + ".pdf");
                bool saved = false;
                try
                {
                    Directory.CreateDirectory(folder);
                    // The marker stays locked while the export runs, which tells CleanupAbandoned
                    // in another run to leave this temporary alone.
                    using (File.Open(temporary + ".owner", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        exporter(job.Source, temporary);
                        if (!IsPdf(temporary)) throw new IOException("The export did not produce a PDF.");
                        if (!skipExisting) File.Move(temporary, job.Destination, true);
                        // A PDF that appeared while this file was exporting belongs to someone else.
                        else if (File.Exists(job.Destination)) { totals.Skipped++; log($"SKIPPED {job.Source}"); continue; }
                        else File.Move(temporary, job.Destination);
                    }
                    saved = true;
                }
                catch (Exception exception) { totals.Failed++; log($"FAILED {job.Source}: {exception.Message}"); }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                    if (File.Exists(temporary + ".owner")) File.Delete(temporary + ".owner");
                }
                if (saved) { totals.Converted++; log($"CONVERTED {job.Source} -> {job.Destination}"); }
                afterExport?.Invoke(saved);
            }
        }
        finally
        {
            progress(totals, null);
            log($"SUMMARY Found={totals.Found} Converted={totals.Converted} Skipped={totals.Skipped} Failed={totals.Failed} Unprocessed={totals.Found - totals.Done}");
        }
    }

    private static bool IsPdf(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[4];
        return stream.Read(header, 0, 4) == 4 && Encoding.ASCII.GetString(header) == "%PDF";
    }

    /// <summary>
    /// A temporary whose marker can be opened exclusively has no export left writing it.
    /// </summary>
    public static void CleanupAbandoned(string folder, Action<string> log)
    {
        foreach (string temporary in Directory.EnumerateFiles(folder, TemporaryPrefix + "*.pdf", SearchOption.AllDirectories).ToList())
        {
            try { using (File.Open(temporary + ".owner", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { continue; }
            File.Delete(temporary); File.Delete(temporary + ".owner");
            log($"REMOVED abandoned export {temporary}");
        }
    }

    public static void ExportPublisher(string source, string destination)
    {
        dynamic? app = null, document = null;
        try
        {
            var type = Type.GetTypeFromProgID("Publisher.Application") ?? throw new IOException("Publisher is unavailable. Install and activate it on this PC.");
            app = Activator.CreateInstance(type)!;
            document = app.Open(Filename: source, ReadOnly: true, AddToRecentFiles: false);
            // 2 selects PDF as the fixed format.
            document.ExportAsFixedFormat(Format: 2, Filename: destination);
        }
        finally
        {
            // The publication was opened read-only and is closed unchanged, so nothing is saved.
            if (document is not null)
                try { document.Close(); }
                catch { }
                finally { Marshal.FinalReleaseComObject(document); }
            if (app is not null) { try { app.Quit(); } finally { Marshal.FinalReleaseComObject(app); } }
        }
    }

    public static long AvailableSpace(string path) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}
