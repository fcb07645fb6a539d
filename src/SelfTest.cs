/*
 * Runs a self-check of the converter in a fresh temporary folder and writes one PASS line per
 * checked behaviour, or one TEST FAILURE line with the exception, to test-results.txt beside the
 * program, setting the exit code to 0 or 1. Most checks hand Conversion.Run delegates that write
 * plain text files in place of a real export, so counting, skipping, pausing, cancellation and
 * cleanup can be checked without Publisher. Later checks reuse the source tree, job list and PDFs
 * that earlier checks leave behind, so their order matters. The update checks sign manifests with
 * a throwaway ECDSA key and serve them through FakeHttp. Live Publisher COM export and the Office
 * checks run only when their flags are set.
 */
using System.Security.Cryptography;
using System.Text;
namespace PublisherToPDF;

internal static class SelfTest
{
    /// <summary>
    /// Throws a plain Exception carrying the message when the condition is false; the catch in Run
    /// turns it into the TEST FAILURE line and exit code 1, and no later check runs.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition) { throw new Exception(message); }
    }

    /// <summary>
    /// publisher adds the live Publisher COM export check and office adds OfficeTests; all other
    /// checks run in sequence until the first exception.
    /// </summary>
    public static void Run(bool publisher, bool office = false)
    {
        var lines = new List<string>();
        // A GUID-named folder under the temp path keeps each run's files apart from those of
        // earlier runs.
        string root = Path.Combine(Path.GetTempPath(), "PublisherToPDF-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        void Pass(string name) => lines.Add("PASS " + name);
        try
        {
            string source = Path.Combine(root, "source"), destination = Path.Combine(root, "pdf");
            Directory.CreateDirectory(Path.Combine(source, "nested"));
            // Gives two files named one.pub (top level and nested), bad.pub, which Fake makes
            // fail, and a ~$ lock file that discovery must leave out: 3 jobs recursively, 2 at the
            // top level.
            File.WriteAllText(Path.Combine(source, "one.pub"), "original"); File.WriteAllText(Path.Combine(source, "nested", "one.pub"), "nested original"); File.WriteAllText(Path.Combine(source, "bad.pub"), "bad original"); File.WriteAllText(Path.Combine(source, "~$lock.pub"), "Publisher lock");
            // Recursive and Preserve are among the boolean flags set true here; later checks turn
            // each off through a with-expression.
            var options = new Options(source, destination, true, true, true, OfficeFormats.Publisher);
            var files = Conversion.Plan(options);
            Assert(files.Count == 3, "Recursive discovery");
            Assert(Conversion.Plan(options with { Recursive = false }).Count == 2, "Top level discovery");
            Pass("Folder discovery and structure");
            // A temporary export whose .owner file nobody holds open counts as abandoned; the
            // active one keeps its .owner open with FileShare.None, so cleanup must leave it while
            // the handle lives and remove it once the using block disposes the handle.
            string orphan = Path.Combine(root, ".PublisherToPDF-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllText(orphan, "partial");
            File.WriteAllText(orphan + ".owner", "");
            string active = Path.Combine(root, ".PublisherToPDF-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllText(active, "active");
            using (File.Open(active + ".owner", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                Conversion.CleanupAbandoned(root, lines.Add);
                Assert(!File.Exists(orphan) && File.Exists(active), "Cleanup must preserve active exports");
            }
            Conversion.CleanupAbandoned(root, lines.Add);
            Assert(!File.Exists(active), "Abandoned export cleanup");
            Pass("Abandoned temporary exports cleaned without touching active exports");

            Job reportJob = new(Path.Combine(source, "one.pub"), Path.Combine(root, "report.pdf"));
            var report = new List<string>();
            try
            {
                // The twelfth argument, called after each export with its outcome, throws here;
                // Run must let the IOException escape after the first PDF is saved, leave the
                // second job undone and still log a summary with Converted=1 and Unprocessed=1.
                Conversion.Run([reportJob, reportJob with { Destination = Path.Combine(root, "unprocessed.pdf") }], true, default,
                    report.Add, (_, _) => { }, (_, path) => File.WriteAllText(path, "%PDF-test"), 0,
                    0, null, null, null, _ => throw new IOException("Network unavailable"));
                throw new Exception("Reporting failure did not pause");
            }
            catch (IOException)
            {
                Assert(File.Exists(reportJob.Destination) && !File.Exists(Path.Combine(root, "unprocessed.pdf")) &&
                    report.Any(line => line.Contains("Converted=1") && line.Contains("Unprocessed=1")),
                    "Reporting failure must retain PDF and summary");
            }
            Pass("Reporting failure retains saved PDF, writes summary and pauses further exports");
            Job raceJob = reportJob with { Destination = Path.Combine(root, "race.pdf") };
            Totals? raceTotals = null;
            // The export writes its temporary file and then creates the final destination itself,
            // so the destination exists before Run can publish; Run must count a skip rather than
            // a failure and keep the other PDF's content.
            Conversion.Run([raceJob], true, default, lines.Add,
                (t, _) => raceTotals = t,
                (_, path) =>
                {
                    File.WriteAllText(path, "%PDF-temp");
                    File.WriteAllText(raceJob.Destination, "%PDF-other");
                }, 0);
            Assert(raceTotals!.Skipped == 1 && raceTotals.Failed == 0 && File.ReadAllText(raceJob.Destination) == "%PDF-other", "Skip race counters");
            Pass("Concurrent output creation counts as skipped and preserves existing PDF");

            // With Preserve off, the two one.pub files share an output name, so Plan must throw
            // IOException instead of returning jobs.
            try { Conversion.Plan(options with { Preserve = false }); throw new Exception("Collision was not detected"); }
            catch (IOException) { Pass("Duplicate output names rejected"); }

            // Hashes are taken before any conversion so that every later run can be checked for
            // leaving the source files byte-for-byte unchanged.
            var hashesBefore = files.ToDictionary(j => j.Source, j => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(j.Source))));
            var trialDirectory = Path.Combine(root, "trial");
            Directory.CreateDirectory(trialDirectory);
            // Trace: job 0 already exists and is skipped, job 1's first attempt throws and fails,
            // and jobs 2 to 4 succeed, so used ends at 3 and attempts at 4.
            var trialJobs = Enumerable.Range(0, 5).Select(i => new Job(Path.Combine(source, "one.pub"), Path.Combine(trialDirectory, i + ".pdf"))).ToList();
            File.WriteAllText(trialJobs[0].Destination, "%PDF-existing"); // Skips and failures do not consume the paid allowance.
            int used = 0, attempts = 0;
            try
            {
                Conversion.Run(trialJobs, true, default, line => { }, (t, _) => { }, (_, target) =>
                {
                    if (++attempts == 1) { throw new IOException("Simulated failed export"); }
                    File.WriteAllText(target, "%PDF-test");
                }, 0, 0, null, null, () =>
                {
                    // The eleventh argument is consulted before exports; at 3 successes it throws
                    // TrialLimitException, which must escape Run.
                    if (used == 3) { throw new TrialLimitException("Trial complete"); }
                }, success =>
                {
                    // The twelfth argument receives each export's outcome, so only successes raise
                    // the count.
                    if (success) { used++; }
                });
                // A new Run with the count already at 3 must refuse its first job, which shows the
                // limit holds across separate runs.
                Conversion.Run([new Job(trialJobs[0].Source, Path.Combine(trialDirectory, "next.pdf"))], true, default, line => { },
                    (t, _) => { }, (_, target) => File.WriteAllText(target, "%PDF-test"), 0, 0, null, null,
                    () => { if (used == 3) { throw new TrialLimitException("Trial complete"); } });
                throw new Exception("Trial fourth conversion accepted");
            }
            catch (TrialLimitException)
            {
                Assert(used == 3 && attempts == 4, "Only successful exports count");
            }
            Pass("Trial counts successful exports, ignores skipped and failed files, and blocks the fourth success across runs");

            // Any refusal other than the trial's fails only the file it was asked for, and its log
            // line must give Failed files that file's path and the reason.
            var refusedLog = new List<string>();
            // refuse makes only the first authorisation call throw, so the second job must still
            // be exported.
            bool refuse = true;
            Conversion.Run([new Job(trialJobs[0].Source, Path.Combine(trialDirectory, "refused.pdf")), new Job(trialJobs[0].Source, Path.Combine(trialDirectory, "allowed.pdf"))], true, default,
                refusedLog.Add, (_, _) => { }, (_, target) => File.WriteAllText(target, "%PDF-test"), 0, 0, null, null,
                () => { if (refuse) { refuse = false; throw new InvalidOperationException("Licence server unavailable"); } });
            // Parse reads the failure entries back out of the log lines, so the log format is
            // checked along with the outcome.
            var refused = FailedFilesDialog.Parse(refusedLog);
            Assert(refused.Count == 1 && refused[0].Path == trialJobs[0].Source && refused[0].Reason == "Licence server unavailable" &&
                !File.Exists(Path.Combine(trialDirectory, "refused.pdf")) && File.Exists(Path.Combine(trialDirectory, "allowed.pdf")), "Authorization failure");
            Pass("Authorization failure fails only its file and is listed with its reason");

            Totals? totals = null;
            // Fake writes PDF content before throwing for bad.pub, so 2 convert, 1 fails, and the
            // failed file's temporary PDF must be removed.
            Conversion.Run(files, true, default, lines.Add, (t, _) => totals = t, Fake);
            Assert(totals.Converted == 2 && totals.Failed == 1, "Counters");
            Assert(!Directory.EnumerateFiles(destination, ".PublisherToPDF-*", SearchOption.AllDirectories).Any(), "Partial cleanup");
            Pass("Failure isolation, counters and partial PDF cleanup");

            // With the second argument true, existing PDFs are skipped: the two converted files
            // count as skipped, and bad.pub, which has no PDF, fails again.
            Conversion.Run(files, true, default, lines.Add, (t, _) => totals = t, Fake);
            Assert(totals.Skipped == 2 && totals.Failed == 1, "Resume");
            Pass("Resume skips existing PDFs");

            string existing = File.ReadAllText(files.First(j => Path.GetFileName(j.Source) == "one.pub").Destination);
            // Text without the %PDF prefix must fail all three exports and leave one.pub's earlier
            // PDF as it was.
            Conversion.Run(files, false, default, lines.Add, (t, _) => totals = t, (_, pdf) => File.WriteAllText(pdf, "invalid"));
            Assert(totals.Failed == 3 && File.ReadAllText(files.First(j => Path.GetFileName(j.Source) == "one.pub").Destination) == existing, "Invalid export replaced PDF");
            Pass("Failed replacement preserves prior PDFs");

            Conversion.Run(files, false, default, lines.Add, (t, _) => totals = t, (input, pdf) => File.WriteAllText(pdf, "%PDF-1.7\nreplacement"));
            Assert(totals.Converted == 3, "Replacement");
            Pass("Successful PDF replacement");

            using var cancel = new CancellationTokenSource();
            // Cancelling inside the first export must still let that file finish and be counted,
            // then stop before the second.
            Conversion.Run(files, false, cancel.Token, lines.Add, (t, _) => totals = t, (_, pdf) => { File.WriteAllText(pdf, "%PDF-1.7\ncancel-test"); cancel.Cancel(); });
            Assert(totals.Converted == 1 && totals.Done == 1, "Cancellation did not stop between files");
            Pass("Safe cancellation finishes current file then stops");
            foreach (var job in files)
            {
                Assert(hashesBefore[job.Source] == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(job.Source))), "Original changed");
            }
            Pass("Original publications unchanged");

            int pauses = 0;
            // Batch size 2 over 3 files gives exactly one pause, after the second file, and the
            // run then continues to the third.
            Conversion.Run(files, false, default, lines.Add, (t, _) => totals = t,
                (_, pdf) => File.WriteAllText(pdf, "%PDF-1.7\nbatch-test"), 2, 0,
                _ => pauses++);
            Assert(pauses == 1 && totals.Converted == 3, "Batch boundary");
            Pass("Batch pause boundaries and continuation");
            int spaceChecks = 0; pauses = 0;
            // The minimum is 100; the space query returns 0 on its first call and 1000 afterwards,
            // because the postfix increment compares the old value, so Run pauses once, rechecks
            // and converts all three.
            Conversion.Run(files, false, default, lines.Add, (t, _) => totals = t,
                (_, pdf) => File.WriteAllText(pdf, "%PDF-1.7\nspace-test"),
                0, 100,
                _ => pauses++,
                _ => spaceChecks++ == 0 ? 0 : 1000);
            Assert(pauses == 1 && totals.Converted == 3, "Low space pause");
            Pass("Low space pauses and rechecks before export");
            using var batchCancel = new CancellationTokenSource();
            // Batch size 1 pauses after the first file, and the pause callback cancels, so no
            // second file may start.
            Conversion.Run(files, false, batchCancel.Token, lines.Add, (t, _) => totals = t,
                (_, pdf) => File.WriteAllText(pdf, "%PDF-1.7\nbatch-cancel"), 1, 0,
                _ => batchCancel.Cancel());
            Assert(totals.Converted == 1, "Cancellation during batch pause");
            Pass("Cancellation while paused stops before next file");
            // The temp folder is queried for free space through the real query, with no delegate
            // replacing it.
            Assert(Conversion.AvailableSpace(root) > 0, "Windows disk space check");
            Pass("Actual Windows free-space query");

            TestUpdates(root, Pass);
            if (publisher)
            {
                string realSource = Path.Combine(root, "real.pub");
                // Publisher itself creates and saves a real .pub file to convert; the finally
                // block releases both COM objects and quits the application even if a step throws,
                // so no Publisher process is left running.
                dynamic? application = null, document = null;
                try
                {
                    application = Activator.CreateInstance(Type.GetTypeFromProgID("Publisher.Application")!);
                    document = application!.NewDocument();
                    document.SaveAs(realSource);
                    document.Close();
                }
                finally
                {
                    if (document is not null) { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(document); }
                    if (application is not null) { application.Quit(); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(application); }
                }
                string before = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(realSource)));
                string realDestination = Path.Combine(root, "real.pdf");
                // No export delegate is passed, so this check expects Run to export through
                // Publisher itself and leave the source hash unchanged.
                Conversion.Run([new Job(realSource, realDestination)], true, default, lines.Add, (t, _) => totals = t);
                Assert(totals.Converted == 1 && File.Exists(realDestination), "Actual Publisher export failed");
                Assert(before == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(realSource))), "Real publication changed");
                Pass("Actual Publisher COM PDF export and unchanged original");
            }

            // These suites share the temporary root and record through Pass; OfficeTests writes to
            // the result lines directly.
            FolderQueueTests.Run(root, Pass);
            ExclusionTests.Run(root, Pass);
            FinishTests.Run(root, Pass);
            if (office) { OfficeTests.Run(root, lines); }

            lines.Add("ALL TESTS PASSED");
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            lines.Add("TEST FAILURE " + exception);
            Environment.ExitCode = 1;
        }
        finally
        {
            // The finally block writes the results file after a pass or a failure, so a failing
            // run still records which checks passed before it.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "test-results.txt"), lines);
        }

        // The PDF is written before the exception for bad.pub, so a failed export leaves a partial
        // file for Run to clean up.
        void Fake(string input, string pdf)
        {
            File.WriteAllText(pdf, "%PDF-1.7\nfake-test-only");
            if (Path.GetFileName(input) == "bad.pub") { throw new IOException("Injected export failure"); }
        }
    }

    /// <summary>
    /// Checks the update path without a network: an HTTPS-only rule, signed manifest parsing,
    /// executable selection, tamper rejection, version comparison and checksum-verified download.
    /// </summary>
    private static void TestUpdates(string root, Action<string> passed)
    {
        // A plain-HTTP address must be refused with InvalidOperationException.
        try { Updates.Https("http://example.com/latest.json"); throw new Exception("HTTP accepted"); }
        catch (InvalidOperationException) { }
        passed("Update server requires HTTPS");

        byte[] installerBytes = Encoding.UTF8.GetBytes("verified update test payload");
        string checksum = Convert.ToHexString(SHA256.HashData(installerBytes));
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Sign signs Updates.SignedData of the manifest with the P-256 key and SHA-256, and the
        // matching public key in PEM form is what Check, Verify and Download get.
        UpdateManifest Sign(UpdateManifest manifest) => manifest with
        {
            Signature = Convert.ToBase64String(signer.SignData(Updates.SignedData(manifest), HashAlgorithmName.SHA256))
        };
        string publicKey = signer.ExportSubjectPublicKeyInfoPem();
        var signed = Sign(new UpdateManifest("9.0.0", "https://mironix.com/downloads/publisher-to-pdf/test.zip", checksum, "Test notes",
            null, null));

        // A fake request handler gives deterministic coverage without relying on live internet access.
        using var jsonHttp = new HttpClient(new FakeHttp(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(signed)));
        var jsonManifest = Updates.Check("https://mironix.com/downloads/publisher-to-pdf/latest.json", jsonHttp, publicKey).GetAwaiter().GetResult();
        Assert(jsonManifest.Version == "9.0.0" && jsonManifest.Sha256 == checksum, "Manifest reading");
        passed("Update manifest parsing and validation");

        // The signature is cleared before signing, so the executable entry carries a signature
        // over its own fields.
        var executable = Sign(signed with { DownloadUrl = "https://mironix.com/downloads/publisher-to-pdf/test.exe", Signature = null });
        using var exeHttp = new HttpClient(new FakeHttp(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            signed with { Executable = executable })));
        Assert(Updates.Check("https://mironix.com/downloads/publisher-to-pdf/latest.json", exeHttp, publicKey)
            .GetAwaiter().GetResult().DownloadUrl.EndsWith(".exe"), "Signed executable selection");
        // Changing the executable's checksum without signing again must make Check throw
        // IOException.
        using var badExeHttp = new HttpClient(new FakeHttp(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            signed with { Executable = executable with { Sha256 = new string('0', 64) } })));
        try
        {
            Updates.Check("https://mironix.com/downloads/publisher-to-pdf/latest.json", badExeHttp, publicKey).GetAwaiter().GetResult();
            throw new Exception("Tampered executable accepted");
        }
        catch (IOException) { }
        passed("Executable update selected only with its own valid signature; tampered executable metadata rejected");

        // Verify must throw IOException both for changed notes under the old signature and for a
        // missing signature.
        try { Updates.Verify(signed with { Notes = "Tampered" }, publicKey); throw new Exception("Tampered manifest accepted"); }
        catch (IOException) { }
        try
        {
            Updates.Verify(signed with { Signature = null }, publicKey); throw new Exception("Unsigned manifest accepted");
        }
        catch (IOException) { }
        Assert(!Updates.IsNewer(signed with { Version = "1.4.1.0" }, "1.4.1"), "Equivalent version forms");
        passed("Signed manifests reject tampering and unsigned metadata; equivalent version forms compare equally");
        // These asserts need Branding.Version to be above 1.0.0 and below 9.0.0.
        Assert(Updates.IsNewer(signed, Branding.Version), "Newer release detection");
        Assert(!Updates.IsNewer(signed with { Version = Branding.Version }, Branding.Version), "Current release notification");
        Assert(!Updates.IsNewer(signed with { Version = "1.0.0" }, Branding.Version), "Older release notification");
        passed("Update notifications trigger only for newer versions");

        // The download handler returns the installer bytes whose SHA-256 is in the signed
        // manifest.
        using var fileHttp = new HttpClient(new FakeHttp(installerBytes));
        string target = Path.Combine(root, "update.zip");
        // The prior content lets the check show that a rejected download leaves the existing file
        // in place.
        File.WriteAllText(target, "prior downloaded file");
        try
        {
            // "with { Sha256 = … }" makes a copy with the checksum changed, so the shared signed
            // manifest stays intact. The copy is re-signed, so only the checksum check can reject it.
            var badChecksum = signed with { Sha256 = new string('0', 64) };
            Updates.Download(Sign(badChecksum), target, default, fileHttp, publicKey).GetAwaiter().GetResult();
            throw new Exception("Checksum mismatch accepted");
        }
        catch (IOException) { }
        Assert(File.ReadAllText(target) == "prior downloaded file", "Bad update replaced file");
        // A rejected download must also remove its .partial file from the folder.
        Assert(!Directory.EnumerateFiles(root, "*.partial").Any(), "Update partial cleanup");
        passed("Bad update checksum preserves existing download and removes partial file");

        // signed carries the true checksum, so this download must pass and replace the earlier
        // file with the installer bytes.
        Updates.Download(signed, target, default, fileHttp, publicKey).GetAwaiter().GetResult();
        Assert(File.ReadAllBytes(target).SequenceEqual(installerBytes), "Verified download");
        passed("Verified update download publishes only after checksum matches");
    }

    /// <summary>
    /// Answers every request with 200 OK and the same fixed bytes, whatever the URL or method, and
    /// sets RequestMessage on the response; a token already cancelled throws before any response is
    /// built.
    /// </summary>
    internal sealed class FakeHttp : HttpMessageHandler
    {
        private readonly byte[] content;
        public FakeHttp(byte[] content) => this.content = content;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new ByteArrayContent(content)
            });
        }
    }
}
