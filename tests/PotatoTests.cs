/*
 * Potato Graphics through the NVAPI stand-in (profile store in WAVELY_NVAPI_STATE): apply and
 * restore, the expiry reset at start, and the developer self-test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ScreenTone.Tests {
    /// <summary>
    /// Each test starts with no profile store and no expiry file; Dispose removes only the expiry
    /// file.
    /// </summary>
    public class PotatoTests : IDisposable {
        private readonly string store = Environment.GetEnvironmentVariable("WAVELY_NVAPI_STATE");

        public PotatoTests() {
            File.Delete(store);
            File.Delete(PotatoSubscription.StatePath);
        }

        public void Dispose() { File.Delete(PotatoSubscription.StatePath); }

        /// <summary>
        /// A store that does not exist reads as empty, so an unsaved driver compares equal to no
        /// lines.
        /// </summary>
        private string[] Store() { return File.Exists(store) ? File.ReadAllLines(store) : new string[0]; }

        [Fact]
        public void ApplyTracksExpiryBeforeSavingAndRestoreResets() {
            DateTimeOffset expiry = DateTimeOffset.UtcNow.AddDays(3);
            // This starts true so that a beforeSave that never ran would fail the assert below.
            bool savedBeforeTrack = true;
            string report = PotatoDriver.Change(false, delegate {
                savedBeforeTrack = Store().Contains("profile ROB RUN");
                PotatoSubscription.Track(PotatoSubscription.StatePath, expiry);
            });
            Assert.Equal("Применено параметров ROB RUN: 21 из 21. Перезапустите игру.", report);
            // False proves the delegate ran before the profile was written.
            Assert.False(savedBeforeTrack);
            Assert.Equal(expiry, DateTimeOffset.Parse(File.ReadAllText(PotatoSubscription.StatePath)));
            Assert.Equal(new[] { "profile ROB RUN", "app rob run.exe", "setting 7573135 48" }, Store().Take(3));
            // 23 lines: the profile line, the app line and the 21 settings that the report counts.
            Assert.Equal(23, Store().Length);
            Assert.Equal("Сброшено параметров ROB RUN: 21 из 21. Перезапустите игру.", PotatoDriver.Change(true));
            // Reset removes every setting but keeps the profile and the app.
            Assert.Equal(new[] { "profile ROB RUN", "app rob run.exe" }, Store());
        }

        [Fact]
        public void ChangeBranches() {
            Assert.Equal("Профиль ROB RUN отсутствует. Сбрасывать нечего.", PotatoDriver.Change(true));
            // A failing beforeSave skips the save, so the driver keeps nothing.
            Assert.Throws<IOException>(() => PotatoDriver.Change(false, delegate { throw new IOException(); }));
            Assert.Empty(Store());
            PotatoDriver.Change(false);
            PotatoDriver.Change(true);
            // After one apply and one reset, the second reset finds the profile but no settings.
            // Only the prefix is checked because the message continues after the ID.
            Assert.StartsWith("Изменения не сохранены: драйвер не нашёл параметры пресета. ID: 0x00738E8F, ", PotatoDriver.Change(true));
        }

        [Fact]
        public void ExpiredSubscriptionResetsAtStart() {
            PotatoDriver.Change(false);
            File.WriteAllText(PotatoSubscription.StatePath, "not a date");
            // An expiry that does not parse makes the reset fail with this message.
            Assert.StartsWith("Не удалось сбросить Potato Graphics. ", PotatoSubscription.TryRestoreExpired());
            // The state file stays after the failed reset.
            Assert.True(File.Exists(PotatoSubscription.StatePath));
            PotatoSubscription.Track(PotatoSubscription.StatePath, DateTimeOffset.UtcNow.AddSeconds(-1));
            // An expiry one second in the past triggers the reset, and its report is prefixed.
            Assert.Equal("Подписка закончилась. Сброшено параметров ROB RUN: 21 из 21. Перезапустите игру.", PotatoSubscription.TryRestoreExpired());
            Assert.False(File.Exists(PotatoSubscription.StatePath));
            // Only the profile and app lines remain.
            Assert.Equal(2, Store().Length);
        }

        [Fact]
        public void DevToolsSelfTestPasses() {
            Assert.StartsWith("PASS", PotatoSubscription.RunExpiryTest());
        }
    }
}
