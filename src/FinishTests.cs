/*
 * Runs self-tests of the finish workflow against real files in a scratch folder under root.
 * Converted creates each scenario's original, PDF and saved record, using its own record store.
 * Each scenario then calls FinishRecords or the delete dialog, calls Check (which throws on the
 * first failed expectation), and reports success through passed. All scenarios share one folder,
 * store and "Converted to PDF" subfolder, so their order matters: later checks depend on folders
 * and records left by earlier ones.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PublisherToPDF;

static class FinishTests
{
    internal static void Run(string root, Action<string> passed)
    {
        var folder = Path.Combine(root, "finish-tests"); Directory.CreateDirectory(folder);
        string store = Path.Combine(folder, "records");
        // Writes an original and a PDF into the shared "Converted to PDF" subfolder and saves a
        // record with both hashes. A later edit to either file therefore no longer matches its
        // recorded hash.
        FinishRecord Converted(string name)
        {
            string source = Path.Combine(folder, name); File.WriteAllText(source, "original " + name);
            string pdf = Path.Combine(folder, "Converted to PDF", name + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(pdf)!); File.WriteAllText(pdf, "%PDF-test " + name);
            var record = new FinishRecord(source, pdf, FinishRecords.Hash(source), FinishRecords.Hash(pdf));
            FinishRecords.Save(record, store); return record;
        }
        var retained = Converted("retained.pub");
        FinishRecords.Finish([retained], false, _ => { }, store);
        Check(File.Exists(retained.Source) && File.Exists(FinishRecords.Target(retained)) && !File.Exists(retained.Pdf), "Finish should move PDF and retain original");
        // Single works only because this is the first record saved to the store. The reloaded
        // record must hold the moved PDF path.
        Check(FinishRecords.Load(store).Single().Pdf == FinishRecords.Target(retained), "Moved receipt path not persisted");
        Check(!Directory.Exists(Path.GetDirectoryName(retained.Pdf)), "Empty converted folder retained");
        passed("Review finish moves PDF, retains original by default and removes empty Converted to PDF folder");

        // A non-PDF file in the shared converted folder must survive cleanup.
        var keptFolder = Converted("keep-folder.pub"); string unselected = Path.Combine(Path.GetDirectoryName(keptFolder.Pdf)!, "keep.txt"); File.WriteAllText(unselected, "leave this file");
        FinishRecords.Finish([keptFolder], false, _ => { }, store);
        // Deleting keep.txt leaves that folder empty; the nested scenario below expects it to be
        // removed then.
        Check(File.Exists(unselected), "Cleanup removed an unselected file"); File.Delete(unselected);

        var nested = Converted("nested.pub"); string nestedPdf = Path.Combine(Path.GetDirectoryName(nested.Pdf)!, "nested", "nested.pub.pdf");
        // Moves the PDF one level deeper and saves the changed record so the store points to the
        // new path. The content is unchanged, so its hash still matches.
        Directory.CreateDirectory(Path.GetDirectoryName(nestedPdf)!); File.Move(nested.Pdf, nestedPdf); nested = nested with { Pdf = nestedPdf }; FinishRecords.Save(nested, store);
        FinishRecords.Finish([nested], false, _ => { }, store);
        // Expects both the nested folder and its now-empty parent converted folder to be gone.
        Check(!Directory.Exists(Path.GetDirectoryName(nestedPdf)) && !Directory.Exists(Path.GetDirectoryName(keptFolder.Pdf)), "Empty nested output folders retained");
        passed("Cleanup preserves remaining files and removes empty nested converted folders");

        using (var confirmation = new DeleteConfirmationDialog(10))
        {
            Check(!confirmation.ConfirmButton.Enabled, "Delete confirmation enabled initially");
            // Lowercase text must not be accepted, so the match is case-sensitive.
            confirmation.ConfirmationText.Text = "delete"; Check(!confirmation.Confirmed && !confirmation.ConfirmButton.Enabled, "Lowercase confirmation accepted");
            confirmation.ConfirmationText.Text = "DELETE"; Check(confirmation.Confirmed && confirmation.ConfirmButton.Enabled, "Exact confirmation not accepted");
            Check(confirmation.ConfirmationText.ForeColor == Color.Firebrick && confirmation.ConfirmationText.Font.Bold, "Delete text lacks bold red styling");
        }
        passed("Delete confirmation requires exact DELETE and uses bold red text");

        var changed = Converted("changed.pub"); File.AppendAllText(changed.Source, " new edits");
        void ExpectBlocked(List<FinishRecord> records)
        { try { FinishRecords.Preflight(records); throw new Exception("Unsafe finish accepted"); } catch (IOException) { } }
        ExpectBlocked([changed]);

        var changedPdf = Converted("changed-pdf.pub"); File.AppendAllText(changedPdf.Pdf, " altered");
        ExpectBlocked([changedPdf]);
        Check(File.Exists(changed.Source) && File.Exists(changedPdf.Source), "Changed originals lost");
        passed("Changed originals or PDFs block finishing and deletion");

        // Two originals that differ only in extension are expected to clash on their final PDF
        // name.
        var duplicateA = Converted("duplicate.doc"); var duplicateB = Converted("duplicate.docx");
        ExpectBlocked([duplicateA, duplicateB]);
        // Creates the destination beforehand; preflight must refuse the record and leave that file
        // as it was.
        var existing = Converted("existing.pub"); File.WriteAllText(FinishRecords.Target(existing), "%PDF-existing");
        ExpectBlocked([existing]); Check(File.ReadAllText(FinishRecords.Target(existing)) == "%PDF-existing", "Existing PDF overwritten");
        passed("Duplicate final names and existing destination PDFs blocked without overwriting");

        var deleted = Converted("delete-test.pub");
        FinishRecords.Finish([deleted], true, _ => { }, store);
        Check(!File.Exists(deleted.Source) && File.Exists(FinishRecords.Target(deleted)), "Confirmed deletion lost PDF or retained selected original");
        // Deleting the original must also drop its record from the store.
        Check(!FinishRecords.Load(store).Any(r => r.Source == deleted.Source), "Deleted review entry retained");
        passed("Explicit deletion removes only the selected unchanged original after PDF move");
        // Reloads the earlier retained record, whose PDF is already at its target, and finishes it
        // with deletion.
        FinishRecords.Finish(FinishRecords.Load(store).Where(r => r.Source == retained.Source).ToList(), true, _ => { }, store);
        Check(!File.Exists(retained.Source) && File.Exists(FinishRecords.Target(retained)), "Already moved PDF cannot be finished later");
        passed("Persisted moved record supports later verified original deletion");
    }
    /// <summary>
    /// Throws with the given reason, ending the whole test run at the first failure.
    /// </summary>
    internal static void Check(bool ok, string reason) { if (!ok) throw new Exception(reason); }
}
