namespace PublisherToPDF;

/// <summary>
/// The free trial: three successful conversions, counted across runs in a file beside the other
/// settings. Nothing turns it off.
/// </summary>
internal static class Trial
{
    public const int Allowed = 3;
    public static readonly string CountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublisherToPDF", "trial.txt");

    /// <summary>A count that cannot be read counts as used up, so a damaged file never restarts the trial.</summary>
    public static int Used => !File.Exists(CountPath) ? 0 : int.TryParse(File.ReadAllText(CountPath).Trim(), out int used) ? used : Allowed;

    /// <summary>The gate before each export.</summary>
    public static void Check()
    {
        if (Used >= Allowed) throw new TrialLimitException($"The free trial is complete: all {Allowed} conversions are used.");
    }

    /// <summary>Called once for each PDF a run saves.</summary>
    public static void Count() => FolderQueue.Write(CountPath, (Used + 1).ToString());
}
