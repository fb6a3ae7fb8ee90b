/*
 * Stores a subscription expiry time in a text file and, once that time has passed, runs a reset
 * callback and then deletes the file. Because the callback runs before the delete, a throwing
 * reset leaves the file in place, and the next call retries. TryRestoreExpired connects this to
 * the driver reset through the per-user state path and turns the outcome into a message.
 * RunExpiryTest replays these rules against a temporary file with a counting callback, and
 * ShowDevTools shows its result in a dialog.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ScreenTone {
    internal static class PotatoSubscription {
        internal static readonly string StatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScreenTone", "potato-expiry.txt");

        /// <summary>
        /// The "O" round-trip text is written to a sibling .tmp file first and then swapped in with
        /// File.Replace or File.Move, so readers find either the old value or the complete new one,
        /// never a half-written file.
        /// </summary>
        internal static void Track(string path, DateTimeOffset expiresAt) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, expiresAt.ToString("O", CultureInfo.InvariantCulture));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Returns false when the file is missing or now is still before the stored time; at
        /// exactly the stored time the reset runs. Malformed file contents make ParseExact throw
        /// before restore is called.
        /// </summary>
        internal static bool RestoreExpired(string path, DateTimeOffset now, Action restore) {
            if (!File.Exists(path)) return false;
            DateTimeOffset expiresAt = DateTimeOffset.ParseExact(
                File.ReadAllText(path), "O", CultureInfo.InvariantCulture);
            if (now < expiresAt) return false;
            // Preset is removed first. The tracking file survives failures.
            restore();
            // An exception from restore skips this delete, which is what keeps a failed reset
            // retryable.
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Returns null when nothing was reset, a message that includes the driver report after a
        /// reset, or an error message for any exception, including a malformed file or a failed
        /// driver call.
        /// </summary>
        internal static string TryRestoreExpired() {
            try {
                string report = null;
                bool restored = RestoreExpired(StatePath, DateTimeOffset.UtcNow,
                    delegate { report = PotatoDriver.Change(true); });
                return restored ? "Подписка закончилась. " + report : null;
            } catch (Exception exception) {
                return "Не удалось сбросить Potato Graphics. " + exception.Message;
            }
        }

        internal static void ShowDevTools() {
            using (Form form = new Form { Text = "Calvino Dev Tools", ClientSize = new Size(560, 250),
                StartPosition = FormStartPosition.CenterScreen }) {
                Button button = new Button {
                    Text = "Проверить сброс Potato Graphics", Dock = DockStyle.Top, Height = 44 };
                TextBox result = new TextBox {
                    Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    Text = "Проверка с временной подпиской и имитацией драйвера NVIDIA." };
                // Adding the Fill text box before the Top button lets docking give the button the
                // top strip and the text box the space that remains.
                form.Controls.Add(result);
                form.Controls.Add(button);
                button.Click += delegate {
                    try { result.Text = RunExpiryTest(); }
                    catch (Exception exception) { result.Text = "FAIL. " + exception.Message; }
                };
                form.ShowDialog();
            }
        }

        internal static string RunExpiryTest() {
            string directory = Path.Combine(Path.GetTempPath(), "Calvino-potato-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(directory, "expiry.txt");
            try {
                DateTimeOffset expiresAt = DateTimeOffset.UtcNow;
                Track(path, expiresAt);
                int resets = 0;
                Action reset = delegate { resets++; };
                // One second before expiry, the reset must not run and the call must return false.
                if (RestoreExpired(path, expiresAt.AddSeconds(-1), reset) || resets != 0)
                    throw new InvalidOperationException("Сброс вызван до окончания подписки.");
                var failure = new IOException("Тестовая ошибка драйвера.");
                // A reset that throws must let that same exception out; the rethrow catches any
                // other IOException.
                try {
                    RestoreExpired(path, expiresAt, delegate { throw failure; });
                } catch (IOException caught) {
                    if (caught != failure) throw;
                }
                if (!File.Exists(path))
                    throw new InvalidOperationException("После ошибки потеряна возможность повторить сброс.");
                // At expiry the reset must run exactly once and remove the file. A later call then
                // finds no file and returns false.
                if (!RestoreExpired(path, expiresAt, reset) || resets != 1 || File.Exists(path))
                    throw new InvalidOperationException("По окончании подписки пресет не сброшен.");
                if (RestoreExpired(path, expiresAt.AddSeconds(1), reset) || resets != 1)
                    throw new InvalidOperationException("Сброс повторился после успешного восстановления.");
                return "PASS\r\nДо окончания подписки сброса нет." +
                    "\r\nПосле ошибки драйвера сброс можно повторить." +
                    "\r\nПо окончании подписки сброс выполнен один раз.";
            } finally {
                // The GUID-named folder is removed whether the test passes or throws.
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }
    }
}
