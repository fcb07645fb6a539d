/*
 * Draws a disabled check box itself, with its own colours for the box, check mark and text, and
 * leaves enabled painting to the base control. Repainting on every Enabled change makes the
 * control switch between the two drawing paths.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PublisherToPDF
{
    internal sealed partial class ReadableCheckBox : CheckBox
    {
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Enabled)
            {
                base.OnPaint(e);
                return;
            }

            // The box is 16 pixels at 96 DPI and scales with DPI, never below 14: at 144 DPI it is
            // 16*144/96 = 24.
            int boxSize = Math.Max(14, (int)(16 * DeviceDpi / 96f));
            // Centred vertically: a Height of 20 with a 16-pixel box puts the top at 2.
            Rectangle box = new(1, (Height - boxSize) / 2, boxSize, boxSize);
            using var fill = new SolidBrush(Checked ? Color.FromArgb(28, 151, 201) : Color.FromArgb(28, 48, 65));
            e.Graphics.FillRectangle(fill, box);
            using var border = new Pen(Color.FromArgb(157, 210, 231));
            e.Graphics.DrawRectangle(border, box);
            if (Checked)
            {
                // The stroke is DeviceDpi/48, which is 2 at 96 DPI, with a floor of 2.
                using var check = new Pen(Color.White, Math.Max(2f, DeviceDpi / 48f));
                e.Graphics.DrawLines(check, new[]
                {
                    new Point(box.Left + 3, box.Top + boxSize / 2),
                    new Point(box.Left + boxSize / 2 - 1, box.Bottom - 4),
                    new Point(box.Right - 3, box.Top + 3)
                });
            }
            // The text starts 7 pixels past the box, and its width is clamped to at least 1 when
            // the control is narrower than the box.
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                new Rectangle(boxSize + 7, 0, Math.Max(1, Width - boxSize - 7), Height),
                Color.FromArgb(202, 222, 234),
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
