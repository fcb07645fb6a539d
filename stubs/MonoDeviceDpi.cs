// Stands in for Control.DeviceDpi (.NET Framework 4.7 and later), which Mono's Windows Forms
// lacks: without it ReadableCheckBox.OnPaint cannot even be compiled at run time. Compiled only
// off Windows, where the program runs under Mono; the screen's DPI comes from GDI+.
namespace PublisherToPDF;

internal sealed partial class ReadableCheckBox
{
    private new int DeviceDpi
    {
        get { using var graphics = CreateGraphics(); return (int)Math.Round(graphics.DpiX); }
    }
}
