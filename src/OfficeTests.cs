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
            dynamic? app = null, doc = null, item = null, part = null, text = null, range = null;
            try
            {
                app = Activator.CreateInstance(Type.GetTypeFromProgID(OfficeExport.ProgId(f))!);
                if (f == OfficeFormats.Word) { doc = app!.Documents; item = doc.Add(); text = item.Content; text.Text = "ElbeTor conversion test"; item.SaveAs2(input, 16); }
                else if (f == OfficeFormats.Excel) { app!.DisplayAlerts = false; doc = app.Workbooks; item = doc.Add(); part = item.Worksheets[1]; range = part.Cells[1,1]; range.Value2 = "ElbeTor conversion test"; item.SaveAs(input, 51); }
                else { doc = app!.Presentations; item = doc.Add(0); part = item.Slides; range = part.Add(1, 12); item.SaveAs(input, 24); }
            }
            finally
            {
                // Releases run innermost first, so each child COM object is freed before the
                // document, collection and application that own it.
                if (range != null) Marshal.FinalReleaseComObject(range);
                if (text != null) Marshal.FinalReleaseComObject(text);
                if (part != null) Marshal.FinalReleaseComObject(part);
                if (item != null)
                {
                    // Each suite closes without saving because the sample was already written to
                    // disk by SaveAs.
                    if (f == OfficeFormats.Word) item.Close(0);
                    else if (f == OfficeFormats.Excel) item.Close(false);
                    else item.Close();
                    Marshal.FinalReleaseComObject(item);
                }
                if (doc != null) Marshal.FinalReleaseComObject(doc);
                if (app != null) { app.Quit(); Marshal.FinalReleaseComObject(app); }
            }
            // PowerPoint can keep running briefly after Quit, so this waits up to about three
            // seconds (30 × 100 ms) before exporting the file it just saved.
            if (f == OfficeFormats.PowerPoint)
                for (int wait = 0; wait < 30 && System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length != 0; wait++)
                    System.Threading.Thread.Sleep(100);
            // This hash is taken after the suite has released the file, so it records the saved
            // sample that the export must leave byte-for-byte unchanged.
            byte[] before = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input));
            string pdf = input + ".pdf";
            OfficeExport.Export(input, pdf);
            // A valid export must begin with the five-byte "%PDF-" header; a shorter file throws
            // when the span is taken.
            if (!before.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input))) || !File.ReadAllBytes(pdf).AsSpan(0,5).SequenceEqual("%PDF-"u8))
                throw new Exception("Office original preservation/PDF check failed: " + f);
            lines.Add("PASS Actual " + f + " PDF export and unchanged original");
        }
        // The lock-prefixed file and the macro workbook must both be skipped, so the plan should
        // contain only the three samples.
        File.WriteAllText(Path.Combine(dir, "~$ignore.docx"), "lock");
        File.WriteAllText(Path.Combine(dir, "unsupported.xlsm"), "macro fixture");
        var plan = Conversion.Plan(new Options(dir, Path.Combine(root, "mixed-output"), true, true, true, OfficeFormats.All, null), default, null);
        // The three samples share the name "sample", so each destination keeps its source
        // extension before ".pdf" to keep the outputs apart.
        if (plan.Count != 3 || plan.Select(j => j.Destination).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3 || plan.Any(j => !j.Destination.EndsWith(Path.GetExtension(j.Source) + ".pdf")))
            throw new Exception("Mixed discovery or collision separation failed");
        lines.Add("PASS Mixed Office discovery separates matching names and excludes lock/unsupported files");
    }
}
