namespace Fenreria.Core;

/// <summary>
/// Link online de um clipe (canal de clipes): serve pra mandar em um clique no Discord/WhatsApp sem depender
/// de IP/VPN.
/// </summary>
/// <param name="Url">Link completo (abre a própria página de reprodução no navegador).</param>
/// <param name="Days">Dias de vida do clipe a partir de agora.</param>
public sealed record ClipLink(bool Ok, string Url, int Days, string Error);

public static class ClipShare
{
    /// <summary>Teto do servidor de clipes para o link online.</summary>
    public const long LinkBytes = 24117248;

    /// <summary>Teto (15 MB) do clipe para colar direto.</summary>
    public const long PasteBytes = (long)(15.0 * 1024 * 1024);

    /// <summary>
    /// Envia o arquivo pro servidor de clipes e devolve o link. Tenta os servidores em cascata; se nenhum
    /// responder, devolve o erro de conexão.
    /// </summary>
    public static async System.Threading.Tasks.Task<ClipLink> UploadAsync(string file, string game)
    {
        // An empty payload means no active subscription, so no request is sent.
        var (payload, signature) = Licensing.Proof;
        if (payload.Length == 0)
            return new ClipLink(false, "", 0, "O link online é para assinantes. Ative a assinatura e tente de novo.");

        byte[] bytes;
        try { bytes = await System.IO.File.ReadAllBytesAsync(file); }
        catch { return new ClipLink(false, "", 0, "Não foi possível ler o clipe."); }

        var last = "O servidor de clipes não respondeu. Confira a internet e tente de novo.";
        foreach (var server in Servers)
        {
            try
            {
                // Five-minute timeout allows a clip of up to LinkBytes to upload on a slow line.
                using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMinutes(5) };
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, server.TrimEnd('/') + "/enviar");
                req.Content = new System.Net.Http.ByteArrayContent(bytes);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("video/mp4");
                req.Headers.Add("x-licenca", payload);
                req.Headers.Add("x-assinatura", signature);
                // Escaped because header values must be ASCII and game names may have accents.
                req.Headers.Add("x-jogo", System.Uri.EscapeDataString(game ?? ""));
                using var res = await http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                // Any network error or non-JSON reply throws and falls to the next server; a JSON
                // reply, success or refusal, ends the loop without trying others.
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                    return new ClipLink(true, root.GetProperty("url").GetString() ?? "", root.TryGetProperty("dias", out var d) ? d.GetInt32() : 7, "");
                var erro = root.TryGetProperty("erro", out var e) ? e.GetString() : "";
                var msg = erro switch
                {
                    "sem_assinatura" => "O servidor não reconheceu a assinatura. Confira em Configurações se ela está ativa.",
                    "limite_do_dia" => "Você já gerou o máximo de links de hoje. Amanhã libera de novo; enquanto isso, use Copiar.",
                    "grande_demais" => "O clipe ficou grande demais para o link. Corte um trecho menor e tente de novo.",
                    _ => "O servidor recusou o clipe. Tente de novo em alguns minutos."
                };
                return new ClipLink(false, "", 0, msg);
            }
            catch { /* tenta o próximo servidor da cascata */ }
        }
        return new ClipLink(false, "", 0, last);
    }

    /// <summary>Servidores de clipes, tentados em ordem.</summary>
    public static string[] Servers { get; set; } = new[] { "https://links.video-share.example", "https://backup.video-share.example" };
}
