/*
 * Updater reads a JSON manifest and compares version strings. It checks an ECDSA signature over
 * the version and hash, and refuses plain-HTTP update addresses.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Fenreria.Core.Tests;

public class UpdaterTests
{
    [Fact]
    public void ParseReadsTheManifestAndRejectsABadVersion()
    {
        var info = Updater.Parse("""{ "version": "2.1.0", "url": "https://x/s.exe", "sha256": "ab", "notas": "n", "assinatura": "s" }""");
        Assert.Equal(new UpdateInfo("2.1.0", "https://x/s.exe", "ab", "n", "s"), info);
        // A two-part version is accepted. A url that is not a string becomes empty instead of
        // failing the parse.
        Assert.Equal("", Updater.Parse("""{ "version": "2.1", "url": 5 }""")!.Url);
        // A suffix such as -beta makes the whole manifest invalid.
        Assert.Null(Updater.Parse("""{ "version": "2.1.0-beta" }"""));
        Assert.Null(Updater.Parse("não é json"));
    }

    [Fact]
    public void IsNewerComparesVersionsAndRefusesGarbage()
    {
        // Versions are compared per numeric part, so 10 beats 9. Also, 1.2.0 counts as newer than
        // 1.2.
        Assert.True(Updater.IsNewer("1.9.9", "1.10.0"));
        Assert.True(Updater.IsNewer("1.2", "1.2.0"));
        Assert.False(Updater.IsNewer("1.2.0", "1.2.0"));
        Assert.False(Updater.IsNewer("x", "9.0"));
    }

    [Fact]
    public void SignatureValidOnlyForTheSignedVersionAndHash()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        string sha = new string('a', 64);
        // The signature covers the UTF-8 bytes of SignedText(version, sha) with SHA-256 on P-256.
        // The public key is passed as base64 SubjectPublicKeyInfo.
        string sig = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Updater.SignedText("2.1.0", sha)), HashAlgorithmName.SHA256));
        var info = new UpdateInfo("2.1.0", "https://x/s.exe", sha, Signature: sig);

        Assert.True(Updater.SignatureValid(info, pub));
        // Changing only the version breaks the signature, so a valid signature cannot be reused
        // for another release.
        Assert.False(Updater.SignatureValid(info with { Version = "2.1.1" }, pub));
        Assert.False(Updater.SignatureValid(info, ""));
    }

    [Fact]
    public async Task CheckRefusesAPlainHttpAddressWithoutSendingARequest()
    {
        // Port 0 asks the OS for a free port. The listener only watches for any connection
        // attempt.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Null(await Updater.CheckAsync($"http://127.0.0.1:{port}/versao.json", "1.0"));
            // No pending connection shows the http address was refused before any request went
            // out.
            Assert.False(listener.Pending());
        }
        finally { listener.Stop(); }
    }
}
