/*
 * Builds the review window that lists recorded conversions, lets the user tick the ones they have
 * checked, and finishes them. Rows come from FinishRecords.Load, and each row keeps its record in
 * its Tag. Finishing runs FinishRecords.Preflight, then a typed confirmation if deletion is
 * ticked, then FinishRecords.Finish. Each reported line goes both to a new log file and to the
 * results box, and the list is then reloaded. The changingSelection flag is shared by the
 * select-all box, the cell handler and Reload, so that neither handler re-triggers the other.
 */
using System.Diagnostics;

namespace PublisherToPDF;

sealed class FinishDialog : Form
{
    /// <summary>
    /// True while code is changing the checkboxes itself. Both change handlers return early while
    /// it is set, which stops select-all and the per-row handler from triggering each other in a
    /// loop.
    /// </summary>
    bool changingSelection;
    readonly CheckBox selectAll;
    readonly CheckBox delete;
    readonly TextBox results;

    public FinishDialog()
    {
        Icon = Branding.LoadIcon(); Text = "Review & Finish — Office to PDF";
        Size = new Size(1050, 650); MinimumSize = new Size(800, 500); StartPosition = FormStartPosition.CenterParent;
        var list = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        list.Columns.Add(new DataGridViewCheckBoxColumn { Name = "verified", HeaderText = "Verified", FillWeight = 25 });
        list.Columns.Add("source", "Original file"); list.Columns.Add("pdf", "Converted PDF"); list.Columns.Add("target", "PDF destination");
        foreach (DataGridViewColumn column in list.Columns) if (column.Name != "verified") column.ReadOnly = true;
        var open = new GlassButton { Text = "Open selected PDF", AutoSize = true };
        selectAll = new CheckBox { Text = "Select all verified files", AutoSize = true, ThreeState = true, Margin = new Padding(0, 0, 0, 10) };
        // Indeterminate is only set by code to show a partial selection, so it must not overwrite
        // the rows. EndEdit first stops a cell still being edited from keeping its old value after
        // the loop.
        selectAll.CheckStateChanged += (_, _) => { if (changingSelection || selectAll.CheckState == CheckState.Indeterminate) return; changingSelection = true; list.EndEdit(); foreach (DataGridViewRow row in list.Rows) row.Cells[0].Value = selectAll.Checked; changingSelection = false; };
        // A checkbox cell otherwise commits only when focus leaves it. Committing on the dirty
        // event makes CellValueChanged fire on the click itself.
        list.CurrentCellDirtyStateChanged += (_, _) => { if (list.IsCurrentCellDirty) list.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // For example, with 3 rows: 0 ticked gives Unchecked, 3 gives Checked, and 2 gives
        // Indeterminate. An empty list gives 0, so it is Unchecked.
        list.CellValueChanged += (_, e) => { if (changingSelection || e.ColumnIndex != 0) return; changingSelection = true; int selected = list.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[0].Value is true); selectAll.CheckState = selected == 0 ? CheckState.Unchecked : selected == list.Rows.Count ? CheckState.Checked : CheckState.Indeterminate; changingSelection = false; };
        // Reads results in its catch, so it may only run after results is assigned. The
        // constructor first calls it at the end.
        void Reload()
        {
            // Suppresses both handlers while the rows are rebuilt and select-all is cleared.
            changingSelection = true; selectAll.Checked = false; list.Rows.Clear();
            try
            {
                foreach (var record in FinishRecords.Load())
                {
                    // Each row gets its record as Tag; open and finish read the record from here,
                    // not from the displayed text.
                    int index = list.Rows.Add(false, record.Source, record.Pdf, FinishRecords.Target(record)); list.Rows[index].Tag = record;
                }
            }
            catch (Exception ex) { results.Text = ex.Message; }
            finally { changingSelection = false; selectAll.Enabled = list.Rows.Count > 0; }
        }
        // Opens the current row's PDF with the shell's default handler. A missing row does
        // nothing, and a launch error is shown instead of thrown.
        open.Click += (_, _) => { try { if (list.CurrentRow?.Tag is FinishRecord r) Process.Start(new ProcessStartInfo(r.Pdf) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        var finish = new GlassButton { Text = "Finish verified files", AutoSize = true };
        results = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        var close = new GlassButton { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Off by default, so deleting originals always needs an explicit choice.
        delete = new CheckBox { Text = "Permanently delete verified originals after moving PDFs", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Checked = false };
        finish.Click += (_, _) =>
        {
            // Commits any tick still in edit so that it is counted.
            list.EndEdit();
            var selected = list.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is true).Select(r => (FinishRecord)r.Tag!).ToList();
            // A preflight failure stops here, before any confirmation, log or file change.
            try { FinishRecords.Preflight(selected); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Review & Finish"); return; }
            // Deletion needs both an OK result and a confirmed dialog.
            if (delete.Checked)
                using (var confirmation = new DeleteConfirmationDialog(selected.Count))
                    if (confirmation.ShowDialog(this) != DialogResult.OK || !confirmation.Confirmed) return;
            // Disabled for the run so the button cannot start a second finish over it.
            finish.Enabled = false; results.Clear();
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublisherToPDF", "Logs");
            try
            {
                Directory.CreateDirectory(logFolder);
                // The timestamp plus a GUID keeps two runs in the same second from sharing a file.
                // AutoFlush writes each line at once, so the log keeps what was reported even if
                // Finish throws.
                using var log = new StreamWriter(Path.Combine(logFolder, $"finish-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log")) { AutoFlush = true };
                FinishRecords.Finish(selected, delete.Checked, line => { log.WriteLine(line); results.AppendText(line + Environment.NewLine); });
                // Runs only after Finish succeeds; on failure the list stays as it was.
                Reload();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Finish failed"); }
            finally { finish.Enabled = true; }
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.AddRange([open, finish, close, delete]);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(950, 0), Margin = new Padding(0, 0, 0, 12), Text = "Open each PDF and check every page and its layout. Tick only files you have verified.\r\nFinish moves PDFs beside their originals with normal .pdf names. Existing PDFs are never overwritten. Only newly recorded conversions appear." }, 0, 0);
        layout.Controls.Add(list, 0, 1); layout.Controls.Add(buttons, 0, 2); layout.Controls.Add(results, 0, 3);
        Controls.Add(layout);

        // Inserts an extra auto-size row after the first build. The rows become label, select-all,
        // list (100%), buttons and results (120 px).
        layout.RowCount = 5;
        layout.RowStyles.Insert(1, new RowStyle(SizeType.AutoSize));
        layout.SetRow(list, 2); layout.SetRow(buttons, 3); layout.SetRow(results, 4);
        layout.Controls.Add(selectAll, 0, 1);
        // First load, after every control, including results, exists.
        Reload();
    }
}
