using System.Text.Json.Serialization;

namespace Fenreria.Core;

/// <summary>
/// O que fica guardado no computador depois que a chave confere (o "token"): quem comprou,
/// o plano, em qual PC foi ativada e até quando vale.
/// </summary>
public sealed class LicenseToken
{
    /// <summary>
    /// The JSON names are the stored format. Renaming one makes saved tokens load with that field
    /// at its default.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; set; } = "";

    /// <summary>"mensal" ou "anual".</summary>
    [JsonPropertyName("plano")] public string Plan { get; set; } = "";

    /// <summary>UNIX (UTC): até quando a licença funciona.</summary>
    [JsonPropertyName("expira")] public long Expires { get; set; }

    /// <summary>Identificador do PC em que esta licença foi ativada.</summary>
    [JsonPropertyName("pc")] public string Device { get; set; } = "";

    /// <summary>UNIX (UTC): até quando este token é considerado conferido sem internet.</summary>
    [JsonPropertyName("conferir_ate")] public long CheckBy { get; set; }

    /// <summary>UNIX (UTC): quando este token foi emitido/conferido.</summary>
    [JsonPropertyName("emitido")] public long Issued { get; set; }

    /// <summary>Renovação automática ligada no momento da ativação.</summary>
    [JsonPropertyName("renova")] public bool AutoRenew { get; set; }

    /// <summary>Fim da licença, na hora local.</summary>
    [JsonIgnore] public DateTime ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(Expires).LocalDateTime;

    /// <summary>Fim do prazo de conferência sem internet, na hora local.</summary>
    [JsonIgnore] public DateTime CheckByAt => DateTimeOffset.FromUnixTimeSeconds(CheckBy).LocalDateTime;

    /// <summary>"mensal" → "Mensal", "anual" → "Anual".</summary>
    [JsonIgnore] public string PlanName => Plan == "anual" ? "Anual" : Plan == "mensal" ? "Mensal" : Plan;

    /// <summary>Nome do cliente.</summary>
    [JsonPropertyName("nome")] public string Name { get; set; } = "";
}

/// <summary>Resposta da ativação.</summary>
/// <param name="Ok">A licença confere/vale.</param>
/// <param name="Message">"" quando dá certo, ou o motivo (UI exibe direto).</param>
public sealed record LicenseReply(bool Ok, string Message);
