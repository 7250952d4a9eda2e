namespace Fenreria.Core;

/// <summary>Recomendação de troca de peça. Vale apenas quando as partidas recentes mostram o gargalo.
/// Temperatura alta vem antes de qualquer upgrade: primeiro confira o gabinete e o sistema de resfriamento.</summary>
public sealed record UpgradeAdvice(string Part, string Title, string Why, string What, string NotNow, int Sessions);

/// <summary>Sugere troca de peça com base em temperatura, uso de memória e GPU, usando dados medidos.
/// Uma partida de poucos segundos não decide uma troca de placa de vídeo.</summary>
public static class Upgrade
{
    /// <summary>As até 5 partidas mais recentes que valem como evidência: um mínimo de amostras medidas
    /// e uso de GPU registrado. Evita recomendações a partir de amostras pequenas.</summary>
    public static List<BenchRun> Evidence(IEnumerable<BenchRun> runs) =>
        runs.Where(r => r.Samples >= 30 && r.GpuAvg > 0).OrderByDescending(r => r.Time).Take(5).ToList();

    /// <summary>Limites de fps comuns: a média encostando em qualquer um deles indica um limitador, não limitação de hardware.</summary>
    private static readonly int[] CommonCaps = { 30, 60, 72, 75, 90, 100, 120, 144, 165, 180, 240 };

    /// <summary>O que as partidas dizem e o que fazer. Null quando ainda não há evidência: pedir a partida primeiro, não inventar.</summary>
    public static UpgradeAdvice? Advise(IEnumerable<BenchRun> runs, int monitorHz, double ramTotalGb)
    {
        // Runs with fewer than 30 samples or no GPU use never count; at most the 5 newest are
        // kept.
        List<BenchRun> ev = Evidence(runs);
        if (ev.Count == 0)
        {
            return null;
        }
        int n = ev.Count;
        // Averages are weighted by sample count, so a longer run counts for more. Example: 90%
        // over 100 samples plus 60% over 50 gives (9000 + 3000) / 150 = 80%.
        double gpu = ev.Sum(r => r.GpuAvg * r.Samples) / ev.Sum(r => (double)r.Samples);
        double fps = ev.Sum(r => r.AvgFps * r.Samples) / ev.Sum(r => (double)r.Samples);
        double low1 = ev.Sum(r => r.Low1 * r.Samples) / ev.Sum(r => (double)r.Samples);
        // RAM and temperatures use the worst run instead of the average, so a single hot or full
        // run is enough to trigger advice.
        double ram = ev.Max(r => r.RamPeakPct);
        double tg = ev.Max(r => r.GpuTempMax);
        double tc = ev.Max(r => r.CpuTempMax);
        // The VRAM run is the one with the highest peak-to-total share; on a tie FirstOrDefault
        // takes the newest of them.
        BenchRun? vram = ev.Where(r => r.VramTotalMb > 0).OrderByDescending(r => r.VramPeakMb / r.VramTotalMb).FirstOrDefault();
        double vramPct = vram is null ? 0 : 100.0 * vram.VramPeakMb / vram.VramTotalMb;
        // Rounded to whole GB, for example 8192 MB gives 8 and 11264 MB gives 11.
        double vramGb = vram is null ? 0 : Math.Round(vram.VramTotalMb / 1024.0);

        // Game names are shown only when non-empty, duplicates are removed, and at most three are
        // listed.
        string basis = (n == 1 ? "Na última partida medida" : $"Nas últimas {n} partidas medidas")
            + (string.Join(", ", ev.Select(r => r.Game).Where(g => g.Length > 0).Distinct().Take(3)) is var nomes && nomes.Length > 0 ? $" ({nomes})" : "");

        // The checks run in a fixed order: heat, then RAM, then VRAM, then GPU load. Reordering
        // them changes which advice wins when several conditions hold at once.
        if (tg >= 87 || tc >= 92)
        { // quente tem prioridade: 100% de GPU em placa morna nunca é "upgrade", é sintoma
            string heat = tg >= 87 && tc >= 92 ? $"a placa de vídeo chegou a {tg:0} °C e o processador a {tc:0} °C"
                : tg >= 87 ? $"a placa de vídeo chegou a {tg:0} °C" : $"o processador chegou a {tc:0} °C";
            return new UpgradeAdvice("cooling", "Antes de trocar peça, resolva a temperatura",
                $"{basis}, {heat}. Nessa faixa a peça reduz a própria velocidade para não queimar.",
                "Limpe a poeira, confira se as ventoinhas giram e se o gabinete tem entrada e saída de ar. Se continuar, troque a pasta térmica ou o cooler.",
                "Uma peça mais forte no mesmo gabinete quente vai render abaixo do que deveria.", n);
        }
        if (ram >= 90)
        { // memória encheu: qualquer outra troca vira gasto sem ganho
            // The kit size steps up from installed RAM. For example, 8 GB reported as 7.9 gives
            // 16, 16 GB gives 32, and more than 17 gives 64.
            int kit = ramTotalGb <= 9 ? 16 : ramTotalGb <= 17 ? 32 : 64;
            return new UpgradeAdvice("ram", "Memória RAM é o primeiro upgrade",
                $"{basis}, a memória chegou a {ram:0}% de uso. Quando ela enche, o Windows passa a usar o disco e o jogo trava.",
                $"Vá para {kit} GB, em dois pentes iguais (kit), na mesma velocidade que a placa-mãe aceita.",
                "Placa de vídeo e processador podem esperar: com memória cheia, nenhum dos dois rende.", n);
        }
        if (vramPct >= 95 && gpu >= 70)
        {
            // Up to 8 GB installed suggests 12 GB; anything above that suggests 16 GB.
            int target = vramGb <= 8 ? 12 : 16;
            return new UpgradeAdvice("vram", "Placa de vídeo com mais memória (VRAM)",
                $"{basis}, a memória de vídeo chegou a {vramPct:0}% dos {vramGb:0} GB. No teto, o jogo engasga ao carregar texturas.",
                $"Procure uma placa com {target} GB ou mais. Enquanto não troca, baixar a qualidade das texturas resolve na hora, de graça.",
                "Processador e memória RAM não são o limite aqui.", n);
        }
        // Within 5% of the refresh rate counts as capped. For example, at 144 Hz an average of 137
        // or more qualifies; monitorHz of 0 disables this check.
        bool cappedAtMonitor = monitorHz > 0 && fps >= monitorHz * 0.95;
        // A capped frame rate needs steady lows (1% low at least 85% of the average) and an
        // average within 2.5% of a common cap. For example, 58.5 to 61.5 fps matches a 60 cap.
        bool cappedAtDriver = low1 >= fps * 0.85 && CommonCaps.Any(c => Math.Abs(fps - c) <= c * 0.025);
        // GPU load from 75% up to just under 90% reaches neither branch below and falls through to
        // "balanced".
        if (gpu >= 90)
        {
            if (cappedAtMonitor)
            {
                return new UpgradeAdvice("monitor", "O PC já entrega mais do que o monitor mostra",
                    $"{basis}, a média foi de {fps:0} FPS num monitor de {monitorHz} Hz. Os quadros a mais não aparecem na tela.",
                    "Se quiser ver mais fluidez, o próximo passo é um monitor com taxa de atualização maior. Fora isso, não há nada para trocar.",
                    "Placa de vídeo e processador: trocar agora não muda o que você vê.", n);
            }
            return new UpgradeAdvice("gpu", "A placa de vídeo é o limite deste PC",
                $"{basis}, a placa de vídeo trabalhou a {gpu:0}% em média, com {fps:0} FPS. Ela está entregando tudo o que tem.",
                "Uma placa de vídeo mais forte é o upgrade que mais aumenta o FPS aqui. Confira se a fonte tem potência e conectores para a nova.",
                "Processador e memória têm folga: trocar um deles agora não aumenta o FPS.", n);
        }
        if (gpu < 75)
        {
            if (cappedAtMonitor || cappedAtDriver)
            {
                return new UpgradeAdvice("none", "Nenhum upgrade necessário agora",
                    $"{basis}, o jogo ficou estável em {fps:0} FPS com a placa de vídeo a {gpu:0}%. Há um limite de quadros ligado (V-Sync, limitador ou a taxa do monitor) e o PC cumpre com folga.",
                    "Se quiser mais FPS, aumente ou desligue o limite de quadros no jogo antes de pensar em peça.",
                    "Nenhuma peça está segurando o desempenho.", n);
            }
            return new UpgradeAdvice("cpu", "O processador é o limite deste PC",
                $"{basis}, a placa de vídeo ficou em {gpu:0}% com {fps:0} FPS: ela tem força sobrando e espera o processador.",
                "Um processador mais rápido por núcleo é o upgrade que mais rende. Antes, confira no jogo se não há limite de FPS ou V-Sync ligado, e no Check-up se a memória está com XMP/EXPO.",
                "Uma placa de vídeo mais forte não aumentaria o FPS nesses jogos.", n);
        }
        return new UpgradeAdvice("balanced", "PC equilibrado: nenhuma peça segura as outras",
            $"{basis}, a placa de vídeo trabalhou a {gpu:0}% com {fps:0} FPS, sem memória cheia nem temperatura alta.",
            "Não há um upgrade óbvio. Quando quiser mais FPS, a placa de vídeo é a peça que mais influencia.",
            "Trocar só processador ou só memória traria pouco ganho.", n);
    }
}
