/*
 * Each test builds a temporary game folder whose live locale archive holds English text, a profile
 * folder for LanguagePatches and a site folder that a DistributionServer serves with a patch
 * archive and a latest.json manifest for the "full" channel. The tests drive LanguagePatches
 * through Check, Update and Activate against that server, then read the game folder to see which
 * archive is live and what files sit next to it. Dispose stops the server before deleting all
 * three folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BraraVex;
using BraraVex.Stubs;
using Xunit;

public sealed class PatchTests : IDisposable
{
    /// <summary>
    /// Three fresh folders per test instance: a game root, a profile for LanguagePatches and the
    /// site root the server serves; data, live and served are set in the constructor from them.
    /// </summary>
    private readonly string root = Temporary(), profile = Temporary(), site = Temporary(), data, live, served;
    private readonly byte[] english = Archive("english text"), patch = Archive("chinese text");
    private readonly LanguagePatches patches;
    private readonly DistributionServer server;

    public PatchTests()
    {
        data = Path.Combine(root, "Data", "GameData"); live = Path.Combine(data, "Locale_en-US-Root.wad");
        Directory.CreateDirectory(Path.Combine(root, "Bin")); Directory.CreateDirectory(data);
        // An empty client executable plus the English archive at the live path make root look like
        // an installed game.
        File.WriteAllText(Path.Combine(root, "Bin", "WizardGraphicalClient.exe"), "");
        File.WriteAllBytes(live, english);
        patches = new LanguagePatches(profile);
        served = Path.Combine(site, "file", "zalrinex-patch", "zh.wad");
        Directory.CreateDirectory(Path.GetDirectoryName(served));
        File.WriteAllBytes(served, patch);
        // The manifest's sha256 and size are computed from the served bytes, so the download
        // verifies unless a test rewrites that file.
        File.WriteAllText(Path.Combine(site, "file", "zalrinex-patch", "latest.json"),
            "{\"full\":{\"version\":\"1.2.3\",\"file\":\"zh.wad\",\"sha256\":\"" + Common.Hex(SHA256.Create().ComputeHash(patch)) +
            "\",\"size\":" + patch.Length + "}}");
        // The server listens on the port of Common.Distribution, so requests made by
        // LanguagePatches reach this site folder.
        server = new DistributionServer(site, new Uri(Common.Distribution).Port, 0);
        server.Start();
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(root, true); Directory.Delete(profile, true); Directory.Delete(site, true);
    }

    private static string Temporary()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "patch-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    // A version 2 KIWAD archive with one uncompressed entry.
    private static byte[] Archive(string text)
    {
        var body = Encoding.UTF8.GetBytes(text); var name = Encoding.ASCII.GetBytes("a.xml\0");
        using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Encoding.ASCII.GetBytes("KIWAD")); writer.Write(2u); writer.Write(1u); writer.Write((byte)0);
            // The 14-byte header (magic, version 2, one entry, a zero byte) is followed by a
            // 21-byte entry record and the name, so for "a.xml\0" the body starts at 14 + 21 + 6 =
            // 41.
            writer.Write((uint)(14 + 21 + name.Length)); writer.Write((uint)body.Length); writer.Write(0u);
            writer.Write((byte)0); writer.Write(0u); writer.Write((uint)name.Length); writer.Write(name); writer.Write(body);
            writer.Flush(); return stream.ToArray();
        }
    }

    private async Task<IDictionary<string, object>> Check(bool offline, bool retry)
    {
        // Casts the result so tests can read keys such as latest, ready and update.
        return (IDictionary<string, object>)await patches.Check(root, "full", offline, retry);
    }

    [Fact]
    public async Task UpdateAndActivatePutPatchLiveAndEnglishRestoresIt()
    {
        Assert.Equal(true, (await Check(false, false))["update"]);
        var stages = new List<bool>();
        var result = (IDictionary<string, object>)await patches.Update(root, "full", false, (received, total, verifying) => stages.Add(verifying));
        // The last progress call must be in the verifying stage, so verification comes after the
        // bytes are received.
        Assert.Equal("1.2.3", result["installed"]); Assert.Equal(true, result["ready"]); Assert.Equal(true, stages.Last());
        await patches.Activate(root, "full", false);
        Assert.Equal(patch, File.ReadAllBytes(live));
        // Activation keeps the English bytes beside the live archive with a .g suffix and writes
        // the installed version into a marker file.
        Assert.Equal(english, File.ReadAllBytes(live + ".g"));
        Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(data, "version_zh_cn_c")));
        // Switching to english puts the saved English bytes back at the live path.
        await patches.Activate(root, "english", false);
        Assert.Equal(english, File.ReadAllBytes(live));
    }

    [Fact]
    public async Task DownloadWithOtherHashFailsAndLeavesLiveArchive()
    {
        // "chinese tex!" has the same length as "chinese text", so the manifest's size still
        // matches and only the hash differs.
        File.WriteAllBytes(served, Archive("chinese tex!"));
        await Assert.ThrowsAsync<InvalidDataException>(() => patches.Activate(root, "full", false));
        Assert.Equal(english, File.ReadAllBytes(live));
        // No partial download or backup is left beside the live archive.
        Assert.Equal(new[] { live }, Directory.GetFiles(data));
    }

    [Fact]
    public async Task CheckOfflineOrWithDeadServerLeavesLatestEmptyUnlessRetried()
    {
        var offline = await Check(true, false);
        Assert.Null(offline["latest"]); Assert.Equal(false, offline["ready"]); Assert.Equal(false, offline["update"]);
        server.Stop();
        // With the server stopped and no retry, the failure is absorbed and latest stays null;
        // with retry it surfaces as an IOException.
        Assert.Null((await Check(false, false))["latest"]);
        await Assert.ThrowsAsync<IOException>(() => Check(false, true));
    }

    [Fact]
    public void ValidateArchiveRejectsTruncatedArchive()
    {
        string file = Path.Combine(data, "Locale_en-US-Root.wad.c");
        File.WriteAllBytes(file, patch);
        LanguagePatches.ValidateArchive(file);
        // Dropping the last byte leaves the body one byte shorter than the length its entry
        // declares.
        File.WriteAllBytes(file, patch.Take(patch.Length - 1).ToArray());
        Assert.Throws<InvalidDataException>(() => LanguagePatches.ValidateArchive(file));
    }
}
