using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace PublisherToPDF;

/// <summary>
/// The main window's startup update check against a manifest signed with a key made for this run
/// and served by SelfTest's FakeHttp: a newer version offers the UpdateNotice, the installed
/// version offers none. Results go to notification-test-results.txt beside the executable, and
/// the exit code is 0 on success and 1 on the first failure.
/// </summary>
static class NotificationTests
{
    public static void Run()
    {
        var lines = new List<string>();
        try
        {
            using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string publicKey = signer.ExportSubjectPublicKeyInfoPem();
            foreach (var (version, offered) in new[] { ("9.0.0", true), (Branding.Version, false) })
            {
                var manifest = new UpdateManifest(version, "https://mironix.com/downloads/publisher-to-pdf/test.zip", new string('0', 64), "Notification test");
                manifest = manifest with { Signature = Convert.ToBase64String(signer.SignData(Updates.SignedData(manifest), HashAlgorithmName.SHA256)) };
                using var client = new HttpClient(new SelfTest.FakeHttp(JsonSerializer.SerializeToUtf8Bytes(manifest)));
                bool shown = false;
                // The notice is modal. The timer keeps ticking inside its message loop, so it sees
                // the notice and answers Later, which lets the check finish.
                using var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (_, _) => { foreach (var notice in Application.OpenForms.OfType<UpdateNotice>().ToList()) { shown = true; notice.DialogResult = DialogResult.Cancel; } };
                using var form = new MainForm(true, client, publicKey) { StartPosition = FormStartPosition.Manual, Location = new Point(-32000, -32000) };
                timer.Start(); form.Show();
                var waited = Stopwatch.StartNew();
                while (form.StartupCheck is not { IsCompleted: true } && waited.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
                if (form.StartupCheck is not { IsCompleted: true }) throw new Exception("The startup update check did not finish within 30 seconds at version " + version);
                if (shown != offered) throw new Exception((offered ? "No update was offered for " : "An update was offered for the installed ") + version);
                lines.Add(offered ? "PASS Startup check offers the update for a newer signed version" : "PASS Startup check offers no update at the installed version");
            }
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            lines.Add("FAILED " + exception.Message);
            Environment.ExitCode = 1;
        }
        finally
        {
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "notification-test-results.txt"), lines);
        }
    }
}
