/*
 * Paints a custom button: the base button is drawn first, then the bitmap passed to the
 * constructor goes into a fixed 40×44 slot on the left and a two-line caption is centered in the
 * remaining width. The button owns that bitmap and disposes it together with itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenTone {
    internal sealed class PotatoNavigationButton : Button {
        private readonly Bitmap sticker;

        public PotatoNavigationButton(Bitmap image) {
            sticker = image;
            AccessibleName = "POTATO GRAPHICS";
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The image is centered vertically, so for a Height of 60 its top edge is (60 − 44) /
            // 2 = 8, and Math.Max keeps the text rectangle at least 1 pixel wide.
            e.Graphics.DrawImage(sticker, new Rectangle(7, (Height - 44) / 2, 40, 44));
            TextRenderer.DrawText(
                e.Graphics,
                "POTATO\nGRAPHICS",
                Font,
                new Rectangle(49, 0, Math.Max(1, Width - 53), Height),
                ForeColor,
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing) {
            if (disposing)
                sticker.Dispose();
            base.Dispose(disposing);
        }
    }
}
