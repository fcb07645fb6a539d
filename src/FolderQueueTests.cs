/*
 * Exercises FolderQueue in three stages inside a scratch folder. First, a folder list survives a
 * save and load, and a blank entry or broken JSON makes Load throw IOException. Second, Normalize
 * refuses two rows whose sources or destinations coincide or nest, or whose destination lies
 * inside the other row's source, yet accepts output inside a row's own source. Third, Employees
 * and Plan give each employee subfolder its own PDF folder. Each stage calls passed only after all
 * of its checks succeed.
 */
namespace PublisherToPDF;

static class FolderQueueTests
{
    internal static void Run(string root, Action<string> passed)
    {
        var folder = Path.Combine(root, "folder-queue-tests"); Directory.CreateDirectory(folder);
        string list = Path.Combine(folder, "folder-list.json");
        var saved = new FolderQueueSettings(true, [new FolderPair(Path.Combine(folder, "Jane"), Path.Combine(folder, "Jane PDFs")), new FolderPair(Path.Combine(folder, "Mike"), Path.Combine(folder, "Mike PDFs"))]);
        FolderQueue.Save(saved, list);
        var loaded = FolderQueue.Load(list);
        FinishTests.Check(loaded.Enabled && loaded.Folders.SequenceEqual(saved.Folders), "Folder list round trip changed the list");
        // Only an IOException counts as a refusal. If the action returns normally, the plain
        // Exception carrying the reason is not an IOException, so it escapes the catch and fails
        // the test.
        void Refused(Action action, string reason) { try { action(); throw new Exception(reason); } catch (IOException) { } }
        // The source is a single space, so the entry is blank only once trimmed.
        File.WriteAllText(list, """{"Enabled":true,"Folders":[{"Source":" ","Destination":"D:\\PDFs"}]}""");
        Refused(() => FolderQueue.Load(list), "Blank folder list entry accepted");
        File.WriteAllText(list, "{ not json");
        Refused(() => FolderQueue.Load(list), "Unreadable folder list accepted");
        passed("Folder list saves and loads, and refuses blank entries and unreadable JSON");

        string a = Path.Combine(folder, "A"), b = Path.Combine(folder, "B");
        void Overlap(string source1, string destination1, string source2, string destination2, string reason) =>
            Refused(() => FolderQueue.Normalize([new FolderPair(source1, destination1), new FolderPair(source2, destination2)]), reason);
        Overlap(a, a + " PDFs", a, b + " PDFs", "Same source accepted");
        Overlap(a, a + " PDFs", Path.Combine(a, "sub"), b + " PDFs", "Nested source accepted");
        Overlap(a, Path.Combine(folder, "PDFs"), b, Path.Combine(folder, "PDFs"), "Same destination accepted");
        Overlap(a, Path.Combine(folder, "PDFs"), b, Path.Combine(folder, "PDFs", "B"), "Nested destination accepted");
        Overlap(a, Path.Combine(b, "A PDFs"), b, b + " PDFs", "Destination inside another source accepted");
        // Here each row writes into a subfolder of its own source. This must be accepted, so both
        // rows come back.
        FinishTests.Check(FolderQueue.Normalize([new FolderPair(a, Path.Combine(a, "Converted to PDF")), new FolderPair(b, Path.Combine(b, "Converted to PDF"))]).Count == 2, "Output inside its own source refused");
        passed("Normalize refuses overlapping sources and destinations and allows output inside a row's own source");

        var parent = Path.Combine(folder, "Employees");
        // The folders are created in reverse alphabetical order. The expected list below is in
        // alphabetical order, so it also checks the order Employees returns.
        foreach (var name in new[] { "Mike", "Jane" }) { Directory.CreateDirectory(Path.Combine(parent, name)); File.WriteAllText(Path.Combine(parent, name, name + ".docx"), "document " + name); }
        var employees = FolderQueue.Employees(parent);
        // Each employee's PDF folder is expected to be a Converted to PDF subfolder of that
        // employee's own folder.
        FinishTests.Check(employees.SequenceEqual([new FolderPair(Path.Combine(parent, "Jane"), Path.Combine(parent, "Jane", "Converted to PDF")), new FolderPair(Path.Combine(parent, "Mike"), Path.Combine(parent, "Mike", "Converted to PDF"))]), "Employee folders not listed with their own PDF folders");
        // The Options source and destination are empty. The check below expects each listed row's
        // own folders to be used instead.
        var jobs = FolderQueue.Plan(employees, new Options("", "", true, true, true, OfficeFormats.All), default, _ => { });
        // Exactly two jobs, each writing under the Converted to PDF folder beside its source file,
        // means each file was planned once into its own row's output.
        FinishTests.Check(jobs.Count == 2 && jobs.All(j => FolderQueue.Inside(j.Destination, Path.Combine(Path.GetDirectoryName(j.Source)!, "Converted to PDF"))), "Employee files not planned once each into their own PDF folder");
        passed("Employee folders each get their own PDF folder, and planning converts each file once into it");
    }
}
