namespace PublisherToPDF;

/// <summary>
/// Newer frameworks generate this from the project settings; net48 does not, so it is written out
/// in its plain form.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
