/*
 * Handles paid-subscription licensing and declares the native calls for full-screen colour
 * effects. Activate posts an access key and the machine hash to the activation service, runs the
 * reply through Validate (signature, machine, dates, lease), saves it encrypted with a last-use
 * timestamp, and sets Current. Load re-validates the saved licence at startup and rejects a clock
 * more than five minutes behind the last recorded use. Refresh re-activates with the key from the
 * renewal file when the lease is missing or near its end. Window builds the activation dialog,
 * which calls Activate, or the remaining-time dialog, which reads Current.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ScreenTone
{
    /// <summary>
    /// Current is the state shared by the members below: Load and Activate set it, Load clears it
    /// on any failure, and Window and Refresh read it.
    /// </summary>
    internal static class Licensing
    {
        private const string LicenseFile = "license.dat";
        private const string ClockFile = "license-clock.dat";
        private const string RenewalKeyFile = "license.dat.key";
        /// <summary>
        /// Per-user local application data, so each Windows account keeps its own licence, clock
        /// and renewal files.
        /// </summary>
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenTone");
        public static LicensePayload Current;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Hashes the registry MachineGuid with a fixed prefix using SHA-256 and returns 64
        /// lowercase hex characters. It throws when the value is missing or blank. Validate
        /// compares licences against this value and Activate sends it, so any change to the prefix
        /// or format makes every licence already issued fail on this machine.
        /// </summary>
        public static string MachineId()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            using (SHA256 sha = SHA256.Create())
            {
                string machine = key == null ? null : key.GetValue("MachineGuid") as string;
                if (string.IsNullOrWhiteSpace(machine)) throw new Exception("Не удалось определить компьютер.");
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Wavely:" + machine))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
        /// <summary>
        /// Checks the RSA signature over the raw payload bytes with the public key embedded as a
        /// resource, and only then parses those same bytes. Every rejection throws an exception
        /// whose message is shown to the user. A payload that passes all checks is returned.
        /// </summary>
        public static LicensePayload Validate(string text)
        {
            LicenseEnvelope e = Json.Deserialize<LicenseEnvelope>(text);
            if (e == null || e.algorithm != "RSA-SHA256") throw new Exception("Неверная лицензия.");
            byte[] payload = Convert.FromBase64String(e.payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (var stream = typeof(Licensing).Assembly.GetManifestResourceStream("Wavely.LicensePublicKey"))
            using (var reader = new StreamReader(stream))
            {
                // Keeps the imported public key out of the key container, so it lives only for
                // this call.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd());
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(e.signature))) throw new Exception("Подпись лицензии недействительна.");
            }
            LicensePayload p = Json.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payload));
            DateTimeOffset activated, expires;
            // Needs version 1 or 2, the expected product, this machine's hash, two parseable
            // dates, and an expiry after activation by at most 30 days. For example, activation on
            // the 1st and expiry on the 31st of a 31-day month is exactly 30 days and passes. One
            // more day fails.
            if (p == null || (p.version != 1 && p.version != 2) || p.product != "Wavely" || p.machineId != MachineId() || !DateTimeOffset.TryParse(p.activatedAt, out activated) || !DateTimeOffset.TryParse(p.expiresAt, out expires) || expires <= activated || expires - activated > TimeSpan.FromDays(30)) throw new Exception("Лицензия не подходит этому компьютеру.");
            // An activation time more than five minutes in the future means the clock has been set
            // back.
            if (DateTimeOffset.UtcNow < activated.AddMinutes(-5)) throw new Exception("Проверьте дату и время компьютера.");
            if (DateTimeOffset.UtcNow >= expires) throw new Exception("Срок подписки истёк.");
            if (p.version == 2)
            {
                DateTimeOffset lease;
                // A version 2 lease must parse, must not pass the expiry, must lie no more than 24
                // h 5 min ahead, and must still be in the future. For example, at 10:00 a lease
                // ending 10:30 the next day is 24 h 30 min ahead and is rejected. A lease ending
                // at 09:59 is rejected too.
                if (!DateTimeOffset.TryParse(p.leaseUntil, out lease) || lease > expires || lease > DateTimeOffset.UtcNow.AddHours(24).AddMinutes(5) || lease <= DateTimeOffset.UtcNow) throw new Exception("Подключитесь к интернету, чтобы обновить лицензию Wavely.");
            }
            return p;
        }
        /// <summary>
        /// Encrypts with DPAPI for the current user and writes to a .tmp file first, so a failed
        /// write leaves the old file in place. File.Replace needs an existing destination, so the
        /// first save uses Move.
        /// </summary>
        private static void Save(string name, string text)
        {
            Directory.CreateDirectory(Folder); string path = Path.Combine(Folder, name), tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        /// <summary>
        /// Throws when the file is missing or cannot be decrypted for this user. Callers catch
        /// this.
        /// </summary>
        private static string Read(string name) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Folder, name)), null, DataProtectionScope.CurrentUser)); }
        /// <summary>
        /// Returns false with a message for the dialog. With no licence file, the message asks for
        /// an access key. Otherwise the message is the exception text from the failed check.
        /// </summary>
        public static bool Load(out string error)
        {
            try
            {
                Current = Validate(Read(LicenseFile));
                string clockPath = Path.Combine(Folder, ClockFile);
                if (File.Exists(clockPath))
                {
                    DateTimeOffset lastUse;
                    // Also catches a clock set back after the licence was issued: the current time
                    // must not be more than five minutes before the last recorded start.
                    if (!DateTimeOffset.TryParse(Read(ClockFile), out lastUse) || DateTimeOffset.UtcNow < lastUse.AddMinutes(-5)) throw new Exception("Проверьте дату и время компьютера.");
                }
                // Written only after every check passes; it is the last-use time the next Load
                // compares against.
                Save(ClockFile, DateTimeOffset.UtcNow.ToString("O"));
                error = null; return true;
            }
            catch (Exception ex) { Current = null; error = File.Exists(Path.Combine(Folder, LicenseFile)) ? ex.Message : "Введите ключ доступа, полученный в Telegram-боте Wavely."; return false; }
        }
        /// <summary>
        /// Activation mode shows key entry; info mode shows a live countdown. Rows: 0 header, 1
        /// message, 2 key or countdown, 3 hint, 4 link or dates, 5 button. Controls not placed in
        /// the current mode are disposed.
        /// </summary>
        public static Form Window(bool activation, string message)
    {
        Form form=new Form{Text=activation?"Wavely - Активация":"Wavely - Подписка",ClientSize=new Size(520,340),MinimumSize=new Size(536,379),MaximumSize=new Size(536,379),StartPosition=FormStartPosition.CenterScreen,BackColor=GradientTheme.Canvas,ForeColor=GradientTheme.Text,Font=AppTypography.Create(11),MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedSingle,AutoScroll=false};
        TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24,14,24,16),ColumnCount=1,RowCount=6,AutoScroll=false,GrowStyle=TableLayoutPanelGrowStyle.FixedSize};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
        Panel hero=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(18,35,48),Margin=new Padding(0,0,0,6)};
        PictureBox logo=new PictureBox{Size=new Size(40,40),Location=new Point(12,7),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Transparent};
        // Copies into a new Bitmap because an image from FromStream needs its stream kept open.
        // The copy is freed when the logo is disposed.
        using(Stream resource=typeof(MainForm).Assembly.GetManifestResourceStream("Wavely.Logo.png")) using(Image loaded=Image.FromStream(resource)) logo.Image=new Bitmap(loaded);
        logo.Disposed+=delegate { if(logo.Image!=null) logo.Image.Dispose(); };
        Label product=new Label{Text="WAVELY",Location=new Point(64,8),AutoSize=true,Font=AppTypography.Create(18,true),ForeColor=GradientTheme.Accent};
        Label headline=new Label{Text=activation?"Активация подписки":"Информация о подписке",Location=new Point(66,34),AutoSize=true,Font=AppTypography.Create(8),ForeColor=GradientTheme.Muted};
        hero.Controls.Add(logo);hero.Controls.Add(product);hero.Controls.Add(headline);
        Label info=new Label{Text=message,Dock=DockStyle.Fill,Font=AppTypography.Create(10),ForeColor=GradientTheme.Muted,TextAlign=ContentAlignment.MiddleLeft};
        TextBox key=new TextBox{Dock=DockStyle.Fill,MaxLength=64,Font=AppTypography.Create(13,true),CharacterCasing=CharacterCasing.Upper,TextAlign=HorizontalAlignment.Center,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.FromArgb(28,39,47),ForeColor=GradientTheme.Text,Visible=activation,Margin=new Padding(0,3,0,3)};
        Label status=new Label{Dock=DockStyle.Fill,Font=AppTypography.Create(11),ForeColor=GradientTheme.Text};
        // The countdown and dates appear only when a licence is loaded. Otherwise the info window
        // shows just the message and the button.
        if(!activation&&Current!=null)
        {
            DateTimeOffset end=DateTimeOffset.Parse(Current.expiresAt);
            key.Visible=false;
            Label bigCountdown=new Label{Name="SubscriptionCountdown",Dock=DockStyle.Fill,Font=AppTypography.Create(19,true),ForeColor=GradientTheme.Accent,TextAlign=ContentAlignment.MiddleLeft};
            root.Controls.Add(bigCountdown,0,2);
            status.Text="Активирована: "+DateTimeOffset.Parse(Current.activatedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm")+"\nДействует до: "+end.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            Timer countdownTimer=new Timer{Interval=1000};
            // Clamps negative time to zero. For example, 2 days 3 h 4 min 5 s left shows as "2 д.
            // 03:04:05". Reaching zero switches the message and stops the timer.
            Action updateCountdown=delegate
            {
                TimeSpan left=end-DateTimeOffset.UtcNow;
                if(left<=TimeSpan.Zero) left=TimeSpan.Zero;
                bigCountdown.Text=string.Format("{0} д. {1:00}:{2:00}:{3:00}",left.Days,left.Hours,left.Minutes,left.Seconds);
                info.Text=left>TimeSpan.Zero?"До окончания подписки":"Срок подписки истёк";
                if(left==TimeSpan.Zero) countdownTimer.Stop();
            };
            countdownTimer.Tick+=delegate{updateCountdown();};
            // The timer is not a component of the form, so it is disposed explicitly with the
            // form.
            form.Disposed+=delegate{countdownTimer.Dispose();};
            updateCountdown();
            // Started only when time remains; an expired licence shows zero without ticking.
            if(end>DateTimeOffset.UtcNow) countdownTimer.Start();
        }
        Button action=new Button{Text=activation?"Активировать":"Закрыть",Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(31,123,133),ForeColor=Color.White,Font=AppTypography.Create(12,true),Margin=new Padding(0,8,0,0)};
        action.FlatAppearance.BorderSize=0;action.FlatAppearance.MouseOverBackColor=Color.FromArgb(39,145,153);action.FlatAppearance.MouseDownBackColor=Color.FromArgb(25,101,111);
        action.Click+=async delegate
        {
            if(!activation){form.Close();return;}
            // Checks the format before any network call: the prefix then five groups of eight hex
            // digits.
            if(!Regex.IsMatch(key.Text.Trim(),"^WAVELY-(?:[A-F0-9]{8}-){4}[A-F0-9]{8}$",RegexOptions.IgnoreCase)) {info.Text="Проверьте формат ключа WAVELY-.";return;}
            action.Enabled=false;key.Enabled=false;info.Text="Проверка ключа...";
            // The form may be closed during the await, so it is checked before use.
            // DialogResult.OK tells the caller that activation succeeded.
            try{await Activate(key.Text);if(!form.IsDisposed){form.DialogResult=DialogResult.OK;form.Close();}}
            catch(Exception ex){if(!form.IsDisposed){info.Text=ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException ? "Не удалось связаться с сервисом активации." : ex.Message;action.Enabled=true;key.Enabled=true;}}
        };
        root.Controls.Add(action,0,5);
        // The dates label belongs only to info mode.
        if(!activation) root.Controls.Add(status,0,4); else status.Dispose();
        root.Controls.Add(info,0,1);
        root.Controls.Add(hero,0,0);
        if(activation)
        {
            root.Controls.Add(key,0,2);
            Label hint=new Label{Text="Ключ вида WAVELY-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX",Dock=DockStyle.Fill,Font=AppTypography.Create(8),ForeColor=GradientTheme.Muted,TextAlign=ContentAlignment.MiddleCenter};
            root.Controls.Add(hint,0,3);
            LinkLabel telegram=new LinkLabel{Text="Открыть @SampleLicenseBot в Telegram",Dock=DockStyle.Fill,LinkColor=GradientTheme.Accent,VisitedLinkColor=GradientTheme.Accent,TextAlign=ContentAlignment.MiddleCenter};
            // When no browser can be started, the message tells the user to open the bot by hand.
            telegram.LinkClicked+=delegate{try{Process.Start(new ProcessStartInfo("https://t.me/SampleLicenseBot"){UseShellExecute=true});}catch(Exception){info.Text="Откройте @SampleLicenseBot в Telegram и скопируйте выданный ключ.";}};
            root.Controls.Add(telegram,0,4);
        }
        else
        {
            key.Dispose();
        }
        form.Controls.Add(root);form.AcceptButton=action;
        return form;
    }
        /// <summary>
        /// Re-activates when the renewal file exists, unless a version 2 lease is more than 12
        /// hours ahead or already equals the expiry. For example, a lease ending in 6 hours with
        /// expiry in 10 days triggers renewal, and a version 1 licence always does. Any failure is
        /// swallowed, so Current keeps its previous value.
        /// </summary>
        public static async System.Threading.Tasks.Task Refresh()
        {
            try
            {
                DateTimeOffset lease, expires;
                if (File.Exists(Path.Combine(Folder, RenewalKeyFile)) && !(Current!=null && Current.version==2 && DateTimeOffset.TryParse(Current.leaseUntil,out lease) && (lease>DateTimeOffset.UtcNow.AddHours(12) || DateTimeOffset.TryParse(Current.expiresAt,out expires) && lease==expires))) await Activate(Read(RenewalKeyFile)).ConfigureAwait(false);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// A failed status turns the JSON error message into the exception text. A body that does
        /// not parse becomes a "service unavailable" message.
        /// </summary>
        public static async System.Threading.Tasks.Task Activate(string key)
        {
            using (HttpClient http=new HttpClient())
            {
                http.Timeout=TimeSpan.FromSeconds(25); http.DefaultRequestHeaders.UserAgent.ParseAdd("Wavely/1.0");
                HttpResponseMessage response=await http.PostAsync(new Uri(Environment.GetEnvironmentVariable("WAVELY_ACTIVATION_URL") ?? "https://license.example/activate"),new StringContent(Json.Serialize(new {key=key,machineId=MachineId()}),Encoding.UTF8,"application/json")).ConfigureAwait(false);
                string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if(!response.IsSuccessStatusCode) {LicenseError error;try{error=Json.Deserialize<LicenseError>(text);}catch(Exception){throw new Exception("Сервис активации временно недоступен.");}throw new Exception(error!=null && !string.IsNullOrEmpty(error.message)?error.message:"Ключ не активирован.");}
                // The reply is validated before saving, so a rejected reply never overwrites the
                // stored licence. Current is assigned last, after the files are written.
                LicensePayload p=Validate(text);Save(RenewalKeyFile,key);Save(LicenseFile,text);Save(ClockFile,DateTimeOffset.UtcNow.ToString("O"));Current=p;
            }
        }
    }

    /// <summary>
    /// Marshalled inline as 25 floats, the 5×5 colour matrix layout that the Magnification API
    /// uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorMatrix { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public float[] Values; }

    /// <summary>
    /// Magnification API imports. MagInitialize must succeed before the full-screen effect calls,
    /// and MagUninitialize releases it. With SetLastError set, Marshal.GetLastWin32Error gives the
    /// cause after a false return.
    /// </summary>
    internal static class Native
    {
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagInitialize();
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagUninitialize();
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagGetFullscreenColorEffect(ref ColorMatrix matrix);
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagSetFullscreenColorEffect(ref ColorMatrix matrix);
    }
}
