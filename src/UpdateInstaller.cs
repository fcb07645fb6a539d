/*
 * Replaces the running program with a downloaded build using two processes. Start runs in the
 * current program: it checks the download's SHA-256, launches the download with an --apply-update
 * argument list, and polls for a ready file. Apply runs inside that downloaded executable: it
 * rechecks its own hash, stages a copy beside the target, writes the ready file, waits for the
 * original process to exit, then swaps the copy in, keeping a backup until the new program has
 * started. The ready file is the only handshake between the two processes.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace PublisherToPDF;

internal static class UpdateInstaller
{
    public static void Start(string download, string hash)
    {
        // Apply needs this path as its replacement target, so Start stops here if the runtime
        // cannot report it.
        string current=Environment.ProcessPath??throw new IOException("Cannot locate this program.");
        // Apply applies the same filename test to its destination, so this reports the problem
        // before any process is launched.
        if(!Path.GetFileName(current).Equals("ElbeTor.exe",StringComparison.OrdinalIgnoreCase))
            throw new IOException("Use the standard ElbeTor.exe filename before installing updates.");
        // Convert.ToHexString returns uppercase hex, so the comparison ignores case to accept a
        // lowercase manifest hash.
        if(!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(download))).Equals(hash,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Update checksum changed. Download again.");
        // A GUID makes the ready-file path unique for each call, so a leftover file from an
        // earlier attempt cannot signal readiness.
        string ready=Path.Combine(Path.GetDirectoryName(download)!,"update-ready-"+Guid.NewGuid().ToString("N"));
        var start=new ProcessStartInfo(download){UseShellExecute=false};
        // Apply reads these by position: args[1] is the destination, args[2] the process id,
        // args[3] the hash and args[4] the ready path. ArgumentList quotes each entry, so paths
        // containing spaces arrive intact.
        foreach(var item in new[]{"--apply-update",current,Environment.ProcessId.ToString(),hash,ready}) start.ArgumentList.Add(item);
        using var updater=Process.Start(start)??throw new IOException("Cannot start the updater.");
        // Wait for the exact updater process to prepare, and fail cleanly if it refuses.
        for(int attempt=0;attempt<100;attempt++)
        {
            // 100 attempts at 100 ms give the updater about ten seconds. On success the updater
            // keeps running and waits for this process to exit.
            if(File.Exists(ready)){File.Delete(ready);return;}
            // An updater that exits before writing the ready file has failed validation or
            // staging.
            if(updater.HasExited)throw new IOException("Updater could not prepare. The current program remains installed.");
            Thread.Sleep(100);
        }
        // A late updater would still signal ready and overwrite the program once the user closes
        // it, so it is stopped before the failure is reported.
        try{updater.Kill();}catch(InvalidOperationException){}
        throw new IOException("Updater did not become ready. The current program remains open.");
    }

    /// <summary>
    /// When smokeTest is set, the destination must sit under a fixed temp-directory prefix, the
    /// relaunch gets a test flag, and errors go to a temp file instead of a message box.
    /// </summary>
    public static void Apply(string[] args, bool smokeTest=false)
    {
        // Each path is reset to null once that file has been consumed, so the finally block only
        // deletes a staged copy that was never moved into place.
        string? replacement=null,backup=null;
        try
        {
            if(args.Length!=5)throw new IOException("Invalid update arguments.");
            // current is this updater's own executable, which is the new version being installed.
            string destination=Path.GetFullPath(args[1]),current=Environment.ProcessPath!;
            if(smokeTest && !destination.StartsWith(Path.Combine(Path.GetTempPath(),"MironixUpdateTest-"),StringComparison.OrdinalIgnoreCase))
                throw new IOException("Updater smoke test requires an isolated temporary directory.");
            // A destination equal to the updater's own path would copy the file onto itself.
            if(!Path.GetFileName(destination).Equals("ElbeTor.exe",StringComparison.OrdinalIgnoreCase) ||
                destination.Equals(current,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid update destination.");
            using var source=Process.GetProcessById(int.Parse(args[2]));
            // This confirms that the given process id really runs the destination file, so the
            // wait below watches the right program.
            if(!Path.GetFullPath(source.MainModule!.FileName!).Equals(destination,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Update destination does not match the running application.");
            // The updater checks its own bytes against the hash Start already verified.
            if(!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(current))).Equals(args[3],StringComparison.OrdinalIgnoreCase))
                throw new IOException("Update checksum invalid.");
            replacement=destination+"."+Guid.NewGuid().ToString("N")+".new";
            // Staging happens before the ready signal, so a failed copy shows up in Start as an
            // early exit rather than after the user has closed the app.
            File.Copy(current,replacement);
            File.WriteAllText(args[4],"ready");
            // 30000 ms gives the user 30 seconds to close the original program.
            if(!source.WaitForExit(30000))throw new IOException("The app did not close. Close it and try again.");
            backup=destination+"."+Guid.NewGuid().ToString("N")+".backup";
            File.Copy(destination,backup);
            // The staged copy is already in the destination's directory, so it is moved over the
            // old file. It no longer exists under its own name, hence the reset.
            File.Move(replacement,destination,overwrite:true);
            replacement=null;
            try
            {
                var startInfo=new ProcessStartInfo(destination){UseShellExecute=false};
                if(smokeTest)startInfo.ArgumentList.Add("--update-test-child");
                Process.Start(startInfo);
            }
            catch
            {
                // If the new program cannot be launched, the old executable is restored from the
                // backup and the error is rethrown to the outer handler.
                File.Copy(backup,destination,overwrite:true);
                throw;
            }
            // The backup is removed only after the new program has been started.
            File.Delete(backup);
            backup=null;
        }
        catch(Exception exception)
        {
            if(smokeTest)
            {
                // The error goes to a fixed temp file, and the method returns without showing any
                // UI.
                File.WriteAllText(Path.Combine(Path.GetTempPath(),"Mironix-updater-test-error.txt"),exception.ToString());
                return;
            }
            MessageBox.Show("Automatic update could not finish: "+exception.Message+"\r\nYour downloaded EXE can still be installed manually.",
                "ElbeTor update");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the original failure.
            if(replacement!=null)
                try{File.Delete(replacement);}catch{}
        }
    }
}
