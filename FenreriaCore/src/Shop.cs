using System.Text.Json;

namespace Fenreria.Core;

/// <summary>Um plano à venda.</summary>
/// <param name="Price">Preço como é exibido ("" quando o manifesto não traz).</param>
/// <param name="Url">Link de compra (https).</param>
public sealed record ShopPlan(string Price, string Url);

/// <summary>
/// Os planos da assinatura, lidos dos manifestos de atualização:
/// "planos": { "mensal": { "preco": "...", "url": "https://..." }, "anual": { ... } }.
/// Sem planos, a ativação mostra só o link de compra.
/// </summary>
public static class Shop
{
    public static ShopPlan? Monthly { get; private set; }
    public static ShopPlan? Annual { get; private set; }
    public static bool Available => Monthly != null || Annual != null;

    /// <summary>Takes the plans of the first manifest (https only) that has any. Never throws; a failure keeps what was loaded before.</summary>
    public static async Task LoadAsync(IEnumerable<string> urls)
    {
        foreach (var url in urls)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                var (monthly, annual) = Parse(await http.GetStringAsync(url));
                if (monthly == null && annual == null) continue;
                (Monthly, Annual) = (monthly, annual);
                return;
            }
            catch { /* próximo manifesto */ }
        }
    }

    /// <summary>The plans of a manifest; a plan without an https link is left out.</summary>
    public static (ShopPlan? Monthly, ShopPlan? Annual) Parse(string json)
    {
        try
        {
            var plans = JsonSerializer.Deserialize<JsonElement>(json).GetProperty("planos");
            ShopPlan? Plan(string name)
            {
                if (!plans.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Object) return null;
                string Get(string n) => p.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                return Get("url").StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? new ShopPlan(Get("preco"), Get("url")) : null;
            }
            return (Plan("mensal"), Plan("anual"));
        }
        catch { return (null, null); }
    }

    /// <summary>Adds the buyer's e-mail to the checkout link, so the purchase uses the address the activation checks.</summary>
    public static string WithEmail(string url, string email) =>
        email.Length == 0 ? url : url + (url.Contains('?') ? "&" : "?") + "email=" + Uri.EscapeDataString(email);
}
