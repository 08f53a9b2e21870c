/*
 * Two owner-drawn WinForms controls that paint themselves entirely in OnPaint. UpdateBar fills a
 * gradient across a share of its inner width given by Value, then draws a one-pixel border.
 * GoldButton paints a gradient, a border and centred text, picking each colour first by Enabled
 * and then by Primary. Neither control calls the base painting, so everything visible comes from
 * these methods.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelriZo.Launcher
{
    /// <summary>
    /// A progress bar filled to Value percent; setting Value redraws it.
    /// </summary>
    internal sealed class UpdateBar : Control
    {
        /// <summary>
        /// Read as a percentage of the inner width; nothing here clamps it, so the caller keeps it
        /// in range.
        /// </summary>
        private int value;

        public UpdateBar()
        {
            // Double buffering stops the bar flickering when Value changes often and each change
            // forces a repaint.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(214, 198, 166);
        }

        public int Value
        {
            get { return value; }
            // Invalidate only queues a repaint, so several quick updates can collapse into one
            // paint of the latest value.
            set { this.value = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The inner width leaves one pixel for the border on each side, and the multiply
            // happens before the divide so small percentages are not truncated to zero; for
            // example Width 202 and Value 37 give 200 * 37 / 100 = 74 pixels.
            int filled = (Width - 2) * value / 100;
            // The fill is skipped at zero width because a gradient brush cannot be built on an
            // empty rectangle.
            if (filled > 0)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(1, 1, filled, Height - 2), Color.FromArgb(239, 218, 169), Color.FromArgb(164, 114, 64), 90F))
                {
                    e.Graphics.FillRectangle(fill, 1, 1, filled, Height - 2);
                }
            }
            using (Pen border = new Pen(Color.FromArgb(164, 135, 91)))
            {
                // DrawRectangle covers width + 1 pixels, so Width - 1 keeps the right and bottom
                // edges inside the control.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// A button in the window's gold and brown palette; Primary is the emphasised one, and a
    /// disabled button is drawn grey.
    /// </summary>
    internal sealed class GoldButton : Button
    {
        public bool Primary;

        public GoldButton()
        {
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle area = new Rectangle(0, 0, Width - 1, Height - 1);
            // Enabled is tested first, so a disabled button is grey whatever Primary says.
            Color top = !Enabled ? Color.FromArgb(200, 194, 184) : Primary ? Color.FromArgb(255, 232, 184) : Color.FromArgb(239, 218, 169);
            Color bottom = !Enabled ? Color.FromArgb(150, 144, 136) : Primary ? Color.FromArgb(196, 138, 62) : Color.FromArgb(211, 182, 121);
            using (LinearGradientBrush fill = new LinearGradientBrush(area, top, bottom, 90F))
            {
                e.Graphics.FillRectangle(fill, area);
            }
            // The pen is three pixels wide for Primary, so part of that border falls outside the
            // control's edge and is clipped.
            using (Pen border = new Pen(Enabled ? Color.FromArgb(83, 29, 17) : Color.FromArgb(120, 114, 106), Primary ? 3 : 1))
            {
                e.Graphics.DrawRectangle(border, area);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, area, Enabled ? Color.FromArgb(81, 44, 28) : Color.FromArgb(96, 92, 86), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
