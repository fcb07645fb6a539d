// Stands in for COM's ProgID lookup (Type.GetTypeFromProgID) and release
// (Marshal.FinalReleaseComObject), which Mono lacks. Compiled only off Windows: the existing calls
// in namespace PublisherToPDF bind to these classes instead of System's, and the four Office
// ProgIDs give the stand-in applications in OfficeApplications.cs.
namespace PublisherToPDF;

internal static class Type
{
    /// <summary>Null for a ProgID that no stand-in serves, as for software that is not installed.</summary>
    public static System.Type? GetTypeFromProgID(string progID) => progID switch
    {
        "Word.Application" => typeof(WordApplication),
        "Excel.Application" => typeof(ExcelApplication),
        "PowerPoint.Application" => typeof(PowerPointApplication),
        "Publisher.Application" => typeof(PublisherApplication),
        _ => null
    };
}

internal static class Marshal
{
    /// <summary>A stand-in holds no COM reference, so there is nothing to release.</summary>
    public static int FinalReleaseComObject(object o) => 0;
}
