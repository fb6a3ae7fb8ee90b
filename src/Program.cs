/*
 * Entry point: resets an expired Potato Graphics preset, requires a valid licence (the activation
 * dialog when Load fails), starts the background renewal and runs the main window.
 */
using System;
using System.Windows.Forms;

namespace ScreenTone {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            string expired = PotatoSubscription.TryRestoreExpired();
            if (expired != null) MessageBox.Show(expired, "Wavely");
            string error;
            // Only a successful activation (DialogResult.OK) lets the program go on.
            if (!Licensing.Load(out error))
                using (Form window = Licensing.Window(true, error))
                    if (window.ShowDialog() != DialogResult.OK) return;
            // Not awaited: renewal runs in the background and keeps Current on failure.
            _ = Licensing.Refresh();
            Application.Run(new MainForm());
        }
    }
}
