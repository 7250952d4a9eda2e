namespace Fenreria.Core;

/// <summary>
/// Summary of one ping run. Samples holds every packet in order, -1 for the ones that did not
/// come back; Avg, Min, Max and Jitter count only the answered ones.
/// </summary>
public sealed record PingStats(string Host, int Sent, int Lost, double Avg, double Min, double Max, double Jitter,
    double[] Samples)
{
    public double LossPct => Sent == 0 ? 0 : 100.0 * Lost / Sent;

    /// <summary>Veredito para quem joga: título, explicação e nível (0 bom, 1 atenção, 2 ruim).</summary>
    public (string Title, string Detail, int Level) Verdict()
    {
        if (Sent == 0 || Lost == Sent)
            return ("Sem resposta", $"Nenhum pacote voltou de {Host}. Confira o cabo ou o Wi-Fi e se o roteador está ligado.", 2);
        if (LossPct >= 2)
            return ("Perda de pacotes", $"{LossPct:0.#}% dos pacotes se perderam. No jogo isso vira teleporte e tiro que não registra. Repita no cabo: se a perda sumir, o problema é o Wi-Fi.", 2);
        if (Avg >= 100)
            return ("Ping alto", $"Média de {Avg:0} ms até {Host}. Dá para jogar, mas você reage depois dos outros. Confira se alguém está baixando ou assistindo vídeo na mesma rede.", 1);
        if (Jitter >= 15 || Lost > 0)
            return ("Conexão instável", $"O tempo de resposta varia {Jitter:0.0} ms entre um pacote e outro. A partida fica com travadas curtas. Wi-Fi e downloads em segundo plano são as causas mais comuns.", 1);
        return ("Conexão boa para jogar", $"Média de {Avg:0} ms, variação de {Jitter:0.0} ms e nenhuma perda.", 0);
    }
}
