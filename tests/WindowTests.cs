/*
 * The main window's colour tone through the Magnification stand-in (WAVELY_MAGNIFICATION_FILE),
 * the subscription information dialog and the countdown banner, under Xvfb.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ScreenTone.Tests {
    /// <summary>
    /// Dispose clears Current because InfoDialogAndBannerShowTimeLeft sets it.
    /// </summary>
    public class WindowTests : IDisposable {
        public void Dispose() { Licensing.Current = null; }

        [Fact]
        public void ColourToneSetsToneThenRestoresKeptMatrix() {
            string screen = Environment.GetEnvironmentVariable("WAVELY_MAGNIFICATION_FILE");
            using (MainForm form = new MainForm()) {
                // Find searches children recursively, so the check box is found inside the panel
                // by its Name.
                CheckBox tone = (CheckBox)form.Controls.Find("ColourTone", true)[0];
                tone.Checked = true;
                // Each line is one row of the 5×5 matrix; the diagonal 1, 0.9, 0.7, 1, 1 matches
                // Values[0], [6], [12], [18] and [24].
                Assert.Equal(new[] { "1 0 0 0 0", "0 0.9 0 0 0", "0 0 0.7 0 0", "0 0 0 1 0", "0 0 0 0 1" }, File.ReadAllLines(screen));
                tone.Checked = false;
                // Unchecking writes back the matrix read before the tone was set, here the
                // identity.
                Assert.Equal(new[] { "1 0 0 0 0", "0 1 0 0 0", "0 0 1 0 0", "0 0 0 1 0", "0 0 0 0 1" }, File.ReadAllLines(screen));
            }
        }

        [Fact]
        public void InfoDialogAndBannerShowTimeLeft() {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The expiry is 2 days, 3 hours, 4 minutes and 30 seconds ahead. The 30-second margin
            // keeps the minute at 04 while the test runs, so the seconds are not checked.
            Licensing.Current = new LicensePayload { version = 1, activatedAt = now.ToString("O"), expiresAt = now.AddDays(2).AddHours(3).AddMinutes(4).AddSeconds(30).ToString("O") };
            using (Form window = Licensing.Window(false, "Подписка"))
                Assert.StartsWith("2 д. 03:04:", window.Controls.Find("SubscriptionCountdown", true)[0].Text);
            using (SubscriptionBanner banner = new SubscriptionBanner { Size = new Size(400, 80) })
            using (Bitmap bitmap = new Bitmap(400, 80)) {
                banner.DrawToBitmap(bitmap, new Rectangle(0, 0, 400, 80));
                // The top-left pixel equals Canvas, showing that the banner paints the themed
                // background to its corner.
                Assert.Equal(GradientTheme.Canvas.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            }
        }
    }
}
