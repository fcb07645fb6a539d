using System.Text.RegularExpressions;

namespace PublisherToPDF;

/// <summary>The files a run failed to convert, each with the reason its log gave.</summary>
sealed class FailedFilesDialog : Form
{
    // The run log puts the UTC time before each line. The path runs to the first ": ", so drive
    // (C:\…) and network (\\server\…) paths stay whole, and the reason is the rest of the line.
    static readonly Regex Failure = new(@"^(?:\d{4}-\d\d-\d\d \d\d:\d\d:\d\dZ )?FAILED (?:authorization )?(?<path>.*?): (?<reason>.*)$");

    public static List<(string Path, string Reason)> Parse(IEnumerable<string> lines) =>
        lines.Select(line => Failure.Match(line)).Where(m => m.Success).Select(m => (m.Groups["path"].Value, m.Groups["reason"].Value)).ToList();

    public FailedFilesDialog(List<(string Path, string Reason)> failures)
    {
        Icon = Branding.LoadIcon(); Text = "Failed files — Office to PDF";
        Size = new Size(900, 450); MinimumSize = new Size(500, 300); StartPosition = FormStartPosition.CenterParent;
        var list = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        list.Columns.Add("path", "File"); list.Columns.Add("reason", "Reason");
        foreach (var (path, reason) in failures) list.Rows.Add(path, reason);
        var close = new GlassButton { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 6, 0, 0) };
        buttons.Controls.Add(close);
        var layout = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        layout.Controls.Add(list); layout.Controls.Add(buttons);
        Controls.Add(layout); CancelButton = close;
    }
}
