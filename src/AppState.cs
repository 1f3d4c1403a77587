/*
 * Holds this device's settings and the signed-in session's state in static fields, and keeps the
 * settings as JSON files in a folder under the user's local application data. Load reads
 * device.json, pulls out-of-range values back to defaults and decrypts the saved passwords in
 * memory. SaveDevice writes a copy whose passwords are re-encrypted, so after Load the Device
 * object carries plain text while the file carries protected text. RememberLogin and
 * FindSavedLogin keep a most-recent-first list of logins. Read, Write and Log are shared file
 * helpers that work by file name inside Dir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DalriBex.Catering
{
    /// <summary>
    /// One row in the login screen's username list, with the password kept alongside it.
    /// </summary>
    public sealed class SavedLogin
    {
        public string Username = "";
        public string Password = "";
    }

    /// <summary>
    /// Serialized to device.json as public fields. Newtonsoft builds the object with this
    /// constructor and then sets only the fields found in the file, so these initial values are the
    /// defaults for anything missing.
    /// </summary>
    sealed class DeviceConfig
    {
        public string BaseUrl = "https://admin.example/";
        public string Language = "";
        /// <summary>
        /// Load uses this to seed SavedLogins when that list is empty.
        /// </summary>
        public string LastUsername = "";
        /// <summary>
        /// Newest first and capped at twelve by RememberLogin. Passwords are plain in memory and
        /// carry the protected prefix on disk.
        /// </summary>
        public List<SavedLogin> SavedLogins = new List<SavedLogin>();

        /// <summary>0.8–1.6. Whole-UI zoom.</summary>
        public float UiScale = 1f;
        public bool FullScreen = true;

        // Printing
        public string ReceiptPrinter = "";
        public string KitchenPrinter = "";
        /// <summary>58 or 80.</summary>
        public int PaperWidth = 80;
        public bool AutoPrintReceipt = true;

        // Scale
        public string ScalePort = "";
        public int ScaleBaud = 9600;
        /// <summary>Hex poll command; may stay blank.</summary>
        public string ScalePoll = "";

        // Menu
        public int MenuColumns = 4;
        public bool ShowDishImages = true;

        public bool PrintKitchenTicket = false;
        public bool SkipServerKitchenPrint = false;

        public long ShopId = 0;
    }

    static class AppState
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlreTia");

        /// <summary>
        /// Load replaces this object wholesale, so references taken before Load go stale.
        /// </summary>
        public static DeviceConfig Device = new DeviceConfig();
        public static UserInfo User;
        public static Regional Regional = new Regional();
        public static List<ShopInfo> Shops = new List<ShopInfo>();
        public static ShopInfo Shop;

        /// <summary>
        /// Marks a stored password as encrypted. A value without this prefix is handed back
        /// unchanged by UnprotectPassword.
        /// </summary>
        const string ProtectedPasswordPrefix = "dpapi:";

        public static bool LogoutRequested;
        /// <summary>Global zoom applied to every font, row and control when forms are built.</summary>
        public static float UiScale = 1f;

        public static void Load()
        {
            Directory.CreateDirectory(Dir);
            // Read returns null both when the file is absent and when it cannot be parsed, and in
            // either case all defaults apply.
            Device = Read<DeviceConfig>("device.json") ?? new DeviceConfig();
            // The bounds themselves are kept. For example, 1.6 stays, while 2.0 or 0.5 becomes 1.
            if (Device.UiScale < 0.8f || Device.UiScale > 1.6f) { Device.UiScale = 1f; }
            if (Device.PaperWidth != 58) { Device.PaperWidth = 80; }
            if (Device.MenuColumns < 3 || Device.MenuColumns > 6) { Device.MenuColumns = 4; }
            UiScale = Device.UiScale;
            if (string.IsNullOrWhiteSpace(Device.BaseUrl)) { Device.BaseUrl = "https://admin.example/"; }
            if (Device.SavedLogins == null) { Device.SavedLogins = new List<SavedLogin>(); }
            foreach (SavedLogin entry in Device.SavedLogins)
            {
                // Null entries are skipped. A password that fails to decrypt comes back as an
                // empty string, not an exception.
                if (entry != null) { entry.Password = UnprotectPassword(entry.Password); }
            }
            // Entries saved before the list existed only carry the last username.
            if (Device.SavedLogins.Count == 0 && !string.IsNullOrWhiteSpace(Device.LastUsername))
            {
                // The seeded entry has no password.
                Device.SavedLogins.Add(new SavedLogin { Username = Device.LastUsername.Trim() });
            }
        }

        public static void SaveDevice()
        {
            // Serializing and deserializing makes a deep copy, so encrypting the copy's passwords
            // leaves the plain-text passwords in Device untouched.
            DeviceConfig stored = JsonConvert.DeserializeObject<DeviceConfig>(JsonConvert.SerializeObject(Device));
            if (stored.SavedLogins != null)
            {
                foreach (SavedLogin entry in stored.SavedLogins)
                {
                    if (entry != null) { entry.Password = ProtectPassword(entry.Password); }
                }
            }
            Write("device.json", stored);
        }

        /// <summary>
        /// Null or empty gives "" with no prefix. Otherwise the UTF-8 bytes are encrypted with
        /// Windows data protection for the current user and stored as prefix plus Base64.
        /// </summary>
        static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) { return ""; }
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return ProtectedPasswordPrefix + Convert.ToBase64String(data);
        }

        /// <summary>
        /// Three outcomes: empty input gives "", a value without the prefix is returned as is, and
        /// a prefixed value is Base64-decoded and decrypted.
        /// </summary>
        static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored)) { return ""; }
            if (!stored.StartsWith(ProtectedPasswordPrefix, StringComparison.Ordinal)) { return stored; }
            try
            {
                byte[] data = Convert.FromBase64String(stored.Substring(ProtectedPasswordPrefix.Length));
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }

        /// <summary>The saved login for this username, including its password when one was kept, or null.</summary>
        public static SavedLogin FindSavedLogin(string username)
        {
            if (string.IsNullOrWhiteSpace(username) || Device.SavedLogins == null) { return null; }
            // Matching is on the trimmed name, case-insensitive, and the first match wins.
            string wanted = username.Trim();
            foreach (SavedLogin entry in Device.SavedLogins)
            {
                if (string.Equals(entry.Username, wanted, StringComparison.OrdinalIgnoreCase)) { return entry; }
            }
            return null;
        }

        /// <summary>
        /// Puts this username, with its password, at the top of the saved list so the login
        /// screen lists it next time. At most twelve entries are kept.
        /// </summary>
        public static void RememberLogin(string username, string password)
        {
            // A blank username changes nothing.
            if (string.IsNullOrWhiteSpace(username)) { return; }
            username = username.Trim();
            if (Device.SavedLogins == null) { Device.SavedLogins = new List<SavedLogin>(); }

            SavedLogin existing = null;
            foreach (SavedLogin entry in Device.SavedLogins)
            {
                if (string.Equals(entry.Username, username, StringComparison.OrdinalIgnoreCase)) { existing = entry; break; }
            }
            // Removing the old entry means names that differ only in case are stored once.
            // Remembering "Ana" and then "ana" leaves one entry, "ana", at the top.
            if (existing != null) { Device.SavedLogins.Remove(existing); }
            // Drops entries from the end, the oldest, until eleven remain. With twelve stored and
            // a new name, one is dropped and the insert brings the count back to twelve.
            while (Device.SavedLogins.Count >= 12) { Device.SavedLogins.RemoveAt(Device.SavedLogins.Count - 1); }
            Device.SavedLogins.Insert(0, new SavedLogin { Username = username, Password = password ?? "" });
            // The list changes only in memory, and SaveDevice must be called to write it.
            Device.LastUsername = username;
        }

        /// <summary>
        /// Returns null for a missing file. A parse failure is logged and also gives null, so
        /// callers fall back to defaults.
        /// </summary>
        public static T Read<T>(string name) where T : class
        {
            string path = Path.Combine(Dir, name);
            if (!File.Exists(path)) { return null; }
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
            catch (Exception ex) { Log(name + " unreadable, defaults used: " + ex.Message); return null; }
        }

        public static void Write(string name, object value)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            // The JSON goes to a temporary file first and then replaces the target. An interrupted
            // write leaves the previous file in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented));
            if (File.Exists(path)) { File.Replace(tmp, path, null); }
            else { File.Move(tmp, path); }
        }

        /// <summary>
        /// All failures are swallowed, so logging never throws into the caller.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "pos.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
