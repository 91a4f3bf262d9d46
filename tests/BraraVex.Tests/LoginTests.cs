/*
 * Runs GameLaunch.Wizard end to end against a LoginServer on port 12000 and a copy of the
 * stubs/game folder in a per-test temporary directory. The game there writes the arguments it was
 * started with to WizardGraphicalClient.exe.args, and the tests compare those lines with the
 * session the server last handed out. The constructor copies the game and starts the server, and
 * Dispose stops it and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraraVex;
using BraraVex.Stubs;
using Xunit;

// All logins share GameLaunch's fixed port 12000, so they stay in this one class and never run at once.
public class LoginTests : IDisposable
{
    private const string Host = "127.0.0.1";
    /// <summary>
    /// Each account is name:password:channel, so alice may log in only through official and bob
    /// only through steam.
    /// </summary>
    private readonly LoginServer server = new LoginServer(12000, "alice:secret:official", "bob:secret:steam");
    private readonly string temporary = Path.Combine(Path.GetTempPath(), "braravex-login-" + Guid.NewGuid().ToString("N"));
    private readonly string root, data;

    public LoginTests()
    {
        root = Path.Combine(temporary, "game"); data = Path.Combine(temporary, "data");
        Directory.CreateDirectory(data);
        Copy(Path.Combine(RepositoryRoot(), "stubs", "game"), root);
        server.Start();
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(temporary, true);
    }

    [Fact]
    public async Task OfficialLoginStartsTheClientWithTheSession()
    {
        await GameLaunch.Wizard(root, data, "alice", "secret", "official", false);
        var login = server.Last;
        // The user id gets two leading dots, and official logins pass -PT 60 where the Steam login
        // passes -ST -P 0 -PT 0.
        Assert.Equal(new[] { "-L", Host, "12000", "-A", "en-US", "-PT", "60", "-U", ".." + login.UserId, login.Session, "alice" },
            await ClientArguments());
    }

    [Fact]
    public async Task DamagedMachineIdIsMadeAgain()
    {
        var file = Path.Combine(data, "machine-id.json");
        // A truncated JSON holding NUL characters must be replaced with a new id rather than fail
        // the login.
        File.WriteAllText(file, "{\"uuid\":\"\0\0\0\0");
        await GameLaunch.Wizard(root, data, "alice", "secret", "official", false);
        Assert.Matches("\"part2\":\"[0-9A-F]{32}\"", File.ReadAllText(file));
        Assert.Equal("alice", (await ClientArguments()).Last());
    }

    [Fact]
    public async Task SteamLoginCarriesTheSteamTicket()
    {
        await GameLaunch.Wizard(root, data, "bob", "secret", "steam", true);
        var login = server.Last;
        Assert.StartsWith("76561198000000001:Wizard101:", login.Ticket);
        Assert.Equal(new[] { "-L", Host, "12000", "-A", "en-US", "-ST", "-P", "0", "-PT", "0", "-U", ".." + login.UserId, login.Session, "bob" },
            await ClientArguments());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GameLaunch.Wizard(root, data, "alice", "wrong", "official", false));
        Assert.StartsWith(UiLocale.Text("游戏服务器拒绝登录（0x"), error.Message);
        // No arguments file means the client was never started after the refusal.
        Assert.False(File.Exists(ArgumentsFile));
    }

    [Fact]
    public async Task OtherChannelIsAChannelMismatch()
    {
        // bob exists only on the steam channel, so the official login raises the mismatch.
        await Assert.ThrowsAsync<AccountChannelMismatchException>(() => GameLaunch.Wizard(root, data, "bob", "secret", "official", false));
    }

    private string ArgumentsFile { get { return Path.Combine(root, "Bin", "WizardGraphicalClient.exe.args"); } }

    private Task<string[]> ClientArguments() { return Recorded(ArgumentsFile); }

    /// <summary>The stand-ins are started without waiting for them, so their record may come a little later.</summary>
    internal static async Task<string[]> Recorded(string file)
    {
        // Polls every 50 ms for up to 10 seconds; if the file is still missing, ReadAllLines
        // throws.
        for (var waited = 0; !File.Exists(file) && waited < 10000; waited += 50) await Task.Delay(50);
        return File.ReadAllLines(file);
    }

    internal static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "game"))) directory = directory.Parent;
        // Stops at the filesystem root instead of looping on a null parent.
        if (directory == null) throw new DirectoryNotFoundException("stubs/game not found above " + AppDomain.CurrentDomain.BaseDirectory);
        return directory.FullName;
    }

    /// <summary>Copies the folder, following symbolic links as `cp -rL` does; the scripts named *.exe are made
    /// executable again where File.Copy drops the bit.</summary>
    internal static void Copy(string source, string target)
    {
        // Argument records are skipped, so the file appears only after the client runs in this
        // test.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(path => !path.Contains(".args")))
        {
            // The relative path assumes source has no trailing separator.
            var copy = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
            if (copy.EndsWith(".exe") && Environment.OSVersion.Platform == PlatformID.Unix)
                using (var chmod = Process.Start(new ProcessStartInfo("/bin/chmod", "+x \"" + copy + "\"") { UseShellExecute = false }))
                    chmod.WaitForExit();
        }
    }
}
