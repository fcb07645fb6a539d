/*
 * Builds a dark, tabbed window and drives conversion runs from it. Start reads the Convert tab
 * into Options. On a worker task it then removes abandoned temporaries, plans jobs from either the
 * single source folder or the saved folder list, and passes them to Conversion.Run. Callbacks
 * carry progress, pause prompts and log lines back to the UI thread. Each successful export is
 * counted against the trial and stored as a FinishRecord with both files' hashes, for Review &
 * Finish to use later. The folder list and update address are saved to disk, and an update check
 * can start once the window is first shown.
 */
namespace PublisherToPDF;

/// <summary>
/// The main window. Its one root panel holds one tab control with Convert, Help, Updates and
/// License, in that order, which --ui-test relies on.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// Back is the window and page background, Fore the main text, Field the background of text and
    /// number boxes, and Accent the Start button and headings.
    /// </summary>
    static readonly Color Back = Color.FromArgb(7, 21, 34), Fore = Color.FromArgb(237, 248, 255), Field = Color.FromArgb(18, 36, 52), Accent = Color.FromArgb(57, 204, 255);
    /// <summary>
    /// Each run writes one new log file here, and Failed files… reads the newest one back.
    /// </summary>
    static readonly string Logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublisherToPDF", "Logs");
    readonly bool checkForUpdates;
    readonly HttpClient? updateClient;
    readonly string? updatePublicKey;
    readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Box with no height gives a single-line box, 60 a scrolling multiline box, and 0 the
    /// read-only multiline log.
    /// </summary>
    readonly TextBox source = Box(), destination = Box(), excluded = Box(60), logBox = Box(0), address = Box();
    readonly ReadableCheckBox recursive = Tick("Include subfolders", true), preserve = Tick("Keep folder structure", true), skip = Tick("Skip existing PDFs", true), useList = Tick("Use folder list", false);
    /// <summary>
    /// Each format box carries its OfficeFormats flag in Tag, and Start combines the ticked ones
    /// with bitwise OR.
    /// </summary>
    readonly ReadableCheckBox[] formats = [Tick("Publisher", true, OfficeFormats.Publisher), Tick("Word", false, OfficeFormats.Word), Tick("Excel", false, OfficeFormats.Excel), Tick("PowerPoint", false, OfficeFormats.PowerPoint)];
    /// <summary>
    /// Upper limits for the two spin boxes: files per batch, and megabytes of required free space.
    /// </summary>
    readonly NumericUpDown batchSize = Number(100000), minimumSpace = Number(1000000);
    readonly GlassButton start = Push("Start", true), cancel = Push("Cancel"), check = Push("Check for updates");
    readonly ProgressBar progress = new() { Dock = DockStyle.Fill };
    readonly Label counts = Caption(""), trial = Caption(""), updateStatus = Caption("");
    /// <summary>
    /// Controls that lock while a run is in progress. Cancel is not among them, so it stays usable
    /// during a run.
    /// </summary>
    readonly List<Control> options = [];
    List<FolderPair> folderList = [];
    /// <summary>
    /// Set only while a run is in progress, so the Cancel button can reach it, and null otherwise.
    /// </summary>
    CancellationTokenSource? cancellation;

    /// <summary>The update check run when the window is first shown; NotificationTests awaits it.</summary>
    internal Task? StartupCheck { get; private set; }

    public MainForm(bool checkForUpdates, HttpClient? updateClient, string? updatePublicKey)
    {
        this.checkForUpdates = checkForUpdates; this.updateClient = updateClient; this.updatePublicKey = updatePublicKey;
        Icon = Branding.LoadIcon(); Text = "ElbeTor — Office to PDF";
        Size = new Size(1000, 760); MinimumSize = new Size(800, 600); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10); BackColor = Back; ForeColor = Fore;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
        root.Controls.Add(tabs, 0, 0); Controls.Add(root);
        // The order of this array fixes the tab indexes, and the trial-limit handler in Start
        // selects index 3, the License tab.
        tabs.TabPages.AddRange([ConvertPage(), HelpPage(), UpdatesPage(), LicensePage()]);
        // A damaged folder list is reported in the log, and the window opens without it.
        try { var saved = FolderQueue.Load(); folderList = saved.Folders; useList.Checked = saved.Enabled; }
        catch (IOException ex) { logBox.AppendText(ex.Message + Environment.NewLine); }
        // Subscribed only after loading, so setting Checked from the saved list does not
        // immediately write the file back.
        useList.CheckedChanged += (_, _) => SaveFolderList();
        ShowTrial();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Passes true, so a failed startup check leaves the status label unchanged.
        if (checkForUpdates) StartupCheck = CheckForUpdates(true);
    }

    TabPage ConvertPage()
    {
        var page = Page("Convert");
        // Ten rows: source, PDF folder, formats, options, employees, exclusions, pauses, buttons,
        // progress and the log. Only the last row takes the remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 10, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int row = 0; row < 9; row++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        void Add(Control control, int column, int row, int span = 1) { layout.Controls.Add(control, column, row); layout.SetColumnSpan(control, span); }
        // Adds a label, the text box and a Browse button that opens at the box's current path. The
        // box and button join options so they lock during a run.
        void Folder(string label, TextBox box, int row)
        {
            var browse = Push("Browse…");
            browse.Click += (_, _) => { using var dialog = new FolderBrowserDialog { SelectedPath = box.Text }; if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath; };
            Add(Caption(label), 0, row); Add(box, 1, row); Add(browse, 2, row); options.AddRange([box, browse]);
        }
        Folder("Source folder", source, 0); Folder("PDF folder", destination, 1);
        var folderListButton = Push("Folder list…");
        // The list is replaced and saved only on OK, and then holds the rows Normalize returned.
        folderListButton.Click += (_, _) => { using var dialog = new FolderListDialog(folderList); if (dialog.ShowDialog(this) == DialogResult.OK) { folderList = dialog.Folders; SaveFolderList(); } };
        Add(Caption("Formats"), 0, 2); Add(Flow(formats), 1, 2, 2);
        Add(Caption("Options"), 0, 3); Add(Flow(recursive, preserve, skip), 1, 3, 2);
        Add(Caption("Employees"), 0, 4); Add(Flow(useList, folderListButton), 1, 4, 2);
        Add(Caption("Excluded folders\r\n(one per line)"), 0, 5); Add(excluded, 1, 5, 2);
        Add(Caption("Pauses"), 0, 6); Add(Flow(Caption("Pause after"), batchSize, Caption("files (0: never)    Minimum free space"), minimumSpace, Caption("MB")), 1, 6, 2);
        options.AddRange([.. formats, recursive, preserve, skip, useList, folderListButton, excluded, batchSize, minimumSpace]);
        var review = Push("Review && Finish…"); var failed = Push("Failed files…");
        review.Click += (_, _) => { using var dialog = new FinishDialog(); dialog.ShowDialog(this); };
        failed.Click += (_, _) => ShowFailures();
        start.Click += (_, _) => Start();
        // Only requests cancellation. The run stops after the file in hand, and Start's finally
        // resets the buttons.
        cancel.Click += (_, _) => { cancellation?.Cancel(); cancel.Enabled = false; };
        cancel.Enabled = false;
        Add(Flow(start, cancel, review, failed, counts), 0, 7, 3);
        // Start, Review & Finish and Failed files also lock, so no second run and no finish can
        // begin while a run is in progress.
        options.AddRange([start, review, failed]);
        Add(progress, 0, 8, 3);
        Add(logBox, 0, 9, 3);
        page.Controls.Add(layout);
        return page;
    }

    TabPage HelpPage()
    {
        var page = Page("Help");
        var help = new TabControl { Dock = DockStyle.Fill };
        var use = Page("How to use");
        use.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Field, ForeColor = Fore, Text =
            "1. Choose the source folder that holds the Office files, and the PDF folder the PDFs go to.\r\n" +
            "   For one folder per employee, tick Use folder list and fill in the list under Folder list…\r\n" +
            "2. Tick the formats to convert, and the folders to leave out, one per line.\r\n" +
            "3. Start. Cancel finishes the file in hand and stops. With Skip existing PDFs ticked, a new start goes on where the last run stopped.\r\n" +
            "4. Failed files… lists the files the last run could not convert, with the reason.\r\n" +
            "5. Review & Finish: open each PDF, tick the ones you have checked, and Finish moves them beside their originals." });
        var about = Page("About");
        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15), WrapContents = false };
        if (Branding.LoadLogo() is { } logo) lines.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.AutoSize });
        lines.Controls.AddRange([new Label { Text = "ElbeTor — Office to PDF", AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = Accent }, Caption("Version " + Branding.Version), Caption("By " + Branding.Company + " · " + Branding.Owner), Caption(Branding.Contact)]);
        about.Controls.Add(lines);
        help.TabPages.AddRange([use, about]);
        page.Controls.Add(help);
        return page;
    }

    TabPage UpdatesPage()
    {
        var page = Page("Updates");
        // A saved address file takes precedence over the built-in default, and its text is
        // trimmed.
        address.Text = File.Exists(Updates.SettingsPath) ? File.ReadAllText(Updates.SettingsPath).Trim() : Updates.DefaultAddress;
        var save = Push("Save");
        save.Click += (_, _) =>
        {
            // Updates.Https runs before the write, so if it throws, the saved address stays as it
            // was and its message is shown instead.
            try { Updates.Https(address.Text.Trim()); FolderQueue.Write(Updates.SettingsPath, address.Text.Trim()); updateStatus.Text = "The update address is saved."; }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { updateStatus.Text = ex.Message; }
        };
        // This check is not quiet, so its errors appear in the status label.
        check.Click += async (_, _) => await CheckForUpdates(false);
        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15), WrapContents = false };
        // Undoes the fill docking that Box sets, so the address box keeps a fixed width in the
        // top-down flow.
        address.Dock = DockStyle.None; address.Width = 700;
        lines.Controls.AddRange([Caption("Installed version: " + Branding.Version), Caption("Update address"), address, save, check, updateStatus]);
        page.Controls.Add(lines);
        return page;
    }

    TabPage LicensePage()
    {
        var page = Page("License");
        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(15), WrapContents = false };
        lines.Controls.AddRange([new Label { Text = "Free trial", AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = Accent }, trial, Caption($"The trial converts {Trial.Allowed} files. To buy a licence, contact {Branding.Company}:\r\n{Branding.Contact}")]);
        page.Controls.Add(lines);
        return page;
    }

    /// <summary>
    /// Capped so the label never shows more conversions used than are allowed.
    /// </summary>
    void ShowTrial() => trial.Text = $"{Math.Min(Trial.Used, Trial.Allowed)} of {Trial.Allowed} conversions used";

    void SaveFolderList()
    {
        try { FolderQueue.Save(new FolderQueueSettings(useList.Checked, folderList)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, "Folder list"); }
    }

    async void Start()
    {
        var options = new Options(source.Text.Trim(), destination.Text.Trim(), recursive.Checked, preserve.Checked, skip.Checked,
            formats.Where(f => f.Checked).Aggregate(OfficeFormats.None, (all, f) => all | (OfficeFormats)f.Tag!), excluded.Lines.Select(l => l.Trim()).Where(l => l != "").ToList());
        bool listed = useList.Checked; var folders = folderList;
        // With the folder list in use, both boxes may be empty, because each listed row supplies
        // its own folders.
        if (!listed && (options.Source == "" || options.Destination == "")) { MessageBox.Show(this, "Choose a source folder and a PDF folder first.", "Start"); return; }
        // Megabytes become bytes after the cast to long: 1000 MB gives 1000 × 1024 × 1024 =
        // 1,048,576,000. The spin box maximum of 1,000,000 MB would overflow int.
        int batch = (int)batchSize.Value; long minimum = (long)minimumSpace.Value * 1024 * 1024;
        Directory.CreateDirectory(Logs);
        // AutoFlush keeps the run log complete up to any line, however the run ends.
        using var runLog = new StreamWriter(Path.Combine(Logs, $"convert-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log")) { AutoFlush = true };
        // Runs on the worker task. The UTC stamp ending in Z matches the prefix that
        // FailedFilesDialog's pattern allows before FAILED. The lock keeps concurrent writes from
        // interleaving in the file, and BeginInvoke posts the line to the log box without waiting.
        void Log(string line)
        {
            line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z " + line;
            lock (runLog) runLog.WriteLine(line);
            BeginInvoke((Action)(() => logBox.AppendText(line + Environment.NewLine)));
        }
        // The finally below clears this field before the using disposes the source at the end of
        // the method, so a later Cancel click finds null.
        using var running = cancellation = new CancellationTokenSource(); var token = running.Token;
        logBox.Clear(); Running(true);
        // A TrialLimitException ends the run and switches to the License tab. An IOException, such
        // as two files planned to one PDF, is shown as a pause with advice to resume. A
        // cancellation during planning is logged, because Run itself stops without throwing.
        try
        {
            await Task.Run(() =>
            {
                // Leftover temporaries are removed only from destinations that already exist.
                foreach (string folder in listed ? folders.Select(p => p.Destination) : [options.Destination])
                    if (Directory.Exists(folder)) Conversion.CleanupAbandoned(folder, Log);
                var jobs = listed ? FolderQueue.Plan(folders, options, token, Log) : Conversion.Plan(options, token, Log);
                // Run announces each job before its export, so afterExport records the one it names.
                Job? current = null;
                // The pause prompt uses Invoke, which blocks the worker until the user answers.
                // Any answer but OK cancels the token, and Run then stops before the next file.
                Conversion.Run(jobs, options.Skip, token, Log, (totals, job) => { current = job; BeginInvoke((Action)(() => ShowProgress(totals))); }, null, batch, minimum,
                    message => { if ((DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this, message, "Run paused", MessageBoxButtons.OKCancel))) != DialogResult.OK) running.Cancel(); },
                    null, Trial.Check, success =>
                    {
                        // A failed export arrives here with false, and counts nothing and records
                        // nothing.
                        if (!success) return;
                        Trial.Count();
                        // Hashes of the original and the new PDF are taken now, so a later finish
                        // can refuse either file if it has changed since.
                        FinishRecords.Save(new FinishRecord(current!.Source, current.Destination, FinishRecords.Hash(current.Source), FinishRecords.Hash(current.Destination)));
                    });
            });
        }
        catch (TrialLimitException ex) { MessageBox.Show(this, ex.Message + "\r\nThe License tab says how to buy a licence.", "Free trial complete"); tabs.SelectedIndex = 3; }
        catch (IOException ex) { MessageBox.Show(this, "The run paused: " + ex.Message + "\r\nStart again with Skip existing PDFs ticked to go on where it stopped.", "Run paused"); }
        catch (OperationCanceledException) { Log("CANCELLED before any file was converted"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Run stopped"); }
        finally { cancellation = null; Running(false); ShowTrial(); }
    }

    /// <summary>
    /// Start's finally calls this with false, so the controls are re-enabled however the run ends.
    /// </summary>
    void Running(bool on)
    {
        foreach (var control in options) control.Enabled = !on;
        cancel.Enabled = on;
    }

    void ShowProgress(Totals totals)
    {
        // Maximum never drops below 1, so a run with no jobs still gives a valid bar. With Found 0
        // and Done 0, Maximum is 1 and Value is 0.
        progress.Maximum = Math.Max(1, totals.Found); progress.Value = Math.Min(totals.Done, progress.Maximum);
        counts.Text = $"{totals.Done} of {totals.Found}: {totals.Converted} converted, {totals.Skipped} skipped, {totals.Failed} failed";
    }

    /// <summary>Lists the failures of the newest run log, the one the last run wrote.</summary>
    void ShowFailures()
    {
        var logs = new DirectoryInfo(Logs);
        // The newest log is chosen by last write time. A missing folder or no log at all leads to
        // the "no file failed" message.
        var last = logs.Exists ? logs.GetFiles("convert-*.log").OrderBy(f => f.LastWriteTimeUtc).LastOrDefault() : null;
        var failures = last is null ? [] : FailedFilesDialog.Parse(File.ReadLines(last.FullName));
        if (failures.Count == 0) { MessageBox.Show(this, "No file failed in the last run.", "Failed files"); return; }
        using var dialog = new FailedFilesDialog(failures);
        dialog.ShowDialog(this);
    }

    /// <summary>Quiet, as at startup, a failed check says nothing.</summary>
    async Task CheckForUpdates(bool quiet)
    {
        // Disabled for the whole check, so a second click cannot start an overlapping one. The
        // finally re-enables it.
        check.Enabled = false;
        try
        {
            // Uses the address as it stands in the box, whether or not it has been saved.
            var manifest = await Updates.Check(address.Text.Trim(), updateClient, updatePublicKey);
            if (!Updates.IsNewer(manifest, Branding.Version)) { updateStatus.Text = "ElbeTor " + Branding.Version + " is up to date."; return; }
            // Declining the notice ends the check with nothing downloaded.
            using (var notice = new UpdateNotice(manifest, Branding.Version)) if (notice.ShowDialog(this) != DialogResult.OK) return;
            updateStatus.Text = "Downloading " + manifest.Version + "…";
            // Takes the name from the URL path, which excludes any query string.
            string name = Path.GetFileName(new Uri(manifest.DownloadUrl).AbsolutePath);
            bool executable = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            // The updater insists on the standard file name, so an executable gets it, in a new
            // temporary folder of its own; a ZIP goes to the user's Downloads folder.
            string folder = executable ? Path.Combine(Path.GetTempPath(), "ElbeTor-update-" + Guid.NewGuid().ToString("N")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, executable ? "ElbeTor.exe" : name);
            // Passes no cancellation token, so this window cannot stop a download once it has
            // started.
            await Updates.Download(manifest, file, default, updateClient, updatePublicKey);
            if (!executable) { updateStatus.Text = "The update was saved to " + file; return; }
            // Hands the executable to the installer with the manifest's SHA-256, then closes this
            // window.
            UpdateInstaller.Start(file, manifest.Sha256);
            Close();
        }
        catch (Exception ex) { if (!quiet) updateStatus.Text = ex.Message; }
        finally { check.Enabled = true; }
    }

    static TabPage Page(string text) => new(text) { BackColor = Back, ForeColor = Fore, Padding = new Padding(6) };
    static TextBox Box(int height = -1) => height < 0 ? new() { Dock = DockStyle.Fill, BackColor = Field, ForeColor = Fore }
        : new() { Dock = DockStyle.Fill, Multiline = true, Height = height, ScrollBars = ScrollBars.Vertical, ReadOnly = height == 0, BackColor = Field, ForeColor = Fore };
    /// <summary>
    /// Tag holds the format flag, and check boxes that are not formats carry None.
    /// </summary>
    static ReadableCheckBox Tick(string text, bool on, OfficeFormats format = OfficeFormats.None) => new() { Text = text, Checked = on, AutoSize = true, Tag = format, ForeColor = Color.FromArgb(202, 222, 234) };
    static NumericUpDown Number(int maximum) => new() { Maximum = maximum, Width = 90, BackColor = Field, ForeColor = Fore };
    /// <summary>
    /// main selects the accent background with dark text, and only Start uses it.
    /// </summary>
    static GlassButton Push(string text, bool main = false) => new() { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(10, 3, 10, 3), BackColor = main ? Accent : Color.FromArgb(31, 48, 64), ForeColor = main ? Color.FromArgb(7, 18, 31) : Color.White };
    static Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) };
    static FlowLayoutPanel Flow(params Control[] controls) { var flow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true }; flow.Controls.AddRange(controls); return flow; }
}
