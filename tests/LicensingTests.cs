/*
 * Start without a licence, the licence rules and renewal, against the activation service
 * stand-in (WAVELY_ACTIVATION_URL) or a one-request listener where a test needs to see the request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenTone.Tests {
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose run around each
    /// one. Tests run one at a time because they share the static Licensing.Current, the
    /// WAVELY_ACTIVATION_URL variable and this folder.
    /// </summary>
    public class LicensingTests : IDisposable {
        /// <summary>
        /// The constructor deletes this folder, and the last test looks for license.dat.key inside
        /// it.
        /// </summary>
        internal static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenTone");
        private const string Key = "WAVELY-0123ABCD-0123ABCD-0123ABCD-0123ABCD-0123ABCD";
        /// <summary>
        /// Read once per test so that Dispose can put it back after Answer or the first test
        /// repoints it; the first test also derives its /missing address from it.
        /// </summary>
        private readonly string service = Environment.GetEnvironmentVariable("WAVELY_ACTIVATION_URL");

        public LicensingTests() {
            // A recursive delete removes license.dat and license.dat.key, so Load starts with no
            // saved licence.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        public void Dispose() {
            // Answer and the first test overwrite the variable, so the next test would otherwise
            // talk to a closed listener or a wrong path.
            Environment.SetEnvironmentVariable("WAVELY_ACTIVATION_URL", service);
            // Current is static, so a licence set here would otherwise reach the next test.
            Licensing.Current = null;
        }

        /// <summary>Writes a file the way the program does (DPAPI, Licensing.Save).</summary>
        private static void Save(string name, string text) {
            // Reflection is used because Save is non-public and static; the arguments are the file
            // name and the text, in that order.
            typeof(Licensing).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { name, text });
        }

        /// <summary>
        /// Listens on a free local port and answers the first request with the given status and
        /// body; the task gives the request body.
        /// </summary>
        private static Task<string> Answer(HttpStatusCode status, string body) {
            // Binding to port 0 lets the system pick a free port, and the probe is stopped at once
            // so that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Licensing sends its next request here, and the prefix accepts any path under the
            // port.
            Environment.SetEnvironmentVariable("WAVELY_ACTIVATION_URL", "http://127.0.0.1:" + port + "/activate");
            return Task.Run(async () => {
                // Only the first request is awaited; the listener closes after answering it, so
                // each call serves exactly one request.
                HttpListenerContext context = await listener.GetContextAsync();
                string request = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(body);
                // The status must be set before the body is written, because the headers go out
                // with the first write.
                context.Response.StatusCode = (int)status;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close(); listener.Close();
                // The raw request text is returned so tests can check what Licensing sent, such as
                // the key or the machine id.
                return request;
            });
        }

        [Fact]
        public async Task StartWithoutLicenceAsksForKeyAndShowsRefusals() {
            string error;
            // No license.dat exists after the constructor, so Load fails with the key prompt.
            Assert.False(Licensing.Load(out error));
            Assert.Equal("Введите ключ доступа, полученный в Telegram-боте Wavely.", error);
            // The refusal names the key and only the first 12 characters of MachineId().
            Exception refusal = await Assert.ThrowsAsync<Exception>(() => Licensing.Activate(Key));
            Assert.Equal("Ключ " + Key + " не активирован для компьютера " + Licensing.MachineId().Substring(0, 12) + ".", refusal.Message);
            // Only the path changes, so the host still answers, but with the unavailable message.
            Environment.SetEnvironmentVariable("WAVELY_ACTIVATION_URL", service.Replace("/activate", "/missing"));
            Exception unavailable = await Assert.ThrowsAsync<Exception>(() => Licensing.Activate(Key));
            Assert.Equal("Сервис активации временно недоступен.", unavailable.Message);
            // Last: a window installs a WinForms synchronisation context that has no message loop here.
            using (Form window = Licensing.Window(true, error)) {
                // The dialog's first control is the table: row 1 holds the status label, row 2 the
                // key input and row 5 the button.
                TableLayoutPanel table = (TableLayoutPanel)window.Controls[0];
                table.GetControlFromPosition(0, 2).Text = "WAVELY-1234";
                // What a click does; PerformClick needs a shown window.
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(table.GetControlFromPosition(0, 5), new object[] { EventArgs.Empty });
                // "WAVELY-1234" fails the format check, so no request is made and the label shows
                // the format message.
                Assert.Equal("Проверьте формат ключа WAVELY-.", table.GetControlFromPosition(0, 1).Text);
            }
        }

        [Fact]
        public void ValidateAndLoadRejectForgedLicences() {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":1,\"product\":\"Wavely\"}"));
            // This passes the algorithm check, unlike the RSA-SHA1 text, but its signature bytes
            // do not verify, so the two cases show the two distinct messages.
            string forged = "{\"algorithm\":\"RSA-SHA256\",\"payload\":\"" + payload + "\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}";
            Assert.Equal("Неверная лицензия.", Assert.Throws<Exception>(() => Licensing.Validate("{\"algorithm\":\"RSA-SHA1\"}")).Message);
            Assert.Equal("Подпись лицензии недействительна.", Assert.Throws<Exception>(() => Licensing.Validate(forged)).Message);
            // A saved licence that fails its checks gives that check's message, not the key prompt.
            Save("license.dat", forged);
            // Current is non-null beforehand, so the final assert shows that a failed Load clears
            // it.
            Licensing.Current = new LicensePayload();
            string error;
            Assert.False(Licensing.Load(out error));
            Assert.Equal("Подпись лицензии недействительна.", error);
            Assert.Null(Licensing.Current);
        }

        /// <summary>
        /// Rows are (key file saved, version, lease hours from now, request expected). For example,
        /// (true, 2, 6, true): with the key saved and a lease ending in 6 hours against an expiry
        /// 10 days away, Refresh sends a request containing Key. With 20 hours, with no key file,
        /// or with the lease equal to the expiry, it sends none. Version 1 with the key file always
        /// does.
        /// </summary>
        [Theory]
        [InlineData(false, 1, 0, false)]
        [InlineData(true, 1, 0, true)]
        [InlineData(true, 2, 20, false)]
        [InlineData(true, 2, 6, true)]
        [InlineData(true, 2, -1, false)]
        public async Task RefreshReactivatesOnlyWithRenewalKeyAndShortLease(bool renewalFile, int version, int leaseHours, bool expected) {
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddDays(10);
            // -1 stands for a lease that already ends at the expiry.
            DateTimeOffset lease = leaseHours < 0 ? expires : DateTimeOffset.UtcNow.AddHours(leaseHours);
            if (renewalFile) Save("license.dat.key", Key);
            Licensing.Current = new LicensePayload { version = version, expiresAt = expires.ToString("O"), leaseUntil = lease.ToString("O") };
            // The 403 refusal shows that a refused renewal still leaves Current set, as the last
            // assert checks.
            Task<string> request = Answer(HttpStatusCode.Forbidden, "{\"message\":\"refused\"}");
            Task refresh = Licensing.Refresh();
            // Without a request Refresh has nothing to wait for and is already done.
            Assert.Equal(expected, !refresh.IsCompleted);
            if (expected) Assert.Contains(Key, await request);
            await refresh;
            Assert.NotNull(Licensing.Current);
        }

        [Fact]
        public async Task ActivateSavesRenewalKeyOnlyAfterValidate() {
            // The service answers 200 but with an algorithm Validate rejects.
            Task<string> request = Answer(HttpStatusCode.OK, "{\"algorithm\":\"none\"}");
            Exception rejected = await Assert.ThrowsAsync<Exception>(() => Licensing.Activate(Key));
            Assert.Equal("Неверная лицензия.", rejected.Message);
            // The request carries the full machine id, not the 12-character prefix shown in
            // messages.
            Assert.Contains(Licensing.MachineId(), await request);
            // No key file means the key is written only after Validate accepts the answer.
            Assert.False(File.Exists(Path.Combine(Folder, "license.dat.key")));
        }
    }
}
