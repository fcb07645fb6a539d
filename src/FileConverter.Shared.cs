using System.Collections.Generic;

namespace PublisherToPDF;

/// <summary>The Office formats a run converts; a file's own format is one of them.</summary>
[System.Flags]
internal enum OfficeFormats
{
    None       = 0,
    Publisher  = 1,
    Word       = 2,
    Excel      = 4,
    PowerPoint = 8,
    All        = Publisher | Word | Excel | PowerPoint
}

/// <summary>What to convert on this run, and how.</summary>
internal record Options(
    string Source,
    string Destination,
    bool   Recursive,
    bool   Preserve,
    bool   Skip,
    OfficeFormats Formats = OfficeFormats.Publisher,
    IReadOnlyList<string>? ExcludedFolders = null);

/// <summary>One file and where its PDF goes.</summary>
internal record Job(string Source, string Destination);

/// <summary>A running tally of the files handled.</summary>
internal sealed class Totals
{
    // Mutable on purpose — these are plain counters.
    public int Found;
    /// <summary>
    /// Each file should land in exactly one of these three counters.
    /// </summary>
    public int Converted;
    public int Skipped;
    public int Failed;
    /// <summary>
    /// Done counts every handled file; Found minus Done gives the files still pending.
    /// </summary>
    public int Done => Converted + Skipped + Failed;
}
