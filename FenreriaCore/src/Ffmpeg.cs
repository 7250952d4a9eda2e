using System.Text.RegularExpressions;

namespace Fenreria.Core;

/// <summary>
/// FFmpeg do clipe instantâneo (DVR): grava segmentos MPEG-TS em buffer circular com o primeiro codificador
/// H.264 que funciona no computador e depois concatena os segmentos com `-c copy` num .mp4 sem recompressão.
/// </summary>
public static class Ffmpeg
{
    /// <summary>Pacote do WinGet que instala o FFmpeg.</summary>
    public const string Package = "Gyan.FFmpeg";

    /// <summary>Duração de cada segmento .ts do buffer, em segundos.</summary>
    public const int SegmentSeconds = 2;

    private static readonly object Gate = new();
    private static string? _path, _filters, _encoder;
    private static System.Collections.Generic.List<string>? _encoders;

    /// <summary>Esquece o caminho, os filtros e os codificadores detectados (nova detecção na próxima chamada).</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _path = null;
            _filters = null;
            _encoder = null;
            _encoders = null;
        }
    }

    /// <summary>Caminho do ffmpeg: ao lado do .exe (onde o app o baixa), no WinGet ou no PATH.</summary>
    public static string? Find()
    {
        lock (Gate)
        {
            // The cached path is rechecked on disk in case the file was removed since.
            if (_path is not null && System.IO.File.Exists(_path)) return _path;
            var candidates = new System.Collections.Generic.List<string>
            {
                System.IO.Path.Combine(System.AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe"),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WinGet", "Links", "ffmpeg.exe"),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "WinGet", "Links", "ffmpeg.exe"),
            };
            foreach (var dir in (System.Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Malformed PATH entries throw in Path.Combine and are skipped.
                try { candidates.Add(System.IO.Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe")); } catch { }
            }
            return _path = System.Linq.Enumerable.FirstOrDefault(candidates, p =>
            {
                try { return System.IO.File.Exists(p); } catch { return false; }
            });
        }
    }

    public static bool Installed => Find() is not null;

    /// <summary>Roda o ffmpeg com os args dados (com -nostdin -hide_banner na frente); devolve (exit, stderr).</summary>
    public static (int Exit, string Err) Run(string args, int timeoutMs = 120000)
    {
        var ff = Find();
        return ff is null ? (-1, "FFmpeg não encontrado") : Proc.Run(ff, "-nostdin -hide_banner " + args, timeoutMs);
    }

    public static bool HasFilter(string name)
    {
        string filters;
        lock (Gate)
        {
            // The filter list is fetched once and cached until Reset.
            filters = _filters ??= Run("-filters", 15000).Err;
        }

        // The name must be whitespace-bounded so e.g. "scale" does not match "scale_cuda".
        return System.Text.RegularExpressions.Regex.IsMatch(filters, "\\s" + System.Text.RegularExpressions.Regex.Escape(name) + "\\s");
    }

    /// <summary>Todo codificador H.264 que funciona de verdade (teste de 5 frames), na ordem de preferência.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Encoders()
    {
        lock (Gate)
        {
            if (_encoders is not null) return _encoders;
            var found = new System.Collections.Generic.List<string>();
            foreach (var c in new[] { "h264_nvenc", "h264_amf", "h264_qsv", "h264_mf", "libx264" })
            {
                // Encoding 5 synthetic frames proves the driver and hardware really work, not just
                // that the encoder is compiled in.
                if (Run("-loglevel error -f lavfi -i color=c=black:s=1280x720:r=30 -frames:v 5 -c:v " + c + " -f null -", 20000).Exit == 0)
                    found.Add(c);
            }
            return _encoders = found;
        }
    }

    public static string Encoder()
    {
        lock (Gate)
        {
            if (_encoder is not null) return _encoder;
            foreach (var c in new[] { "h264_nvenc", "h264_amf", "h264_qsv", "h264_mf", "libx264" })
            {
                if (Run("-loglevel error -f lavfi -i color=c=black:s=1280x720:r=30 -frames:v 5 -c:v " + c + " -f null -", 20000).Exit == 0)
                    return _encoder = c;
            }
            // Empty string caches "none works" so the slow probes are not repeated; callers check
            // Length == 0.
            return _encoder = "";
        }
    }

    /// <summary>Nome humano do codificador (aparece na UI em vez da sigla).</summary>
    public static string EncoderName(string enc) => enc switch
    {
        "h264_nvenc" => "placa de vídeo NVIDIA",
        "h264_amf" => "placa de vídeo AMD",
        "h264_qsv" => "vídeo integrado Intel",
        "h264_mf" => "codificador do Windows",
        "libx264" => "processador",
        _ => "nenhum",
    };

    /// <summary>
    /// 0 = leve, 1 = padrão, 2 = alta. O cap de taxa acompanha a escolha como teto de segurança.
    /// </summary>
    public static string VideoArgs(string enc, int quality)
    {
        var q = System.Math.Clamp(quality, 0, 2);
        // libx264 é CRF: usa a chave do NVENC menos 2.
        var cap = new[] { "8M", "18M", "40M" }[q];
        var maxk = new[] { "12M", "30M", "60M" }[q];
        var cq = new[] { 30, 25, 20 }[q];
        return enc switch
        {
            "h264_nvenc" => $"-c:v h264_nvenc -preset p4 -rc vbr -cq {cq} -b:v 0 -maxrate {maxk} -g 60",
            "libx264" => $"-c:v libx264 -preset ultrafast -crf {cq - 2} -maxrate {maxk} -bufsize {maxk} -g 60 -pix_fmt yuv420p",
            _ => $"-c:v {enc} -b:v {cap} -maxrate {maxk} -g 60",
        };
    }

    /// <summary>
    /// Fonte de captura pronta (com ou sem hwdownload pro libx264). Com hwnd != 0 usa o gfxcapture (WGC,
    /// Win10 2004+): captura a PRÓPRIA JANELA do jogo, nunca o que fica na frente. O ddagrab só entra se a
    /// build do ffmpeg não tem o gfxcapture.
    /// </summary>
    public static string Source(long hwnd, int fps = 60, bool download = false)
    {
        var dl = download ? ",hwdownload,format=bgra,format=nv12" : "";
        return HasFilter("gfxcapture")
            // width/height=-2: largura/altura reais da janela, arredondadas pra PAR (o Rainbow Six no 16:10 dava
            // ímpar e o nvenc recusava com -22 a cada segmento).
            ? (hwnd != 0 ? $"gfxcapture=hwnd={hwnd}:max_framerate={fps}:width=-2:height=-2:capture_cursor=1"
                          : $"gfxcapture=monitor_idx=0:max_framerate={fps}:width=-2:height=-2") + dl
            : $"ddagrab=output_idx=0:framerate={fps}{dl}";
    }

    /// <summary>Janela real (gfxcapture) ou monitor inteiro (ddagrab) — troca o que mostra em vez de reiniciar a captura.</summary>
    public static bool CapturesWindow(long hwnd) => hwnd != 0 && HasFilter("gfxcapture");

    /// <summary>
    /// Monta o comando do DVR: captura da fonte, áudio opcional vindo de um pipe nomeado e segmentos .ts
    /// gravados em buffer circular na pasta dada.
    /// </summary>
    public static string RecorderArgs(string source, string enc, int quality, string? audioPipe, int sampleRate, int channels, string dir, int bufferSeconds)
    {
        // Example: 30 s buffer → max(8, 15+4) = 19 segments of 2 s before seg_000 is overwritten,
        // leaving headroom beyond the buffer.
        var wrap = System.Math.Max(8, bufferSeconds / 2 + 4); // segmentos suficientes pro buffer, com folga
        // Audio arrives as raw 32-bit float PCM on a named pipe, so the format, rate and channel
        // count must be given explicitly; the writer must match them.
        var ain = audioPipe is null ? "" : $"-f f32le -ar {sampleRate} -ac {channels} -i \\\\.\\pipe\\{audioPipe} ";
        // aresample async stretches or pads audio to the video clock, since the pipe has no
        // timestamps.
        var map = audioPipe is null ? "-map 0:v " : "-map 0:v -map 1:a -af aresample=async=1000 -c:a aac -b:a 160k ";
        // Run is not used because it would add -nostdin -hide_banner again; this string is for
        // launching the long-lived recorder process separately.
        return $"-nostdin -hide_banner -loglevel warning -f lavfi -i {source} {ain}{map}{VideoArgs(enc, quality)} " +
               $"-f segment -segment_time {SegmentSeconds} -segment_wrap {wrap} -reset_timestamps 1 \"{System.IO.Path.Combine(dir, "seg_%03d.ts")}\"";
    }

    /// <summary>Concatena .ts em .mp4 sem recompressão (concat demuxer + faststart).</summary>
    public static bool Concat(System.Collections.Generic.IReadOnlyList<string> segments, string listFile, string output)
    {
        // Single quotes inside paths are closed, escaped and reopened, the quoting the concat
        // demuxer accepts.
        System.IO.File.WriteAllLines(listFile, System.Linq.Enumerable.Select(segments, f => "file '" + f.Replace("'", "'\\''") + "'"));
        var (ex, _) = Run($"-loglevel error -y -f concat -safe 0 -i \"{listFile}\" -c copy -movflags +faststart \"{output}\"", 60000);
        // A file of 1024 bytes or less is treated as failure because ffmpeg can exit 0 after
        // writing only a header.
        return ex == 0 && System.IO.File.Exists(output) && new System.IO.FileInfo(output).Length > 1024;
    }

    public sealed record MediaInfo(double Seconds, int Width, int Height, bool HasAudio);

    /// <summary>Duração/resolução de um arquivo via `ffmpeg -i` (que falha de propósito sem saída, mas dá o "Duration:").</summary>
    public static MediaInfo? Probe(string file)
    {
        var (_, err) = Run($"-i \"{file}\"", 15000);
        // Parsed from stderr text; -i without an output exits non-zero, so the exit code is
        // ignored on purpose.
        var dm = System.Text.RegularExpressions.Regex.Match(err, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (!dm.Success) return null;
        var secs = int.Parse(dm.Groups[1].Value) * 3600 + int.Parse(dm.Groups[2].Value) * 60 +
                   double.Parse(dm.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Width and height fall back to 0 when no video stream line matches; callers must handle a
        // 0×0 result.
        var vm = System.Text.RegularExpressions.Regex.Match(err, @"Video:.*?[\s,](\d{2,5})x(\d{2,5})[\s,\[]");
        return new MediaInfo(secs, vm.Success ? int.Parse(vm.Groups[1].Value) : 0, vm.Success ? int.Parse(vm.Groups[2].Value) : 0, err.Contains("Audio:"));
    }

    /// <summary>Frame do instante <paramref name="at"/> como imagem (jpg, 480px de largura) pro thumbnail da lista.</summary>
    public static bool Thumbnail(string file, string jpg, double at = 1.0)
    {
        var (ex, _) = Run($"-loglevel error -y -ss {at.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} -i \"{file}\" -frames:v 1 -vf scale=480:-2 -q:v 4 \"{jpg}\"", 20000);
        return ex == 0 && System.IO.File.Exists(jpg);
    }

    /// <summary>Corta [start,end] sem recompressão (chaveia só em fronteiras de keyframe — ~2s de imprecisão, ok pra highlights).</summary>
    public static bool Trim(string src, string dst, double start, double end)
    {
        // Negative times clamp to 0; invariant culture keeps a dot as decimal separator whatever
        // the system locale.
        string F(double x) => System.Math.Max(0, x).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // -ss before -i seeks on the input, so the cut snaps to keyframes; make_zero shifts
        // timestamps so the output starts at 0.
        var (ex, _) = Run($"-loglevel error -y -ss {F(start)} -to {F(end)} -i \"{src}\" -c copy -avoid_negative_ts make_zero -movflags +faststart \"{dst}\"", 120000);
        return ex == 0 && System.IO.File.Exists(dst) && new System.IO.FileInfo(dst).Length > 1024;
    }

    /// <summary>
    /// Reduz o clipe pra caber no upload do canal de clipes. Recodifica com bitrate calculado pra duração +
    /// resolução que cai 1080→720→480 e fps 60→30 conforme o orçamento aperta, tentando fatores cada vez menores
    /// até caber. Sempre sai .mp4 faststart pra reproduzir no navegador na hora.
    /// </summary>
    public static bool Compact(string src, string dst, long maxBytes)
    {
        var info = Probe(src);
        if (info is null || info.Seconds <= 0.5) return false;
        var encs = Encoders();
        if (encs.Count == 0) return false;
        // libx264 is preferred here because -b:v with -bufsize gives steadier size control;
        // otherwise the first working hardware encoder is used.
        var enc = System.Linq.Enumerable.Contains(encs, "libx264") ? "libx264" : encs[0];
        // Each pass aims lower because encoders overshoot the target bitrate; the first output
        // that fits wins, and later passes overwrite dst.
        foreach (var factor in new[] { 0.93, 0.80, 0.66 })
        {
            var audioBps = info.HasAudio ? 128000 : 0;
            // Budget in bits per second: maxBytes*8*factor/seconds minus audio, clamped to 250
            // kb/s–8 Mb/s. Example: 24117248 bytes, 60 s, factor 0.93, audio on → about 2.99 Mb/s
            // minus 128000 ≈ 2.86 Mb/s, which lands in the 720p/30 fps tier.
            var videoBps = System.Math.Clamp(maxBytes * 8.0 * factor / info.Seconds - audioBps, 250_000, 8_000_000);
            var height = videoBps >= 4_500_000 ? 1080 : videoBps >= 1_400_000 ? 720 : 480;
            var fps = videoBps >= 4_500_000 ? 60 : 30;
            var vk = (int)(videoBps / 1000);
            var vcodec = enc == "libx264"
                ? $"-c:v libx264 -preset veryfast -b:v {vk}k -maxrate {vk}k -bufsize {vk * 2}k -pix_fmt yuv420p"
                : $"-c:v {enc} -b:v {vk}k -maxrate {vk}k -pix_fmt nv12";
            var acodec = info.HasAudio ? "-c:a aac -b:a 128k -ac 2" : "-an";
            // min(height,ih) never upscales a smaller source; -2 keeps the width even for H.264.
            var vf = $"scale=-2:'min({height},ih)'" + $",fps={fps}";
            var (ex, _) = Run($"-loglevel error -y -i \"{src}\" -vf \"{vf}\" {vcodec} {acodec} -movflags +faststart \"{dst}\"", 900000);
            if (ex == 0 && System.IO.File.Exists(dst))
            {
                var sz = new System.IO.FileInfo(dst).Length;
                if (sz > 1024 && sz <= maxBytes) return true;
            }
        }
        // No factor fit (or every encode failed): drop the partial output so a caller never sees
        // an oversized dst.
        try { System.IO.File.Delete(dst); } catch { }
        return false;
    }

    /// <summary>
    /// Versão vertical 1080×1920 (9:16) do clipe, recortando o centro da imagem. Sempre reencoda — o clipe do
    /// DVR nasce horizontal.
    /// </summary>
    public static bool Vertical(string src, string dst)
    {
        var enc = Encoder();
        if (enc.Length == 0) return false;
        // crop antes do scale precisa ser par (trunc(.)*2): o nvenc recusa ímpar com -22 e o clipe sai vazio
        var (ex, _) = Run($"-loglevel error -y -i \"{src}\" -vf \"crop=trunc(ih*9/16/2)*2:ih,scale=1080:1920\" {VideoArgs(enc, 2)} -c:a copy -movflags +faststart \"{dst}\"", 600000);
        return ex == 0 && System.IO.File.Exists(dst) && new System.IO.FileInfo(dst).Length > 1024;
    }
}
