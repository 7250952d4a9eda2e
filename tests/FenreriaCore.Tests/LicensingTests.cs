using System.Net;
using System.Net.Sockets;

namespace Fenreria.Core.Tests;

/// <summary>Licensing state is static (data folder, servers), so its tests share one class and run in turn.</summary>
public class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own empty folder and never sees
    /// another test's licence file.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("fenreria-lic").FullName;

    /// <summary>
    /// Licensing is static, so it is pointed at this test's folder before any test body runs.
    /// </summary>
    public LicensingTests() => Licensing.DataDir = _dir;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Port 0 lets the OS pick an unused loopback port. It is released at once so the test can bind
    /// or dial it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task ActivationRefusedByTheServerComesBackAndStaysLocked()
    {
        int port = FreePort();
        using var server = LicenseServer.Refuser.Start(port);
        Licensing.Servers = new[] { $"http://127.0.0.1:{port}" };

        var reply = await Licensing.ActivateAsync("comprador@exemplo.com");

        Assert.False(reply.Ok);
        Assert.Equal(LicenseServer.Refuser.Refusal, reply.Message);
        Assert.Equal(LicenseState.None, Licensing.State);
        Assert.False(Features.IsEnabled("overlay"));
        // A refused activation must leave no licence file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "licenca.json")));
    }

    /// <summary>A token for this PC, valid for a year, with a signature that the server never made.</summary>
    static Dictionary<string, string> Forged()
    {
        // Expiry and check-by are a year ahead, so neither date can be why the token is turned
        // away.
        long later = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeSeconds();
        // Device is this machine's own, which leaves the signature as the only thing to fail.
        var payload = System.Text.Json.JsonSerializer.Serialize(new LicenseToken
            { Email = "a@b.com", Plan = "anual", Expires = later, CheckBy = later, Device = Licensing.Device });
        return new() { ["token"] = payload, ["assinatura"] = Convert.ToBase64String(new byte[64]) };
    }

    [Fact]
    public void NoTokenIsNoLicenceAndAHandWrittenTokenIsNotTrusted()
    {
        // With no file at all the state is None, not Error.
        Assert.Equal(LicenseState.None, Licensing.State);

        File.WriteAllText(Path.Combine(_dir, "licenca.json"), System.Text.Json.JsonSerializer.Serialize(Forged()));

        // A file that is present but fails verification reads as Error, and it yields no token and
        // an empty proof payload.
        Assert.Equal(LicenseState.Error, Licensing.State);
        Assert.Null(Licensing.Token);
        Assert.Equal("", Licensing.Proof.payload);
        Assert.False(Features.IsEnabled("clipes"));
    }

    /// <summary>A server, or something posing as one, that grants with a token that does not verify.</summary>
    [Fact]
    public async Task AGrantWhoseTokenDoesNotVerifyIsRefusedAndNotStored()
    {
        int port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var forged = Forged();
        // Answers exactly one request. If activation never calls, awaiting this task below would
        // hang the test.
        var answer = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(
                new { ok = true, token = forged["token"], assinatura = forged["assinatura"] }));
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        Licensing.Servers = new[] { $"http://127.0.0.1:{port}" };

        var reply = await Licensing.ActivateAsync("comprador@exemplo.com");
        // Awaited after activation so that a failure inside the fake server also fails this test.
        await answer;

        Assert.False(reply.Ok);
        Assert.False(File.Exists(Path.Combine(_dir, "licenca.json")));
        // Nothing was written, so the state is None rather than Error.
        Assert.Equal(LicenseState.None, Licensing.State);
    }

    [Fact]
    public async Task ClipUploadWithoutLicenceSendsNothing()
    {
        var clip = Path.Combine(_dir, "clipe.mp4");
        File.WriteAllBytes(clip, new byte[16]);
        // A closed loopback port: had a request been tried, the error would be "não respondeu".
        ClipShare.Servers = new[] { $"http://127.0.0.1:{FreePort()}" };

        var link = await ClipShare.UploadAsync(clip, "Jogo");

        Assert.False(link.Ok);
        // The subscriber refusal, not a network error, shows the licence was checked before any
        // request.
        Assert.Contains("assinantes", link.Error);
    }

    [Fact]
    public void ShopReadsHttpsPlansFromTheManifestAndAddsTheEmail()
    {
        var (monthly, annual) = Shop.Parse("""
            {"version":"2.0.0","planos":{"mensal":{"preco":"R$ 19,90","url":"https://pay.example/m"},
             "anual":{"preco":"R$ 149","url":"http://pay.example/a"}}}
            """);
        Assert.Equal(new ShopPlan("R$ 19,90", "https://pay.example/m"), monthly);
        // The annual plan uses plain http, so it is dropped.
        Assert.Null(annual);
        Assert.Equal((null, null), Shop.Parse("""{"version":"2.0.0"}"""));

        // An existing query is kept and the email is appended with '&', escaped: '+' becomes %2B
        // and '@' becomes %40.
        Assert.Equal("https://pay.example/m?off=1&email=a%2Bb%40c.com", Shop.WithEmail("https://pay.example/m?off=1", "a+b@c.com"));
        // An empty email leaves the URL unchanged.
        Assert.Equal("https://pay.example/m", Shop.WithEmail("https://pay.example/m", ""));
    }
}
