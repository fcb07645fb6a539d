/*
 * Writes five small Word files under a scratch folder. It then plans a Word-only, recursive run
 * that excludes one folder by a name relative to the source and another by its full path, and
 * checks which file names are left.
 */
namespace PublisherToPDF;

static class ExclusionTests
{
    internal static void Run(string root, Action<string> passed)
    {
        var source = Path.Combine(root, "exclusion-tests");
        foreach (var file in new[] { "top.docx", @"Data/in.docx", @"Data/deeper/below.docx", @"Data2/kept.docx", @"Archive/old.docx" })
        {
            // The listed names use forward slashes, which are swapped for the platform separator
            // so the nested folders are created where intended.
            string path = Path.Combine(source, file.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "document " + file);
        }
        // "Data" is taken under the source, and the archive is named by its full path.
        var jobs = Conversion.Plan(new Options(source, Path.Combine(root, "exclusion-pdf"), true, true, true, OfficeFormats.Word, ["Data", Path.Combine(source, "Archive")]));
        var names = jobs.Select(j => Path.GetFileName(j.Source)).OrderBy(n => n).ToList();
        // Sorting makes the check independent of enumeration order. Only kept.docx in Data2 and
        // top.docx should remain, because in.docx and below.docx lie under Data and old.docx under
        // Archive.
        FinishTests.Check(names.SequenceEqual(["kept.docx", "top.docx"]), "Exclusions planned " + string.Join(", ", names));
        passed("Excluded folders leave out their files and subfolders, and keep a sibling whose name only begins the same");
    }
}
