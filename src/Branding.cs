using System.Drawing;
using System.IO;
using System.Reflection;

namespace PublisherToPDF;

/// <summary>
/// The single source of truth for who this is made by, plus the application icon and logo.
/// </summary>
internal static class Branding
{
    public const string Owner   = "Jordan Avery";
    public const string Company = "Mironix";
    public const string Contact = "support@pdftools.example\r\n555-0100\r\nAnytown, ST 00000\r\nhttps://pdftools.example";

    /// <summary>The version at three parts (major.minor.patch), read from the assembly.</summary>
    public static string Version =>
        typeof(Branding).Assembly.GetName().Version?.ToString(3) ?? "1.1.0";

    /// <summary>The multi-resolution application icon.</summary>
    public static Icon LoadIcon()
    {
        using var stream = typeof(Branding).Assembly
            .GetManifestResourceStream("PublisherToPDF.Branding.app-icon.ico")
            ?? throw new IOException("Application icon is missing.");
        // The icon is built from the resource stream, which is disposed on return, so a clone is
        // handed back and the caller owns it.
        using var icon = new Icon(stream, new Size(32, 32));
        return (Icon)icon.Clone();
    }

    /// <summary>The logo image, or null when it is missing.</summary>
    public static Image? LoadLogo()
    {
        using var stream = typeof(Branding).Assembly
            .GetManifestResourceStream("PublisherToPDF.Branding.logo.png");
        // A missing logo is allowed; callers get null instead of an exception.
        if (stream is null) return null;

        // The bitmap copies the pixels so it stays usable after the stream and source image are
        // disposed.
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }
}
