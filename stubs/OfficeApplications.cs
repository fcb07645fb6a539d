// Stands in for the Word, Excel, PowerPoint and Publisher automation objects, with only the
// members OfficeExport.Export, Conversion.ExportPublisher and OfficeTests call. Compiled only off
// Windows. The real work goes to LibreOffice: an export converts the original to PDF with
// "soffice --headless --convert-to pdf", and a new sample is written in a plain format
// (text, CSV, flat OpenDocument) that LibreOffice then converts to the Office format asked for.
using System.Diagnostics;
using System.Globalization;

namespace PublisherToPDF;

internal sealed class WordApplication
{
    public int AutomationSecurity { get; set; }
    public bool Visible { get; set; }
    public int DisplayAlerts { get; set; }
    public WordOptions Options { get; } = new();
    public WordDocuments Documents { get; } = new();
    public void Quit() { }
}

internal sealed class WordOptions { public bool UpdateLinksAtOpen { get; set; } }

internal sealed class WordDocuments
{
    public WordDocument Open(string FileName, bool ConfirmConversions, bool ReadOnly, bool AddToRecentFiles, bool Visible, bool NoEncodingDialog) => new(FileName);
    public WordDocument Add() => new(null);
}

internal sealed class WordDocument(string? source)
{
    public WordRange Content { get; } = new();
    public void ExportAsFixedFormat(string OutputFileName, int ExportFormat) => LibreOffice.Convert(source!, OutputFileName);
    public void SaveAs2(string FileName, int FileFormat) => LibreOffice.Save(Content.Text, "Document.txt", FileName);
    public void Close(int SaveChanges) { }
}

internal sealed class WordRange { public string Text { get; set; } = ""; }

internal sealed class ExcelApplication
{
    public int AutomationSecurity { get; set; }
    public bool Visible { get; set; }
    public bool DisplayAlerts { get; set; }
    public bool EnableEvents { get; set; }
    public bool AskToUpdateLinks { get; set; }
    public ExcelWorkbooks Workbooks { get; } = new();
    public void Quit() { }
}

internal sealed class ExcelWorkbooks
{
    public ExcelWorkbook Open(string Filename, int UpdateLinks, bool ReadOnly, bool IgnoreReadOnlyRecommended, bool Notify, bool AddToMru) => new(Filename);
    public ExcelWorkbook Add() => new(null);
}

internal sealed class ExcelWorkbook(string? source)
{
    private readonly ExcelWorksheet sheet = new();
    /// <summary>A new workbook has the one sheet; Office counts sheets from 1.</summary>
    public ExcelWorksheets Worksheets => new(sheet);
    public void ExportAsFixedFormat(int Type, string Filename, int Quality, bool IncludeDocProperties, bool IgnorePrintAreas) => LibreOffice.Convert(source!, Filename);
    public void SaveAs(string Filename, int FileFormat) => LibreOffice.Save(sheet.Cells.Csv(), "Sheet1.csv", Filename);
    public void Close(bool SaveChanges) { }
}

internal sealed class ExcelWorksheets(ExcelWorksheet sheet)
{
    public ExcelWorksheet this[int index] => index == 1 ? sheet : throw new ArgumentOutOfRangeException(nameof(index));
}

internal sealed class ExcelWorksheet { public ExcelCells Cells { get; } = new(); }

internal sealed class ExcelCells
{
    private readonly Dictionary<(int Row, int Column), ExcelRange> cells = new();
    public ExcelRange this[int row, int column] => cells.TryGetValue((row, column), out var cell) ? cell : cells[(row, column)] = new();

    /// <summary>The cells as CSV rows, from A1 to the last cell in use.</summary>
    public string Csv()
    {
        int rows = cells.Keys.Select(k => k.Row).DefaultIfEmpty().Max(), columns = cells.Keys.Select(k => k.Column).DefaultIfEmpty().Max();
        return string.Join("\n", Enumerable.Range(1, rows).Select(r => string.Join(",", Enumerable.Range(1, columns).Select(c =>
            cells.TryGetValue((r, c), out var cell) && cell.Value2 is { } value ? "\"" + Convert.ToString(value, CultureInfo.InvariantCulture)!.Replace("\"", "\"\"") + "\"" : ""))));
    }
}

internal sealed class ExcelRange { public object? Value2 { get; set; } }

internal sealed class PowerPointApplication
{
    public int AutomationSecurity { get; set; }
    public PowerPointPresentations Presentations { get; } = new();
    public void Quit() { }
}

internal sealed class PowerPointPresentations
{
    public PowerPointPresentation Open(string FileName, int ReadOnly, int Untitled, int WithWindow) => new(FileName);
    public PowerPointPresentation Add(int WithWindow) => new(null);
}

internal sealed class PowerPointPresentation(string? source)
{
    public PowerPointSlides Slides { get; } = new();
    public int Saved { get; set; }

    /// <summary>
    /// An opened presentation is converted to the format of the name asked for (PDF when it is
    /// exported); a new one is written with its blank slides.
    /// </summary>
    public void SaveAs(string FileName, int FileFormat)
    {
        if (source is not null) { LibreOffice.Convert(source, FileName); return; }
        LibreOffice.Save("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" office:version=\"1.2\" office:mimetype=\"application/vnd.oasis.opendocument.presentation\"><office:body><office:presentation>"
            + string.Concat(Enumerable.Range(1, Math.Max(1, Slides.Count)).Select(i => $"<draw:page draw:name=\"Slide {i}\"/>")) + "</office:presentation></office:body></office:document>", "Presentation.fodp", FileName);
    }

    public void Close() { }
}

internal sealed class PowerPointSlides
{
    public int Count { get; private set; }
    /// <summary>Every slide added is blank here, whatever the layout.</summary>
    public object Add(int Index, int Layout) => ++Count;
}

internal sealed class PublisherApplication
{
    private const string CannotWrite = "LibreOffice reads Publisher files but cannot write them, so no publication can be made here.";
    public PublisherDocument Open(string Filename, bool ReadOnly, bool AddToRecentFiles) => new(Filename);
    public PublisherDocument NewDocument() => throw new NotSupportedException(CannotWrite);
    public void Quit() { }

    internal sealed class PublisherDocument(string source)
    {
        public void ExportAsFixedFormat(int Format, string Filename) => LibreOffice.Convert(source, Filename);
        public void SaveAs(string Filename) => throw new NotSupportedException(CannotWrite);
        public void Close() { }
    }
}

/// <summary>Runs LibreOffice's converter, with a profile of its own so a user's open copy is left alone.</summary>
internal static class LibreOffice
{
    private static readonly string Profile = Path.Combine(Path.GetTempPath(), "ElbeTor-LibreOffice-profile");

    /// <summary>Converts input to the format of output's extension and puts the result at output.</summary>
    public static void Convert(string input, string output)
    {
        string folder = Path.Combine(Path.GetTempPath(), "ElbeTor-LibreOffice-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var start = new ProcessStartInfo("soffice") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var item in new[] { "-env:UserInstallation=" + new Uri(Profile).AbsoluteUri, "--headless", "--convert-to", Path.GetExtension(output).TrimStart('.'), "--outdir", folder, Path.GetFullPath(input) }) start.ArgumentList.Add(item);
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            var said = (process.StandardOutput.ReadToEnd() + "\n" + errors.Result).Split('\n').Select(line => line.Trim()).Where(line => line != "" && !line.StartsWith("Warning:"));
            process.WaitForExit();
            string result = Path.Combine(folder, Path.GetFileNameWithoutExtension(input) + Path.GetExtension(output));
            // LibreOffice reports a file it cannot read on its output and still exits with 0. The
            // reason stays on one line, as the run log needs it.
            if (!File.Exists(result)) throw new IOException("LibreOffice could not convert " + input + ": " + string.Join(" ", said));
            File.Move(result, output, true);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Writes contents as the named plain file, in a folder of its own, then converts it to output.
    /// The name matters to Calc, which names a CSV file's sheet after it.
    /// </summary>
    public static void Save(string contents, string name, string output)
    {
        string folder = Path.Combine(Path.GetTempPath(), "ElbeTor-new-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try { File.WriteAllText(Path.Combine(folder, name), contents); Convert(Path.Combine(folder, name), output); }
        finally { Directory.Delete(folder, true); }
    }
}
