/*
 * Custom-drawn panel showing the time left until the current license expires. A one-second timer
 * only invalidates the control, and each paint recomputes the remaining time from
 * Licensing.Current.expiresAt against the current UTC time, so the countdown keeps no state of its
 * own. A paint fills the themed surface, draws a rounded gradient card with a clock icon, and
 * renders a label above the countdown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ScreenTone {
    internal sealed class SubscriptionBanner : Control {
        /// <summary>
        /// This is the Windows Forms timer, so Tick and the Invalidate call run on the UI thread.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1000 };

        public SubscriptionBanner() {
            // Double buffering, with all painting done in WM_PAINT, keeps the once-a-second redraw
            // from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleName = "Срок подписки";
            timer.Tick += delegate { Invalidate(); };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e) {
            GradientTheme.PaintSurface(this, e);
            // When either dimension is below 32 pixels, only the themed surface is painted.
            if (Width < 32 || Height < 32) return;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF bounds = new RectangleF(1, 1, Width - 3, Height - 3);
            using (GraphicsPath path = new GraphicsPath())
            using (LinearGradientBrush background = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(18, 35, 64), Color.FromArgb(10, 65, 82), 25F))
            using (Pen border = new Pen(Color.FromArgb(49, 104, 139))) {
                // Four 16-pixel arcs (radius 8), joined clockwise from the top-left corner, form
                // the rounded rectangle.
                path.AddArc(bounds.Left, bounds.Top, 16, 16, 180, 90);
                path.AddArc(bounds.Right - 16, bounds.Top, 16, 16, 270, 90);
                path.AddArc(bounds.Right - 16, bounds.Bottom - 16, 16, 16, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - 16, 16, 16, 90, 90);
                path.CloseFigure();
                graphics.FillPath(background, path);
                graphics.DrawPath(border, path);
            }
            using (Pen accent = new Pen(GradientTheme.Accent, 2)) {
                // The clock icon is a 26-pixel circle centred at (31, 40), with one hand pointing
                // 8 pixels up and the other pointing toward the lower right.
                graphics.DrawEllipse(accent, 18, 27, 26, 26);
                graphics.DrawLine(accent, 31, 40, 31, 32);
                graphics.DrawLine(accent, 31, 40, 38, 44);
            }
            string value = "Не активирована";
            if (Licensing.Current != null) {
                // A past expiry is clamped to zero. For 1 day, 2 h, 3 min and 4 s left, the text
                // is "1 д. 02:03:04", and hours stay in 0–23 because whole days are shown
                // separately.
                TimeSpan remaining = DateTimeOffset.Parse(Licensing.Current.expiresAt) -
                    DateTimeOffset.UtcNow;
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                value = string.Format("{0} д. {1:00}:{2:00}:{3:00}", remaining.Days,
                    remaining.Hours, remaining.Minutes, remaining.Seconds);
            }
            // Both fonts are created for each paint and disposed right after drawing.
            using (Font label = AppTypography.Create(10.0F, true))
            using (Font countdown = AppTypography.Create(18.0F, true)) {
                TextRenderer.DrawText(graphics, "До окончания подписки", label,
                    new Rectangle(58, 10, Width - 72, 24), Color.FromArgb(190, 211, 220),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(graphics, value, countdown,
                    new Rectangle(58, 34, Width - 72, 34), GradientTheme.Accent,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
