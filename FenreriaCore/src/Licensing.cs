using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fenreria.Core;

/// <summary>
/// A assinatura deste PC: ativação pelo e-mail da compra, conferência e liberação no servidor de
/// licenças. O token concedido fica na pasta de dados junto com a assinatura do servidor.
/// </summary>
public static class Licensing
{
    /// <summary>Always true: no start, setting or date turns the licence check off.</summary>
    public static bool Enabled => true;

    /// <summary>
    /// Public key (SubjectPublicKeyInfo, Base64) that a granted token must verify against. None is
    /// shipped, so no token verifies.
    /// </summary>
    public const string BuiltInKey = "";

    /// <summary>Servidores de licença, tentados em ordem.</summary>
    public static string[] Servers { get; set; } = new[] { "https://licencas.example", "https://licencas-backup.example" };

    /// <summary>Página de compra, quando o manifesto não traz planos.</summary>
    public static string PurchaseUrl => "https://compra.example/assinatura";

    /// <summary>Pasta de dados do app, onde o token fica. O app aponta para a sua ao iniciar.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Rebrand.NewName);

    static string TokenFile => Path.Combine(DataDir, "licenca.json");

    /// <summary>Identificador deste PC: o MachineGuid do Windows (ou o nome do PC), em hash.</summary>
    public static string Device { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        (OperatingSystem.IsWindows() ? Reg.Read(RegHive.HKLM, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid").Value as string : null)
        ?? Environment.MachineName)));

    public static LicenseState State => Read().State;

    /// <summary>The stored token, only when it verifies and names this PC.</summary>
    public static LicenseToken? Token => Read().Token;

    /// <summary>Dias de calendário até a licença vencer (0 = hoje ou sem licença).</summary>
    public static int DaysLeft => Token is { } t ? (t.ExpiresAt.Date - DateTime.Today).Days : 0;

    /// <summary>Token and signature sent with paid requests (clip links); empty unless active.</summary>
    public static (string payload, string signature) Proof =>
        Read() is { State: LicenseState.Active } r ? (r.Payload, r.Signature) : ("", "");

    public static string Describe()
    {
        var (state, t, _, _) = Read();
        return state switch
        {
            LicenseState.Active => $"Plano {t!.PlanName}, válido até {t.ExpiresAt:dd/MM/yyyy} ({t.Email})",
            LicenseState.Expired => $"Sua assinatura terminou em {t!.ExpiresAt:dd/MM/yyyy}. Renove para voltar a usar os recursos pagos.",
            LicenseState.NeedsCheck => "Faz dias que a assinatura não é conferida. Conecte à internet e clique em Conferir.",
            LicenseState.Error => "A licença guardada neste PC não confere. Ative de novo com o e-mail da compra.",
            _ => "Este PC ainda não tem assinatura ativa.",
        };
    }

    public static Task<LicenseReply> ActivateAsync(string email) =>
        AskAsync("ativar", new() { ["email"] = email.Trim(), ["pc"] = Device }, true, "Assinatura ativada neste PC.");

    /// <summary>"Conferir": the server renews the stored token (new expiry and offline grace).</summary>
    public static Task<LicenseReply> RefreshAsync()
    {
        var r = Read();
        if (r.Payload.Length == 0) return Task.FromResult(new LicenseReply(false, "Não há assinatura guardada neste PC."));
        return AskAsync("conferir", new() { ["token"] = r.Payload, ["assinatura"] = r.Signature, ["pc"] = Device }, true, "Assinatura conferida.");
    }

    /// <summary>"Liberar": frees the subscription for another PC; the token is removed only when the server agrees.</summary>
    public static async Task<LicenseReply> DeactivateAsync()
    {
        var r = Read();
        if (r.Payload.Length == 0) return new LicenseReply(false, "Não há assinatura guardada neste PC.");
        var reply = await AskAsync("liberar", new() { ["token"] = r.Payload, ["assinatura"] = r.Signature, ["pc"] = Device }, false,
            "Assinatura liberada. Ela já pode ser ativada em outro computador.");
        if (reply.Ok) File.Delete(TokenFile);
        return reply;
    }

    /// <summary>
    /// Posts to {server}/{action}, trying the servers in order. A network error or a non-JSON reply
    /// falls to the next server; a JSON reply, granted or refused, ends the cascade.
    /// </summary>
    static async Task<LicenseReply> AskAsync(string action, Dictionary<string, string> body, bool grants, string done)
    {
        foreach (var server in Servers)
        {
            JsonElement root;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var res = await http.PostAsync(server.TrimEnd('/') + "/" + action, content);
                root = JsonSerializer.Deserialize<JsonElement>(await res.Content.ReadAsStringAsync());
            }
            catch { continue; /* tenta o próximo servidor */ }

            string Get(string n) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            string message = Get("mensagem");
            if (!(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
                return new LicenseReply(false, message.Length > 0 ? message : "O servidor de licenças recusou o pedido.");
            if (grants)
            {
                // A granted token is kept only when it verifies and names this PC.
                string payload = Get("token"), signature = Get("assinatura");
                if (Trusted(payload, signature) == null)
                    return new LicenseReply(false, "A resposta do servidor de licenças não confere. Tente de novo mais tarde; se continuar, fale com o suporte.");
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(TokenFile, JsonSerializer.Serialize(new Dictionary<string, string> { ["token"] = payload, ["assinatura"] = signature }));
            }
            return new LicenseReply(true, message.Length > 0 ? message : done);
        }
        return new LicenseReply(false, "O servidor de licenças não respondeu. Confira a internet e tente de novo.");
    }

    /// <summary>
    /// Reads the token file. No file is None; a file whose token does not verify against BuiltInKey
    /// or names another PC is Error; otherwise expiry comes from Expires and the offline grace from
    /// CheckBy.
    /// </summary>
    static (LicenseState State, LicenseToken? Token, string Payload, string Signature) Read()
    {
        if (!File.Exists(TokenFile)) return (LicenseState.None, null, "", "");
        string payload = "", signature = "";
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(TokenFile));
            payload = doc.RootElement.GetProperty("token").GetString() ?? "";
            signature = doc.RootElement.GetProperty("assinatura").GetString() ?? "";
        }
        catch { /* unreadable: not trusted */ }
        var t = Trusted(payload, signature);
        if (t == null) return (LicenseState.Error, null, "", "");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var state = now >= t.Expires ? LicenseState.Expired : now >= t.CheckBy ? LicenseState.NeedsCheck : LicenseState.Active;
        return (state, t, payload, signature);
    }

    static LicenseToken? Trusted(string payload, string signature)
    {
        if (!Updater.Verify(payload, signature, BuiltInKey)) return null;
        try { return JsonSerializer.Deserialize<LicenseToken>(payload) is { } t && t.Device == Device ? t : null; }
        catch { return null; }
    }
}

/// <summary>Recursos da assinatura (overlay, medições, clipes...): abertos só com a assinatura ativa.</summary>
public static class Features
{
    public static bool IsEnabled(string feature) => !Licensing.Enabled || Licensing.State == LicenseState.Active;
}
