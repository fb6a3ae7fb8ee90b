/*
 * The main window: the countdown banner on top, then the Potato Graphics button, which applies the
 * driver preset and tracks the subscription expiry just before the driver saves it, the
 * subscription information dialog, the developer tools and the screen colour tone check box.
 * The tone keeps the effect that was set before it and puts it back on uncheck and on close.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenTone {
    internal sealed class MainForm : Form {
        /// <summary>
        /// The full-screen effect read before the tone was set; uncheck and close set it back.
        /// </summary>
        private ColorMatrix kept = new ColorMatrix { Values = new float[25] };

        public MainForm() {
            Text = "Wavely"; ClientSize = new Size(560, 200); StartPosition = FormStartPosition.CenterScreen;
            BackColor = GradientTheme.Canvas; ForeColor = GradientTheme.Text;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            PotatoNavigationButton potato = new PotatoNavigationButton(new Bitmap(40, 44)) { Size = new Size(180, 60) };
            potato.Click += delegate {
                string report;
                try {
                    DateTimeOffset expiry = DateTimeOffset.Parse(Licensing.Current.expiresAt);
                    report = PotatoDriver.Change(false, delegate { PotatoSubscription.Track(PotatoSubscription.StatePath, expiry); });
                } catch (Exception exception) { report = exception.Message; }
                MessageBox.Show(this, report, "Potato Graphics");
            };
            Button info = new Button { Text = "Подписка", Size = new Size(110, 60) };
            info.Click += delegate {
                using (Form window = Licensing.Window(false, "Подписка Wavely активна на этом компьютере.")) window.ShowDialog(this);
            };
            Button devTools = new Button { Text = "Dev Tools", Size = new Size(110, 60) };
            devTools.Click += delegate { PotatoSubscription.ShowDevTools(); };
            CheckBox tone = new CheckBox { Name = "ColourTone", Text = "Тёплый тон экрана", AutoSize = true };
            tone.CheckedChanged += delegate { SetTone(tone.Checked); };
            panel.Controls.AddRange(new Control[] { potato, info, devTools, tone });
            Controls.Add(panel);
            Controls.Add(new SubscriptionBanner { Dock = DockStyle.Top, Height = 80 });
            FormClosed += delegate { tone.Checked = false; };
        }

        /// <summary>
        /// On: initialises the API, keeps the current effect and sets a warm tone that scales
        /// green by 0.9 and blue by 0.7. Off: sets the kept effect back and releases the API. A
        /// false return shows the Win32 error code.
        /// </summary>
        private void SetTone(bool on) {
            bool done;
            if (on) {
                ColorMatrix warm = new ColorMatrix { Values = new float[25] };
                warm.Values[0] = 1; warm.Values[6] = 0.9F; warm.Values[12] = 0.7F; warm.Values[18] = 1; warm.Values[24] = 1;
                done = Native.MagInitialize() && Native.MagGetFullscreenColorEffect(ref kept) && Native.MagSetFullscreenColorEffect(ref warm);
            } else done = Native.MagSetFullscreenColorEffect(ref kept) && Native.MagUninitialize();
            if (!done) MessageBox.Show(this, "Не удалось изменить тон экрана. Код ошибки: " + Marshal.GetLastWin32Error() + ".", "Wavely");
        }
    }
}
