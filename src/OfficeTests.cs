/*
 * Creates one sample document each for Word, Excel and PowerPoint through COM automation, then
 * checks that OfficeExport.Export writes a file beginning with "%PDF-" while leaving the source's
 * SHA-256 hash unchanged. COM objects are released in the finally block, innermost first, so a
 * failed step still frees what was acquired. The method then adds a lock-style file and a .xlsm
 * file and checks that Conversion.Plan returns exactly the three samples with distinct
 * destinations. Each passing check appends a PASS line, and any failure throws.
 */
using System.Runtime.InteropServices;

namespace PublisherToPDF;

internal static class OfficeTests
{
    public static void Run(string root, List<string> lines)
    {
        string dir = Path.Combine(root, "office");
        Directory.CreateDirectory(dir);
        foreach (OfficeFormats f in new[] {OfficeFormats.Word, OfficeFormats.Excel, OfficeFormats.PowerPoint})
        {
            string ext = f == OfficeFormats.Word ? ".docx" : f == OfficeFormats.Excel ? ".xlsx" : ".pptx";
            string input = Path.Combine(dir, "sample" + ext);
            // All start null so the finally block releases only the objects that were actually
            // obtained before a step threw.
            dynamic? app = null, documents = null, document = null, part = null, text = null, range = null;
            try
            {
                app = Activator.CreateInstance(Type.GetTypeFromProgID(OfficeExport.ProgId(f))!);
                if (f == OfficeFormats.Word) { documents = app!.Documents; document = documents.Add(); text = document.Content; text.Text = "ElbeTor conversion test"; document.SaveAs2(input, 16); }
                else if (f == OfficeFormats.Excel) { app!.DisplayAlerts = false; documents = app.Workbooks; document = documents.Add(); part = document.Worksheets[1]; range = part.Cells[1,1]; range.Value2 = "ElbeTor conversion test"; document.SaveAs(input, 51); }
                else { documents = app!.Presentations; document = documents.Add(0); part = document.Slides; range = part.Add(1, 12); document.SaveAs(input, 24); }
            }
            finally
            {
                if (range != null) Marshal.FinalReleaseComObject(range);
                if (text != null) Marshal.FinalReleaseComObject(text);
                if (part != null) Marshal.FinalReleaseComObject(part);
                if (document != null)
                {
                    // Each application's Close takes different arguments, and the document is
                    // closed before its final release.
                    if (f == OfficeFormats.Word) document.Close(0);
                    else if (f == OfficeFormats.Excel) document.Close(false);
                    else document.Close();
                    Marshal.FinalReleaseComObject(document);
                }
                if (documents != null) Marshal.FinalReleaseComObject(documents);
                // Quit runs before the final release, while the reference is still usable.
                if (app != null) { app.Quit(); Marshal.FinalReleaseComObject(app); }
            }
            // Waits at most 30 × 100 ms, about 3 seconds, and stops early once no POWERPNT process
            // remains.
            if (f == OfficeFormats.PowerPoint)
                for (int wait = 0; wait < 30 && System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length != 0; wait++)
                    System.Threading.Thread.Sleep(100);
            // Hashing before and after the export proves that exporting did not modify the source
            // file.
            byte[] before = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input));
            string pdf = input + ".pdf";
            OfficeExport.Export(input, pdf);
            if (!before.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input))) || !File.ReadAllBytes(pdf).AsSpan(0,5).SequenceEqual("%PDF-"u8))
                throw new Exception("Office original preservation/PDF check failed: " + f);
            lines.Add("PASS Actual " + f + " PDF export and unchanged original");
        }
        File.WriteAllText(Path.Combine(dir, "~$ignore.docx"), "lock");
        File.WriteAllText(Path.Combine(dir, "unsupported.xlsm"), "macro fixture");
        var plan = Conversion.Plan(new Options(dir, Path.Combine(root, "mixed-output"), true, true, true, OfficeFormats.All, null), default, null);
        // All three samples share the name "sample", so distinct destinations require keeping the
        // source extension, for example sample.docx becoming sample.docx.pdf.
        if (plan.Count != 3 || plan.Select(j => j.Destination).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3 || plan.Any(j => !j.Destination.EndsWith(Path.GetExtension(j.Source) + ".pdf")))
            throw new Exception("Mixed discovery or collision separation failed");
        lines.Add("PASS Mixed Office discovery separates matching names and excludes lock/unsupported files");
    }
}
