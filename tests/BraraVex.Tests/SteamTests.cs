using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using BraraVex;
using Xunit;

// Start through Steam on a copy of the Steam folder stand-in (stubs/steam), whose game is the game folder stand-in.
public sealed class SteamTests : IDisposable
{
    private readonly string temporary = Path.Combine(Path.GetTempPath(), "braravex-steam-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { Directory.Delete(temporary, true); }

    [Fact]
    public async Task StartThroughSteamPutsEnglishBackAndRunsSteamWhereNoProgramOpensTheLink()
    {
        string steam = Path.Combine(temporary, "steam");
        LoginTests.Copy(Path.Combine(LoginTests.RepositoryRoot(), "stubs", "steam"), steam);
        string live = Path.Combine(steam, "steamapps", "common", "Wizard101", "Data", "GameData", "Locale_en-US-Root.wad");
        byte[] english = File.ReadAllBytes(live);
        // Leaves the folder as activation does: patch text live, English bytes saved with a .g
        // suffix.
        File.Move(live, live + ".g"); File.WriteAllText(live, "patch");
        string opened = null;
        await GameLaunch.WizardThroughSteam(steam, new LanguagePatches(temporary), "english", true,
            uri => { opened = uri; throw new Win32Exception(2); });
        Assert.Equal("steam://run/799960", opened);
        Assert.Equal(english, File.ReadAllBytes(live));
        Assert.Equal(new[] { "-applaunch", "799960" }, await LoginTests.Recorded(Path.Combine(steam, "steam.exe.args")));
    }
}
