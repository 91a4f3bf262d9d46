/*
 * Tests account storage: ClassicState exposes accounts under the legacy userList key on top of
 * LocalState, which writes state.json in a profile folder and migrates a legacy.json on first
 * load. Each test gets its own temporary profile, which Dispose removes. Tests reload through
 * fresh instances to prove what was written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraraVex;
using Xunit;

public class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so the Guid gives every test an empty profile folder
    /// of its own.
    /// </summary>
    private readonly string profile = Path.Combine(Path.GetTempPath(), "braravex-accounts-" + Guid.NewGuid().ToString("N"));
    private string Legacy { get { return Path.Combine(profile, "legacy.json"); } }

    public void Dispose() { if (Directory.Exists(profile)) Directory.Delete(profile, true); }

    private static Dictionary<string, object> Row(string id, string name, string password)
    {
        // An entry in the legacy userList shape; time carries the account id, and an empty id asks
        // for a new account.
        return new Dictionary<string, object> { { "time", id }, { "account", name }, { "password", password }, { "channel", "steam" }, { "beizhu", "main" }, { "avatar", "" } };
    }

    [Fact]
    public void UserListIsStoredEncryptedAndEditedThroughClassicState()
    {
        var classic = new ClassicState(new LocalState(profile, Legacy), Legacy);
        // The padded name comes back trimmed as alice.
        classic.Set("userList", new object[] { Row("", " alice ", "s3cret pass") });
        var state = File.ReadAllText(Path.Combine(profile, "state.json"));
        Assert.DoesNotContain("s3cret", state);

        // A fresh load, as at the next start, reads the same account back.
        var reloaded = new ClassicState(new LocalState(profile, Legacy), Legacy);
        var row = (IDictionary<string, object>)((object[])reloaded.Get("userList")).Single();
        Assert.Equal("alice", row["account"]);
        Assert.Equal("s3cret pass", row["password"]);
        Assert.Equal("steam", row["channel"]);

        var id = (string)row["time"];
        // Resending the same id with an empty password edits that account and keeps its stored
        // password.
        reloaded.Set("userList", new object[] { Row(id, "alice", "") });
        row = (IDictionary<string, object>)((object[])reloaded.Get("userList")).Single();
        Assert.Equal(id, row["time"]);
        Assert.Equal("s3cret pass", row["password"]);

        // One bad name in the batch rejects all of it; the next line checks that bob was not added
        // either.
        Assert.Throws<ArgumentException>(() => reloaded.Set("userList", new object[] { Row("", "bob", "pw"), Row("", "bad\nname", "pw") }));
        Assert.Equal("alice", ((IDictionary<string, object>)((object[])reloaded.Get("userList")).Single())["account"]);
    }

    [Fact]
    public void StoreUpdatesByIdAndFindRejectsUnknownIds()
    {
        var state = new LocalState(profile, Legacy);
        var stored = state.Store(new Dictionary<string, object> { { "name", "carol" }, { "password", "one" }, { "channel", "official" } });
        // Passing stored.id updates the same object rather than adding one; the empty password
        // again keeps one, checked through a fresh load.
        var edited = state.Store(new Dictionary<string, object> { { "id", stored.id }, { "name", "carol2" }, { "password", "" }, { "channel", "steam" }, { "steamMode", false } });
        Assert.Same(stored, edited);
        Assert.Equal("one", LocalState.Password(new LocalState(profile, Legacy).Find(stored.id)));
        Assert.False(edited.steamMode);
        Assert.Throws<InvalidOperationException>(() => state.Find("missing"));
        Assert.Throws<ArgumentException>(() => state.Store(new Dictionary<string, object> { { "name", " " }, { "password", "x" } }));
    }

    [Fact]
    public void LegacyConfigMigratesAndCountsUndecryptablePasswords()
    {
        Directory.CreateDirectory(profile);
        var legacy = "{\"gamePath\":{\"wizPath\":\"/games/w101\",\"pirPath\":\"\"},\"userList\":[" +
            "{\"account\":\"dave\",\"password\":\"" + LocalState.Protect("pw") + "\",\"channel\":\"official\",\"beizhu\":\"\",\"avatar\":\"\",\"steamMode\":false}," +
            "{\"account\":\"erin\",\"password\":\"" + Convert.ToBase64String(new byte[48]) + "\",\"channel\":\"steam\"}]}";
        File.WriteAllText(Legacy, legacy);
        var state = new LocalState(profile, Legacy);
        Assert.Equal(1, state.PendingPasswordRepair);
        Assert.Equal(new[] { "dave", "erin" }, state.Settings.accounts.Select(account => account.name));
        Assert.Equal("pw", LocalState.Password(state.Settings.accounts[0]));
        Assert.Equal("/games/w101", state.Settings.wizardRoot);
        // Migration reads legacy.json but leaves it unchanged, and a second load still reports the
        // repair.
        Assert.Equal(legacy, File.ReadAllText(Legacy));
        Assert.Equal(1, new LocalState(profile, Legacy).PendingPasswordRepair);
    }
}
