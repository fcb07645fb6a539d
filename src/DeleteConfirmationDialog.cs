/*
 * Shows a fixed warning with the number of originals passed in, and a text box whose content alone
 * decides whether the delete button is enabled. Confirmed exposes that same test to the code that
 * opens the dialog.
 */
namespace PublisherToPDF;

/// <summary>
/// Asks for DELETE, typed exactly, before Review &amp; Finish deletes originals for good.
/// </summary>
sealed class DeleteConfirmationDialog : Form
{
    public TextBox ConfirmationText { get; }
    public GlassButton ConfirmButton { get; }
    /// <summary>
    /// Plain ordinal comparison with no trimming, so "delete" or "DELETE " with a trailing space
    /// both read false.
    /// </summary>
    public bool Confirmed => ConfirmationText.Text == "DELETE";

    public DeleteConfirmationDialog(int count)
    {
        Icon = Branding.LoadIcon(); Text = "Delete originals — Office to PDF";
        ClientSize = new Size(520, 170); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 1, RowCount = 3 };
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 12), Text = $"{count} original file(s) will be permanently deleted after their PDFs are moved. This cannot be undone.\r\nType DELETE to confirm." }, 0, 0);
        ConfirmationText = new TextBox { Width = 200, ForeColor = Color.Firebrick, Font = new Font(Font, FontStyle.Bold) };
        // Starts disabled because the box starts empty, so this button can only return OK once the
        // word matches.
        ConfirmButton = new GlassButton { Text = "Delete originals", AutoSize = true, DialogResult = DialogResult.OK, Enabled = false };
        var cancel = new GlassButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Anything but the exact word, in capitals, keeps the button disabled.
        ConfirmationText.TextChanged += (_, _) => ConfirmButton.Enabled = Confirmed;
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange([ConfirmButton, cancel]);
        layout.Controls.Add(ConfirmationText, 0, 1); layout.Controls.Add(buttons, 0, 2);
        // Escape maps to Cancel, and Enter maps to the delete button, which stays disabled until
        // DELETE is typed.
        Controls.Add(layout); AcceptButton = ConfirmButton; CancelButton = cancel;
    }
}
