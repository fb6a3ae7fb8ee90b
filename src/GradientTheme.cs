/*
 * The dark theme shared by the windows: Canvas, Text, Muted and Accent colours, the painting of a
 * control's themed background, and the fonts the windows and the banner create.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ScreenTone {
    internal static class GradientTheme {
        internal static readonly Color Canvas = Color.FromArgb(12, 22, 30);
        internal static readonly Color Text = Color.FromArgb(232, 241, 245);
        internal static readonly Color Muted = Color.FromArgb(150, 170, 182);
        internal static readonly Color Accent = Color.FromArgb(115, 219, 250);

        /// <summary>
        /// Fills the whole client area with Canvas, so a custom-drawn control starts from the
        /// themed background.
        /// </summary>
        internal static void PaintSurface(Control control, PaintEventArgs e) {
            using (SolidBrush brush = new SolidBrush(Canvas))
                e.Graphics.FillRectangle(brush, control.ClientRectangle);
        }
    }

    internal static class AppTypography {
        /// <summary>
        /// Returns a new Segoe UI font in points; the caller owns it and disposes it.
        /// </summary>
        internal static Font Create(float size, bool bold = false) {
            return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }
    }
}
