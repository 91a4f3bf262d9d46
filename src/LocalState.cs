using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraraVex
{
    internal sealed class Account
    {
        public string id { get; set; }
        public string name { get; set; }
        public string channel { get; set; }
        public string note { get; set; }
        public string portrait { get; set; }
        public bool steamMode { get; set; }
        public string passwordDpapi { get; set; }
    }

    /// <summary>
    /// The launcher's own state in <c>state.json</c> of the profile folder: game roots and saved
    /// accounts, whose passwords are kept only as DPAPI values of the current Windows user.
    /// </summary>
    internal sealed class LocalState
    {
        internal sealed class Values
        {
            public string wizardRoot { get; set; }
            public string pirateRoot { get; set; }
            public List<Account> accounts { get; set; } = new List<Account>();
        }

        private readonly string path;

        public LocalState(string directory, string legacyConfig)
        {
            DirectoryPath = Path.GetFullPath(directory);
            Directory.CreateDirectory(DirectoryPath);
            path = Path.Combine(DirectoryPath, "state.json");
            if (File.Exists(path)) Settings = Common.Json().Deserialize<Values>(File.ReadAllText(path, Common.Utf8)) ?? new Values();
            else if (File.Exists(legacyConfig)) { Settings = Migrate(legacyConfig); Save(); }
            else Settings = new Values();
            if (Settings.accounts == null) Settings.accounts = new List<Account>();
            // Passwords of another Windows user or machine stay stored as they are; the window
            // asks the user to enter them again.
            PendingPasswordRepair = Settings.accounts.Count(account =>
            {
                try { Password(account); return false; } catch (InvalidOperationException) { return true; }
            });
        }

        public string DirectoryPath { get; private set; }
        public Values Settings { get; private set; }
        public int PendingPasswordRepair { get; private set; }

        /// <summary>
        /// Takes the accounts and game folders of the old launcher's config.json. Its passwords are
        /// DPAPI values of the old launcher and are kept unchanged; the legacy file is only read.
        /// </summary>
        private static Values Migrate(string legacyConfig)
        {
            var legacy = Common.Object(Common.Json().DeserializeObject(File.ReadAllText(legacyConfig, Common.Utf8)));
            var paths = Common.Object(Common.Get(legacy, "gamePath"));
            return new Values
            {
                wizardRoot = Common.Text(paths, "wizPath"), pirateRoot = Common.Text(paths, "pirPath"),
                accounts = Common.Rows(Common.Get(legacy, "userList")).Select(Common.Object).Select(row => new Account
                {
                    id = Guid.NewGuid().ToString("N"), name = Common.Text(row, "account").Trim(),
                    channel = Common.Text(row, "channel") == "steam" ? "steam" : "official", note = Common.Text(row, "beizhu"),
                    portrait = Common.Text(row, "avatar"), steamMode = !object.Equals(Common.Get(row, "steamMode"), false),
                    passwordDpapi = Common.Text(row, "password")
                }).Where(account => account.name.Length > 0).ToList()
            };
        }

        public void Save()
        {
            Common.WriteJson(path, Settings);
        }

        public Account Find(string id)
        {
            var account = Settings.accounts.FirstOrDefault(row => row.id == id);
            if (account == null) throw new InvalidOperationException(UiLocale.Text("找不到这个账号，请刷新账号列表。"));
            return account;
        }

        /// <summary>
        /// Adds or updates one account from a draft of the page or the recovery login, by the rules
        /// of ClassicState.Set for userList rows. An empty password keeps the stored one.
        /// </summary>
        public Account Store(IDictionary<string, object> draft)
        {
            var name = Common.Text(draft, "name").Trim();
            if (name.Length == 0 || name.Length > 256 || name.Any(char.IsControl)) throw new ArgumentException(UiLocale.Text("账号格式无效。"));
            var plain = Common.Text(draft, "password");
            if (plain.Length > 1024 || plain.Any(char.IsControl)) throw new ArgumentException(UiLocale.Text("密码格式无效。"));
            var id = Common.Text(draft, "id");
            var account = Settings.accounts.FirstOrDefault(row => id.Length > 0 && row.id == id);
            if (account == null) Settings.accounts.Add(account = new Account { id = Guid.NewGuid().ToString("N"), passwordDpapi = "" });
            account.name = name;
            account.channel = Common.Text(draft, "channel") == "steam" ? "steam" : "official";
            account.note = Common.Text(draft, "note");
            account.portrait = Common.Text(draft, "portrait");
            account.steamMode = !object.Equals(Common.Get(draft, "steamMode"), false);
            if (plain.Length > 0) account.passwordDpapi = Protect(plain);
            Save();
            return account;
        }

        public static string Protect(string plain)
        {
            return plain.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        public static string Password(Account account)
        {
            var stored = account.passwordDpapi ?? "";
            if (stored.Length == 0) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch (Exception error) when (error is CryptographicException || error is FormatException)
            {
                throw new InvalidOperationException(UiLocale.Text("已保存的密码无法在当前 Windows 账号下解密，请重新输入密码。"), error);
            }
        }
    }
}
