/*
 * Covers rules that sit around the game folder and the local profile: finding the game through
 * Steam's library list and app manifest, accepting patch marker files only directly inside the
 * chosen GameData folder, importing an older settings file into LocalState through ClassicState,
 * and how PresenceDisplay decides which player count to show. Each test works inside its own
 * temporary folder, which Dispose removes if it was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraraVex;
using Xunit;

public class RulesTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "braravex-rules-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Writes text at a path relative to the test folder, creating parent folders first, and
    /// returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SteamLibraryFindsTheGameOnlyWhereTheManifestAndClientAre()
    {
        string steam = Path.Combine(folder, "steam"), library = Path.Combine(folder, "library");
        // The expected result lies in the second library, the only one listing app 799960 and the
        // only one holding both its manifest and the client executable.
        Write("steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n // \"9\" { \"path\" \"/nowhere\" }\n \"0\" { \"path\" \"" + steam +
            "\" \"apps\" { \"228980\" \"1\" } }\n \"1\" { \"path\" \"" + library + "\" \"apps\" { \"799960\" \"1\" } }\n}\n");
        var manifest = Write("library/steamapps/appmanifest_799960.acf", "\"AppState\" { \"appid\" \"799960\" \"installdir\" \"Wizard101\" }");
        Write("library/steamapps/common/Wizard101/Bin/WizardGraphicalClient.exe", "");
        Assert.Equal(Path.Combine(library, "steamapps", "common", "Wizard101"), SteamLibrary.FindWizard(steam));

        // installdir must be one plain folder name below steamapps/common.
        File.WriteAllText(manifest, "\"AppState\" { \"appid\" \"799960\" \"installdir\" \"..\" }");
        Assert.Throws<DirectoryNotFoundException>(() => SteamLibrary.FindWizard(steam));
    }

    [Fact]
    public void PatchFilesMustSitDirectlyInTheChosenGameData()
    {
        // The legacy file does not exist and the game folder is never created, so the accepted
        // case below does not depend on files being present.
        var state = new LocalState(Path.Combine(folder, "profile"), Path.Combine(folder, "none.json"));
        state.Settings.wizardRoot = Path.Combine(folder, "game");
        var classic = new ClassicState(state, Path.Combine(folder, "none.json"));
        var data = Path.Combine(folder, "game", "Data", "GameData");
        const string marker = "^version_zh_cn_[cdrg]$";
        Assert.Equal(Path.Combine(data, "version_zh_cn_c"), classic.PatchFile(Path.Combine(data, "version_zh_cn_c"), marker));
        // Rejected in turn: a path climbing out of GameData, one in a subfolder, a name that
        // misses the pattern and a bare relative name.
        foreach (var path in new[] { Path.Combine(data, "..", "version_zh_cn_c"), Path.Combine(data, "sub", "version_zh_cn_c"), Path.Combine(data, "other.txt"), "version_zh_cn_c" })
            Assert.Throws<ArgumentException>(() => classic.PatchFile(path, marker));
    }

    [Fact]
    public void ImportMatchesAccountsByNameAndAppliesSettings()
    {
        var legacy = Path.Combine(folder, "none.json");
        var state = new LocalState(Path.Combine(folder, "profile"), legacy);
        var classic = new ClassicState(state, legacy);
        var kept = state.Store(new Dictionary<string, object> { { "name", "Alice" }, { "password", "pw" } });
        var other = state.Store(new Dictionary<string, object> { { "name", "bob" }, { "password", "pw2" } });
        // Both imported entries carry bob's id as time, and alice differs from Alice only in case;
        // the asserts show that matching goes by name, the empty imported password keeps the
        // stored one, and bob's id is gone afterwards.
        var file = Write("import.json", "{\"offlineMode\":true,\"safeString\":\"x\",\"userList\":[{\"time\":\"" + other.id +
            "\",\"account\":\"alice\",\"password\":\"\",\"channel\":\"official\"},{\"time\":\"" + other.id + "\",\"account\":\"carol\",\"password\":\"c\"}]}");
        classic.Import(file);
        Assert.Equal(new[] { kept.id }, state.Settings.accounts.Where(account => account.name == "alice").Select(account => account.id));
        Assert.Equal("pw", LocalState.Password(state.Settings.accounts[0]));
        Assert.DoesNotContain(state.Settings.accounts, account => account.id == other.id);
        // The imported offlineMode flag is applied to the classic state.
        Assert.True(classic.IsOffline);
        // An unsupported interface language is refused rather than stored.
        Assert.Throws<ArgumentException>(() => classic.Set("uiLanguage", "fr"));
    }

    [Fact]
    public void PresenceShowsRisesAtOnceAndDropsOnlyWhenConfirmed()
    {
        var shown = new List<int?>();
        using (var display = new PresenceDisplay(shown.Add))
        {
            display.Sample(10);
            // A lower sample right after a higher one is held back, so Current stays 10.
            display.Sample(7);
            Assert.Equal(10, display.Current);
            display.Sample(10);
            display.Sample(7);
            // Only after Confirm is the later 7 shown; the list then ends with null.
            display.Confirm();
            display.Sample(null);
        }
        Assert.Equal(new int?[] { 10, 7, null }, shown);
    }
}
