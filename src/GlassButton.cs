namespace PublisherToPDF;

/// <summary>
/// The program's button: the stock button, with a faint light gloss over its upper half.
/// </summary>
internal sealed class GlassButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var gloss = new SolidBrush(Color.FromArgb(30, Color.White));
        e.Graphics.FillRectangle(gloss, 2, 2, Math.Max(0, Width - 4), Math.Max(0, Height / 2 - 2));
    }
}
