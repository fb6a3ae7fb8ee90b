/*
 * Loads the 64-bit NVIDIA driver library, resolves each NVAPI function by numeric ID through
 * nvapi_QueryInterface, and creates a session. Change writes a timestamped file to the
 * NvidiaBackups folder and finds the game's profile by executable name or by profile name. In
 * apply mode it writes each pair from two parallel arrays; in restore mode it calls the
 * per-setting restore function for each ID. It then makes a final session call. Check turns any
 * nonzero status that is not handled inline into an exception carrying the driver's error text.
 * The finally chain tears down in reverse order (session, then initialisation, then the library),
 * and each step runs even if an earlier one throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace ScreenTone {
    internal static class PotatoDriver {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr module);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Simple();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateSession(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SessionCall(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int SaveFile(IntPtr session, string path);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int FindProfile(IntPtr session, string name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int FindApplication(IntPtr session, string name, out IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateProfile(IntPtr session, IntPtr data, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int BufferCall(IntPtr session, IntPtr profile, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ErrorMessage(int status, StringBuilder text);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RestoreSetting(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Query(uint id);

        /// <summary>
        /// ids and values are parallel arrays: values[i] is written for ids[i], so both must keep
        /// the same length (21) and the same order.
        /// </summary>
        private static readonly uint[] ids = {
            7573135, 8703344, 9963648, 11250451, 11250466, 13510289,
            14502139, 14502140, 14502141, 14502142, 14502143, 15151633,
            270426537, 272354485, 279951208, 282364549, 283385331, 283385333,
            283385345, 283385350, 541081465
        };
        private static readonly uint[] values = {
            48, 1, 0, 50, 50, 20, 0, 0, 50, 100, 100, 1, 0, 0, 3, 8, 0, 0, 1, 0, 48
        };
        /// <summary>
        /// Wraps the function found for an ID as delegate type T. The chosen T must match the
        /// native signature, because the marshaler cannot verify it.
        /// </summary>
        private static T Function<T>(Query query, uint id) where T : class {
            IntPtr pointer = query(id);
            if (pointer == IntPtr.Zero) throw new InvalidOperationException(
                "Драйвер не поддерживает необходимую функцию NVAPI.");
            return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }
        /// <summary>
        /// Zero means success. Any other status makes the error-text function fill a 64-character
        /// buffer, and the exception message combines that text with the raw status. Status -137
        /// also adds a hint to run as administrator.
        /// </summary>
        private static void Check(Query query, int status) {
            if (status == 0) return;
            StringBuilder text = new StringBuilder(64);
            Function<ErrorMessage>(query, 0x6C2D048C)(status, text);
            throw new InvalidOperationException(text + " (NVAPI " + status + ")." +
                (status == -137 ? " Запустите приложение от имени администратора." : ""));
        }
        /// <summary>
        /// Returns a zeroed native block whose first int holds the version word; for size 0x3008
        /// that word is 0x3008 | 0x10000 = 0x13008. An optional name is written as null-terminated
        /// UTF-16 at offset 8 in 0x3008-byte blocks and at offset 4 in other sizes. The caller must
        /// release the block with FreeHGlobal.
        /// </summary>
        private static IntPtr Buffer(int size, string name) {
            IntPtr pointer = Marshal.AllocHGlobal(size);
            // AllocHGlobal does not clear memory, so a zero array is copied over the whole block.
            Marshal.Copy(new byte[size], 0, pointer, size);
            // NVAPI's version macro: sizeof(structure) | (version << 16).
            Marshal.WriteInt32(pointer, size | 0x10000);
            if (name != null) {
                byte[] bytes = Encoding.Unicode.GetBytes(name + "\0");
                Marshal.Copy(bytes, 0, IntPtr.Add(pointer, size == 0x3008 ? 8 : 4), bytes.Length);
            }
            return pointer;
        }

        /// <summary>
        /// With restore true, a missing profile makes the method return early without changing
        /// anything. With restore false, the profile is created when needed and the preset is
        /// written. beforeSave runs only after every setting call has succeeded and just before the
        /// final session call, so an exception from it skips that call. Returns a report, or a
        /// message when no setting was accepted.
        /// </summary>
        public static string Change(bool restore, Action beforeSave = null) {
            IntPtr driver = LoadLibraryEx("nvapi64.dll", IntPtr.Zero, 0x00000800);
            if (driver == IntPtr.Zero) throw new InvalidOperationException(
                "Не найден 64-битный драйвер NVIDIA.");
            IntPtr session = IntPtr.Zero;
            Query query = null;
            // Set only after the init call succeeds, so the finally block runs the matching
            // shutdown call only in that case.
            bool initialised = false;
            try {
                IntPtr pointer = GetProcAddress(driver, "nvapi_QueryInterface");
                if (pointer == IntPtr.Zero) throw new InvalidOperationException(
                    "Не найден интерфейс NVAPI.");
                query = (Query)Marshal.GetDelegateForFunctionPointer(pointer, typeof(Query));
                Check(query, Function<Simple>(query, 0x0150E828)());
                initialised = true;
                Check(query, Function<CreateSession>(query, 0x0694D52E)(out session));
                Check(query, Function<SessionCall>(query, 0x375DBD6B)(session));
                string backupDirectory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "ScreenTone", "NvidiaBackups");
                Directory.CreateDirectory(backupDirectory);
                // The millisecond timestamp in the file name keeps each run's file separate
                // instead of overwriting an earlier one.
                Check(query, Function<SaveFile>(query, 0x2BE25DF8)(session, Path.Combine(
                    backupDirectory, "before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt")));
                IntPtr profile;
                // One 0x3008-byte block carrying the executable name serves both the lookup and,
                // when needed, the attach call; the inner finally frees it on every path,
                // including the early return.
                IntPtr app = Buffer(0x3008, "rob run.exe");
                try {
                    int status = Function<FindApplication>(query, 0xEEE566B2)(
                        session, "rob run.exe", out profile, app);
                    // -166 is not treated as an error here: it sends the code to a lookup by
                    // profile name. Any other nonzero status throws.
                    if (status != 0 && status != -166) Check(query, status);
                    if (status == -166) {
                        status = Function<FindProfile>(query, 0x7E4A9A0B)(session, "ROB RUN", out profile);
                        if (status != 0 && status != -163) Check(query, status);
                        // -163 from the name lookup means there is no profile. Restore mode
                        // returns, with both finally blocks still freeing the buffer and tearing
                        // down, while apply mode creates the profile.
                        if (status == -163) {
                            if (restore) return "Профиль ROB RUN отсутствует. Сбрасывать нечего.";
                            IntPtr profileData = Buffer(0x1014, "ROB RUN");
                            try { Check(query, Function<CreateProfile>(query, 0xCC176068)(
                                session, profileData, out profile)); }
                            finally { Marshal.FreeHGlobal(profileData); }
                        }
                        // Only apply mode attaches the executable, to the profile found by name or
                        // just created.
                        if (!restore)
                            Check(query, Function<BufferCall>(query, 0x4347A9DE)(session, profile, app));
                    }
                } finally { Marshal.FreeHGlobal(app); }
                List<string> unavailable = new List<string>();
                int applied = 0;
                // A setting the driver answers with -160 is recorded by hex ID and skipped rather
                // than failing the run. Any other nonzero status throws, which aborts before the
                // final session call.
                for (int i = 0; i < ids.Length; i++) {
                    if (restore) {
                        int settingStatus = Function<RestoreSetting>(query, 0x53F0381E)(
                            session, profile, ids[i]);
                        if (settingStatus == -160)
                            unavailable.Add("0x" + ids[i].ToString("X8"));
                        else {
                            Check(query, settingStatus);
                            applied++;
                        }
                    } else {
                        IntPtr value = Buffer(0x3020, null);
                        try {
                            // The setting ID goes at offset 0x1004 and its value at offset 0x201C
                            // of the 0x3020-byte block; casting uint to int for WriteInt32 keeps
                            // the bits unchanged.
                            Marshal.WriteInt32(value, 0x1004, (int)ids[i]);
                            Marshal.WriteInt32(value, 0x201C, (int)values[i]);
                            int settingStatus = Function<BufferCall>(query, 0x577DD202)(
                                session, profile, value);
                            if (settingStatus == -160)
                                unavailable.Add("0x" + ids[i].ToString("X8"));
                            else {
                                Check(query, settingStatus);
                                applied++;
                            }
                        } finally { Marshal.FreeHGlobal(value); }
                    }
                }
                // When every ID came back -160, the method returns before the final session call
                // and lists all 21 IDs.
                if (applied == 0)
                    return "Изменения не сохранены: драйвер не нашёл параметры пресета. ID: " +
                        string.Join(", ", unavailable.ToArray());
                if (beforeSave != null) beforeSave();
                Check(query, Function<SessionCall>(query, 0xFCBC7E14)(session));
                return (restore ? "Сброшено" : "Применено") + " параметров ROB RUN: " +
                    applied + " из " + ids.Length + ". Перезапустите игру.";
            } finally {
                // The nested finally blocks make each teardown step run even when the one before
                // it throws. Session teardown happens only if a session was created, and the
                // library is freed last.
                try { if (session != IntPtr.Zero) Function<SessionCall>(query, 0xDAD9CFF8)(session); }
                finally { try { if (initialised) Function<Simple>(query, 0xD22BDD7E)(); }
                finally { FreeLibrary(driver); } }
            }
        }
    }
}
