/*
 * Shows the folder pairs in a two-column grid that the user edits directly. Rows can be added
 * blank, removed by selection, or added in bulk from a parent folder through
 * FolderQueue.Employees. Folders keeps the list passed in until an OK click succeeds. It is then
 * replaced by what FolderQueue.Normalize returns, while Cancel leaves it as given. Errors from
 * listing employees or from normalizing appear in a message box and leave the dialog open for
 * correction.
 */
namespace PublisherToPDF;

/// <summary>
/// The folder list: one row per employee, a source folder and the PDF folder its files go to.
/// OK accepts the rows only when FolderQueue.Normalize does.
/// </summary>
sealed class FolderListDialog : Form
{
    public List<FolderPair> Folders { get; private set; }

    public FolderListDialog(List<FolderPair> folders)
    {
        Folders = folders;
        Icon = Branding.LoadIcon(); Text = "Folder list — Office to PDF";
        Size = new Size(950, 500); MinimumSize = new Size(650, 350); StartPosition = FormStartPosition.CenterParent;
        var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        grid.Columns.Add("source", "Source folder"); grid.Columns.Add("destination", "PDF folder");
        foreach (var pair in folders) grid.Rows.Add(pair.Source, pair.Destination);
        var add = new GlassButton { Text = "Add row", AutoSize = true };
        var remove = new GlassButton { Text = "Remove row", AutoSize = true };
        var employees = new GlassButton { Text = "Add employee folders…", AutoSize = true };
        // OK has no DialogResult of its own, so the form only closes when its click handler sets
        // one after Normalize succeeds.
        var ok = new GlassButton { Text = "OK", AutoSize = true };
        var cancel = new GlassButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The new row's first cell becomes current and enters edit mode, so typing goes straight
        // into the source column.
        add.Click += (_, _) => { int index = grid.Rows.Add("", ""); grid.CurrentCell = grid.Rows[index].Cells[0]; grid.BeginEdit(true); };
        // The grid selects whole rows, so each selected row is removed entirely.
        remove.Click += (_, _) => { foreach (DataGridViewRow row in grid.SelectedRows) grid.Rows.Remove(row); };
        employees.Click += (_, _) =>
        {
            using var browse = new FolderBrowserDialog { Description = "Choose the folder that holds one folder per employee." };
            if (browse.ShowDialog(this) != DialogResult.OK) return;
            // Employee rows are appended after the existing ones without any duplicate check here.
            // A source that is listed twice is left for Normalize to refuse on OK.
            try { foreach (var pair in FolderQueue.Employees(browse.SelectedPath)) grid.Rows.Add(pair.Source, pair.Destination); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, Text); }
        };
        ok.Click += (_, _) =>
        {
            // Commits a cell that is still being edited, so its typed value is included in the
            // rows read below.
            grid.EndEdit();
            // Rows left wholly blank are dropped; a half-filled one reaches Normalize and is refused.
            var rows = grid.Rows.Cast<DataGridViewRow>().Select(r => new FolderPair(r.Cells[0].Value as string ?? "", r.Cells[1].Value as string ?? "")).Where(p => p.Source.Trim() != "" || p.Destination.Trim() != "");
            // Setting DialogResult is what closes the modal dialog. It is reached only if
            // Normalize returns without throwing.
            try { Folders = FolderQueue.Normalize(rows); DialogResult = DialogResult.OK; }
            catch (Exception ex) when (ex is IOException or ArgumentException) { MessageBox.Show(this, ex.Message, Text); }
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange([add, remove, employees, ok, cancel]);
        var layout = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        layout.Controls.Add(grid); layout.Controls.Add(buttons);
        Controls.Add(layout); CancelButton = cancel;
    }
}
