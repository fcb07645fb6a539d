/*
 * Chooses one of several run modes from the command-line arguments, or otherwise opens the main
 * window. The update-test, update-apply and verification modes each do their work and return
 * without starting the message loop; their outcome goes to a text file beside the executable or,
 * for verification, also to the exit code. The UI test mode draws several forms off-screen and
 * saves each as a PNG. The AllControls extension flattens a control tree so those tests can find
 * nested controls.
 */
namespace PublisherToPDF;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Runs before any branch, so every mode, including the headless ones, gets the same
        // application configuration.
        ApplicationConfiguration.Initialize();
        // These four flags match only when they are the first argument, while the later flags
        // match anywhere in the list; the first test that matches wins.
        if (args.Length > 0 && args[0] == "--update-test-parent") { Thread.Sleep(5000); return; }
        if (args.Length > 0 && args[0] == "--update-test-child") { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update-smoke-passed.txt"), "PASS restarted after executable replacement"); return; }
        if (args.Length > 0 && args[0] == "--apply-update-test") { UpdateInstaller.Apply(args, true); return; }
        if (args.Length > 0 && args[0] == "--apply-update") { UpdateInstaller.Apply(args, false); return; }
        // The async check is blocked on with GetAwaiter().GetResult(), so a failure surfaces as
        // its own exception rather than an AggregateException. The file then holds either PASS
        // with the manifest version or FAILED with the message, and exit code 1 marks the failure.
        if (args.Contains("--verify-update")) { try { var m = Updates.Check(Updates.DefaultAddress, null, null).GetAwaiter().GetResult(); File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update-verification.txt"), "PASS Live HTTPS manifest signature verified: " + m.Version); } catch (Exception e) { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update-verification.txt"), "FAILED " + e.Message); Environment.ExitCode = 1; } return; }
        if (args.Contains("--notification-test")) { NotificationTests.Run(); return; }
        // The other two flags are passed only as booleans, so the self-test sees them in any
        // position.
        if (args.Contains("--self-test")) { SelfTest.Run(args.Contains("--publisher-test"), args.Contains("--office-test")); return; }
        if (args.Contains("--ui-test"))
        {
            // Four log lines go in and exactly three failures must come out, because the SKIPPED
            // line has to be dropped; index 1 must be the path taken from the authorization line.
            var failures = FailedFilesDialog.Parse(new[] { @"2026-10-03 12:00:00Z FAILED \\server\users\Alice\old.pub: System.IO.IOException: unavailable", @"FAILED authorization C:\Bob\old.pub: rate limited", @"SKIPPED C:\good.pub", @"FAILED C:\Alice\test.docx: open failed" });
            if (failures.Count != 3 || failures[1].Path != @"C:\Bob\old.pub") throw new Exception("Failed-file parsing test failed");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "failed-files-test.txt"), "PASS Office/Recovery log parsing, UNC path, authorization failure and skip filtering");
            using var form = new MainForm(false, null, null);
            form.StartPosition = FormStartPosition.Manual;
            // At -32000 the form stays off the visible desktop but is still shown, so its controls
            // exist and can be drawn into a bitmap.
            form.Location = new Point(-32000, -32000);
            form.Show();
            // Processes pending window messages so layout and painting finish before the capture.
            Application.DoEvents();
            form.PerformLayout();
            // This bitmap, sized from the form once, is reused for every later capture of the main
            // form.
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
            image.Save(Path.Combine(AppContext.BaseDirectory, "ui-preview.png"));
            // ToList fixes the set, so the boxes disabled here are the same ones re-enabled after
            // the second capture.
            var checkBoxes = form.AllControls().OfType<ReadableCheckBox>().ToList();
            foreach (ReadableCheckBox box in checkBoxes) box.Enabled = false;
            Application.DoEvents();
            form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height));
            image.Save(Path.Combine(AppContext.BaseDirectory, "disabled-checkbox-preview.png"));
            foreach (ReadableCheckBox box in checkBoxes) box.Enabled = true;
            // Single() throws unless the form holds exactly one top-level TableLayoutPanel
            // containing exactly one TabControl, so changing that layout breaks this test.
            var tabs = form.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<TabControl>().Single();
            tabs.SelectedIndex = 1; Application.DoEvents(); form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "help-preview.png"));
            // The second top-level page holds its own TabControl; its second page is the one
            // captured here.
            tabs.TabPages[1].Controls.OfType<TabControl>().Single().SelectedIndex = 1; Application.DoEvents(); form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "about-preview.png"));
            tabs.SelectedIndex = 2; Application.DoEvents(); form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "updates-preview.png"));
            tabs.SelectedIndex = 3; Application.DoEvents(); form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "license-preview.png"));
            using var notice = new UpdateNotice(new UpdateManifest("1.4.0", "https://example.com/update.zip", new string('0', 64), "Example preview: a newer version has been published.", null, null), Branding.Version);
            notice.StartPosition = FormStartPosition.Manual; notice.Location = new Point(-32000, -32000); notice.Show(); Application.DoEvents();
            using var noticeImage = new Bitmap(notice.Width, notice.Height);
            notice.DrawToBitmap(noticeImage, new Rectangle(0, 0, notice.Width, notice.Height));
            noticeImage.Save(Path.Combine(AppContext.BaseDirectory, "update-popup-preview.png"));
            using var folderList = new FolderListDialog(new List<FolderPair> { new FolderPair(@"U:\Employees\Jane", @"U:\Employees\Jane\PDFs"), new FolderPair(@"U:\Employees\Mike", @"U:\Employees\Mike\PDFs") });
            folderList.StartPosition = FormStartPosition.Manual; folderList.Location = new Point(-32000, -32000); folderList.Show(); Application.DoEvents();
            using var folderListImage = new Bitmap(folderList.Width, folderList.Height);
            folderList.DrawToBitmap(folderListImage, new Rectangle(0, 0, folderList.Width, folderList.Height));
            folderListImage.Save(Path.Combine(AppContext.BaseDirectory, "folder-list-preview.png"));
            using var finish = new FinishDialog();
            finish.StartPosition = FormStartPosition.Manual; finish.Location = new Point(-32000, -32000); finish.Show(); Application.DoEvents();
            using var finishImage = new Bitmap(finish.Width, finish.Height);
            finish.DrawToBitmap(finishImage, new Rectangle(0, 0, finish.Width, finish.Height));
            finishImage.Save(Path.Combine(AppContext.BaseDirectory, "finish-preview.png"));
            using var deleteDialog = new DeleteConfirmationDialog(10);
            deleteDialog.StartPosition = FormStartPosition.Manual;
            deleteDialog.Location = new Point(-32000, -32000);
            deleteDialog.Show();
            // The confirmation text is filled in before DoEvents, so the saved image shows the
            // dialog with DELETE already typed.
            deleteDialog.ConfirmationText.Text = "DELETE";
            Application.DoEvents();
            using var deleteImage = new Bitmap(deleteDialog.Width, deleteDialog.Height);
            deleteDialog.DrawToBitmap(deleteImage, new Rectangle(0, 0, deleteDialog.Width, deleteDialog.Height));
            deleteImage.Save(Path.Combine(AppContext.BaseDirectory, "delete-preview.png"));
            // Returning here keeps the test from reaching Application.Run.
            return;
        }
        Application.Run(new MainForm(true, null, null));
    }

    /// <summary>
    /// Walks depth-first, yielding each child before its descendants; the sequence is lazy, and
    /// recursion goes as deep as the controls are nested.
    /// </summary>
    internal static IEnumerable<Control> AllControls(this Control c) =>
        c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(child.AllControls()));
}
