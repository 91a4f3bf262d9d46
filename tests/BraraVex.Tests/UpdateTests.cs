/*
 * Serves an update feed from a temporary folder on the port of Common.Distribution and checks that
 * Updates.Check refuses a release whose payload is signed with a freshly generated Ed25519 key.
 * The refusal must come as an InvalidDataException with the localized message, before any message
 * box is opened or any download folder appears in the temp directory. Dispose stops the server and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BraraVex;
using BraraVex.Stubs;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// feed is folder/file/braraVex, the path under which the server publishes the update files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N")), feed;
    private readonly DistributionServer server;

    public UpdateTests()
    {
        feed = Directory.CreateDirectory(Path.Combine(folder, "file", "braraVex")).FullName;
        server = new DistributionServer(folder, new Uri(Common.Distribution).Port, 0);
        server.Start();
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(folder, true);
    }

    /// <summary>A message box reads its owner's handle first; this owner fails there instead of waiting for a click.</summary>
    private sealed class NoMessageBox : IWin32Window
    {
        public IntPtr Handle { get { throw new NotSupportedException("A message box was shown."); } }
    }

    /// <summary>
    /// Download folders in the temp directory; comparing the lists before and after shows nothing
    /// was fetched.
    /// </summary>
    private static string[] Downloads() { return Directory.GetDirectories(Path.GetTempPath(), "BraraVex-*"); }

    [Fact]
    public async Task FeedSignedWithAnotherKeyIsRefusedBeforeAnyMessageBoxOrDownload()
    {
        // A valid newer release, signed with a key that is not release-key.pem's.
        byte[] setup = Encoding.ASCII.GetBytes("installer");
        string file = "zalrinex-99.0.0-win64-setup.exe";
        // The payload describes a newer version whose hash and size match the installer, so only
        // the signature can cause the refusal.
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":\"99.0.0\",\"file\":\"" + file + "\",\"sha256\":\"" +
            Common.Hex(SHA256.Create().ComputeHash(setup)) + "\",\"size\":" + setup.Length + "}");
        var keys = new Ed25519KeyPairGenerator();
        keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var signer = new Ed25519Signer();
        // A new random key, so the signature cannot verify against release-key.pem.
        signer.Init(true, keys.GenerateKeyPair().Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        File.WriteAllBytes(Path.Combine(feed, file), setup);
        File.WriteAllText(Path.Combine(feed, "latest.json"), "{\"payload\":\"" + Convert.ToBase64String(payload) +
            "\",\"signature\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}");
        var before = Downloads();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Updates.Check(new NoMessageBox(), "1.0.0"));
        // A message box would fail on the owner's handle with NotSupportedException, so getting
        // this message also shows none was opened.
        Assert.Equal(UiLocale.Text("更新签名校验失败。"), error.Message);
        Assert.Equal(before, Downloads());
    }
}
