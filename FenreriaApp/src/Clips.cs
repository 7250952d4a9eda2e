using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using NAudio.Wave;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Motor da clipagem contínua (assinatura). Grava a janela do jogo em
/// segmentos rolantes, com o som do PC quando ligado. Ao apertar o atalho,
/// une os últimos segundos num arquivo compartilhável.
/// </summary>

public static class Clips
{
    /// <summary>Atalho principal (padrão).</summary>
    public const string HotkeyText = "Ctrl+Shift+F9";

    static readonly object Gate = new();
    static Process? _ff;
    static WasapiLoopbackCapture? _capture;
    static NamedPipeServerStream? _pipe;
    static System.Collections.Concurrent.BlockingCollection<byte[]>? _queue;
    static System.Threading.Timer? _filler;
    static string _dir = "";
    static string _log = "";
    static bool _starting;
    static (string Codec, bool Download)? _works;    // quem gravou uma vez grava de novo

    /// <summary>Avisa a janela que um estado mudou.</summary>
    public static event Action? Changed;

    /// <summary>Detalhe do motivo da última falha.</summary>
    public static string LastError { get; private set; } = "";

    /// <summary>Caminho do último clipe salvo (para abrir/compartilhar).</summary>
    public static string LastClip { get; private set; } = "";

    /// <summary>Jogo da gravação atual.</summary>
    public static string Game { get; private set; } = "";

    /// <summary>Codificador de vídeo em uso.</summary>
    public static string Encoder { get; private set; } = "";

    public static bool Recording { get { var f = _ff; return f is { HasExited: false }; } }
    public static DateTime Since { get; private set; }
    public static bool WindowOnly { get; private set; }      // captura só a janela
    public static bool HasAudio { get; private set; }        // som dentro do clipe
    public static bool StartedByGame { get; private set; }   // ligou sozinho com o jogo
    public static bool Saving { get; private set; }

    static string BufferDir => Path.Combine(AppState.DataDir, "clipbuffer");

    /// <summary>Liga a gravação em volta de uma janela já achada. Idempotente.</summary>
    public static Task<bool> StartAsync(string game, long hwnd, bool byGame)
        => Task.Run(() => Start(game, hwnd, byGame));

    static bool Start(string game, long hwnd, bool byGame)
    {
        // Setting _starting under the lock means only one start runs at a time. A second caller
        // returns false instead of waiting, or true if a recording is already live.
        lock (Gate)
        {
            if (Recording) return true;
            if (_starting) return false;
            _starting = true;
        }
        try
        {
            LastError = "";
            if (!Features.IsEnabled("clipes")) { LastError = "Recurso disponível na assinatura."; return false; }
            if (!Ffmpeg.Installed) { LastError = "O motor de gravação (FFmpeg) não está instalado."; return false; }

            var encoders = Ffmpeg.Encoders();
            if (encoders.Count == 0) { LastError = "Nenhum codificador de vídeo funcionou neste PC."; return false; }

            // modos a tentar, o que já deu certo primeiro: cada codificador
            // direto e, depois, pela memória
            var combos = new List<(string Codec, bool Download)>();
            // The combo that worked last time is tried first, but only if its codec is still in
            // the current encoder list. Distinct later drops its duplicate entry.
            if (_works is { } ok && encoders.Contains(ok.Codec)) combos.Add(ok);
            foreach (var c in encoders)
            {
                // For these two codecs, the direct mode is tried before the mode that goes through
                // memory. Every other codec is tried only through memory.
                bool canDirect = c is "h264_nvenc" or "h264_amf";
                if (canDirect) combos.Add((c, false));
                combos.Add((c, true));
            }

            var set = AppState.Settings;
            string encoder = "";
            var log = new List<string>();
            foreach (var (enc, download) in combos.Distinct())
            {
                // 1º na janela do jogo (menos processamento); se não der,
                // tela inteira
                if (Launch(game, hwnd, enc, download, set)
                    || (hwnd != 0 && Launch(game, 0, enc, download, set)))
                {
                    encoder = enc;
                    _works = (enc, download);
                    break;
                }
                log.Add(enc + (download ? " (pela memória)" : "") + ": " + _log);
            }
            if (encoder.Length == 0)
            {
                Cleanup();
                try { File.WriteAllLines(Path.Combine(AppState.DataDir, "clipes_erro.txt"), log); } catch { }
                LastError = "A gravação não funcionou neste PC com nenhum dos modos de vídeo. " +
                            "Atualize o driver da placa de vídeo e tente de novo; o detalhe técnico " +
                            "vai no diagnóstico (Configurações, Exportar diagnóstico).";
                return false;
            }

            Game = game;
            Since = DateTime.Now;
            StartedByGame = byGame;
            Encoder = encoder;
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; Cleanup(); return false; }
        finally { _starting = false; Raise(); }
    }

    static bool Launch(string game, long hwnd, string enc, bool download, Settings set)
    {
        // Cleanup runs before every attempt, so a failed try never leaves its process, pipe or
        // capture alive for the next combo.
        Cleanup();                           // outra gravação que tenha ficado pendurada
        _dir = BufferDir;
        Directory.CreateDirectory(_dir);

        string? pipeName = null;
        int rate = 48000, ch = 2;
        if (set.ClipAudio)
        {
            try
            {
                _capture = new WasapiLoopbackCapture();   // padrão = saída padrão
                rate = _capture.WaveFormat.SampleRate;
                ch = _capture.WaveFormat.Channels;
                // Only 32-bit float loopback is accepted. Any other format falls into the catch
                // below, and the recording goes ahead with video only.
                if (_capture.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat || _capture.WaveFormat.BitsPerSample != 32)
                    throw new NotSupportedException("formato de som não suportado");

                pipeName = "tptclip_" + Environment.ProcessId + "_" + Environment.TickCount64;
                // The pipe name adds the process id and a tick count, so two runs or two attempts
                // never reuse the same name. The output buffer is 1 MiB.
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.None, 0, 1 << 20);
            }
            catch   // sem som: grava mesmo assim, só o vídeo
            {
                _capture?.Dispose(); _capture = null;
                _pipe?.Dispose(); _pipe = null;
                pipeName = null;
            }
        }

        string args = Ffmpeg.RecorderArgs(Ffmpeg.Source(hwnd, 60, download), enc,
            set.ClipQuality, pipeName, rate, ch, _dir, Math.Max(30, set.ClipSeconds));
        var ff = new Process
        {
            StartInfo = new ProcessStartInfo(Ffmpeg.Find(), args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        _log = "";
        ff.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log = e.Data!.Trim(); };
        ff.Exited += (_, _) =>
        {
            // Exited can fire for a process that has already been replaced or cleaned up. Only the
            // current _ff may clear shared state, or it would tear down a newer recording.
            if (!ReferenceEquals(_ff, ff)) return;            // outra gravação já assumiu
            // Any stderr line is read as a failure of the video mode. Clearing the remembered
            // combo makes the next start try every encoder again.
            if (_log.Length > 0)                              // falhou: lembra pro próximo start
            {
                _works = null;
                try { File.WriteAllText(Path.Combine(AppState.DataDir, "clipes_erro.txt"), enc + ": " + _log); } catch { }
            }
            LastError = _log.Length > 0
                ? "A gravação parou por uma falha do modo de vídeo. Clique em Gravar de novo: o programa tenta outro modo."
                : "A gravação parou: a janela do jogo foi fechada.";
            Cleanup();
            Raise();
        };

        // o worker sai na mesma hora se a config estiver errada
        ff.Start();
        ff.BeginErrorReadLine();
        // vídeo com prioridade: o jogo não pode sofrer farpa com a captura
        try { ff.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }

        if (_capture is not null && _pipe is not null) StartAudio(_capture, _pipe);

        // bom = segmento gravado E crescendo.
        var clock = Stopwatch.StartNew();
        long since = -1;
        while (clock.ElapsedMilliseconds < 12000)
        {
            if (ff.HasExited) { LastError = "A gravação não começou: " + (_log.Length > 0 ? _log : "erro desconhecido."); ff.Dispose(); return false; }
            // A recording counts as started only once a non-empty segment file exists. It then has
            // to keep running for another 2.5 s, all within a 12 s limit.
            if (since < 0 && Directory.EnumerateFiles(_dir, "seg_*.ts").Any(f => new FileInfo(f).Length > 0))
                since = clock.ElapsedMilliseconds;
            if (since >= 0 && clock.ElapsedMilliseconds - since > 2500) break;
            Thread.Sleep(100);
        }
        // The process may exit in the gap between the last loop check and this line. In that case
        // this attempt still counts as a failure, as does a segment that appeared too late for
        // the 2.5 s check. A failed attempt's process is disposed here, as _ff never holds it.
        if (ff.HasExited) { ff.Dispose(); return false; }
        if (since < 0 || clock.ElapsedMilliseconds - since <= 2500)
        {
            try { ff.Kill(); } catch { }
            ff.Dispose();
            LastError = "A gravação não começou: nenhum vídeo foi produzido.";
            return false;
        }

        _ff = ff;
        WindowOnly = Ffmpeg.CapturesWindow(hwnd);
        HasAudio = pipeName is not null;
        return true;
    }

    static void StartAudio(WasapiLoopbackCapture capture, NamedPipeServerStream pipe)
    {
        var queue = _queue = new System.Collections.Concurrent.BlockingCollection<byte[]>();
        var format = capture.WaveFormat;
        long bytes = 0;                      // total escrito no relógio: põe SILÊNCIO quando o jogo fica quieto
        var clock = Stopwatch.StartNew();

        capture.DataAvailable += (_, e) =>
        {
            // After CompleteAdding the queue refuses new items, and the capture may hand over its
            // reused buffer one last time. Returning early here avoids copying into a closed
            // queue.
            if (e.BytesRecorded == 0 || queue.IsAddingCompleted) return;  // fim: não toca no buffer reutilizado
            var copy = new byte[e.BytesRecorded];
            Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
            Interlocked.Add(ref bytes, copy.Length);
            try { queue.Add(copy); } catch { }
        };

        // The sender thread blocks in WaitForConnection until FFmpeg opens the pipe, and then
        // drains the queue in arrival order. Because the pipe is created with a single instance,
        // only one reader can ever connect. Any write error ends the thread quietly, which is how
        // Cleanup stops it after disposing the pipe.
        var t = new Thread(() =>
        {
            try
            {
                pipe.WaitForConnection();
                foreach (var b in queue.GetConsumingEnumerable()) pipe.Write(b, 0, b.Length);
            }
            catch { }
        })
        { IsBackground = true, Name = "clipes-som" };
        t.Start();

        capture.StartRecording();

        // Completa o relógio se o pacote parar de vir.
        int filling = 0;
        _filler = new System.Threading.Timer(_ =>
        {
            // Timer callbacks can overlap when one of them runs late. The flag lets only one
            // compute padding at a time, so the same gap is never filled twice.
            if (Interlocked.Exchange(ref filling, 1) == 1) return; // já está preenchendo (alguém chegou atrasado)
            try
            {
                // Padding is the audio the wall clock expects, minus what has already been queued,
                // minus 200 ms of slack. Example at 48000 Hz, stereo, 32-bit float (384000
                // bytes/s): after 3 s with 1000000 bytes queued, pad = 1152000 - 1000000 - 76800 =
                // 75200 bytes of silence.
                long pad = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond)
                         - Interlocked.Read(in bytes)
                         - format.AverageBytesPerSecond / 5;     // 200 ms de tolerância (variações de latência)
                if (pad <= 0 || queue.IsAddingCompleted) return;
                // Rounding down to BlockAlign keeps every chunk a whole number of sample frames.
                // Without it the channels would be swapped for the rest of the stream.
                pad -= pad % format.BlockAlign;
                Interlocked.Add(ref bytes, pad);
                queue.Add(new byte[pad]);
            }
            catch { }
            finally { filling = 0; }
        }, null, 200, 100);
    }

    public static void Stop() { Cleanup(); Raise(); }

    static void Cleanup()
    {
        lock (Gate)
        {
            var ff = _ff; _ff = null;
            try { _filler?.Dispose(); } catch { }
            _filler = null;
            // StopRecording raises one last DataAvailable. The queue is completed after it, so the
            // handler's check sees the closed state.
            try { _capture?.StopRecording(); } catch { }      // dispara DataAvailable final
            try { _queue?.CompleteAdding(); } catch { }
            _queue = null;
            // The process is killed with its whole tree and given up to 3 s to exit. Only after
            // that is the buffer folder deleted, so the files are no longer in use.
            try { if (ff is { HasExited: false }) { ff.Kill(entireProcessTree: true); ff.WaitForExit(3000); } } catch { }
            try { ff?.Dispose(); } catch { }
            try { _pipe?.Dispose(); } catch { }    // a thread leitora sai do Write com erro
            _pipe = null;
            try { _capture?.Dispose(); } catch { }
            _capture = null;
            // Deleting the folder throws away every rolling segment, so nothing can be saved once
            // a recording stops.
            try { if (_dir.Length > 0 && Directory.Exists(_dir)) Directory.Delete(_dir, true); } catch { }
            StartedByGame = false;
        }
    }

    /// <summary>Segundos disponíveis agora (para o botão Salvar não prometer mais do que tem).</summary>
    public static int Buffered
        => Recording ? (int)Math.Min((DateTime.Now - Since).TotalSeconds, Math.Max(30, AppState.Settings.ClipSeconds)) : 0;

    /// <summary>
    /// Junta os últimos segundos num clipe. Devolve o caminho, ou null se não der.
    /// </summary>
    public static Task<string?> SaveAsync(int seconds, string? root = null)
        => Task.Run(() => Save(seconds, root));

    /// <summary>
    /// Atalho: salva os últimos segundos na hora e avisa o resultado.
    /// </summary>
    public static async void Hotkey()
    {
        if (!Recording)
        {
            MainWindow.Notify("A clipagem está parada. Ligue em Clipes para gravar durante o jogo.");
            return;
        }

        string? path = await SaveAsync(AppState.Settings.ClipSeconds);
        if (path is not null)
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            MainWindow.Notify("Clipe salvo: " + Path.GetFileName(path));
        }
        else
            MainWindow.Notify("Clipe não salvo. " + LastError);
    }

    static string? Save(int seconds, string? root)
    {
        // Saving is checked and set under the lock, so of two saves arriving at almost the same
        // moment only one gets past this check.
        lock (Gate)
        {
            if (!Recording || Saving) return null;
            Saving = true;
        }
        Raise();
        try
        {
            string dir = _dir;

            List<FileInfo> Segments()
                => new DirectoryInfo(dir).GetFiles("seg_*.ts").OrderBy(f => f.LastWriteTimeUtc).ToList();

            // espera pelo menos um segmento NOVO entrar: o seg_* de agora ainda
            // está sendo escrito e pode estar cheio de lixo
            string? last = Segments().LastOrDefault()?.Name;
            var clock = Stopwatch.StartNew();
            // Waits up to 2.8 s for a new segment to appear, so the segment that was being written
            // at the hotkey press is finished before it is used.
            while (clock.ElapsedMilliseconds < 2800 && Recording && Segments().LastOrDefault()?.Name == last)
                Thread.Sleep(80);

            // exclui sempre o último (ele tá sendo gravado)
            var all = Segments();
            // The newest file is still being written and is left out. When it is the only file, it
            // is kept so there is something to save.
            if (all.Count > 1)
                all.RemoveAt(all.Count - 1);

            // segmentos de 2 s: quantos cobrem os segundos pedidos
            int count = Math.Max(1, (int)Math.Ceiling(seconds / (double)Ffmpeg.SegmentSeconds));

            var segs = all.Where(f => f.Length > 0).TakeLast(count).Select(f => f.FullName).ToList();
            if (segs.Count == 0) { LastError = "Ainda não há nada gravado para salvar."; return null; }

            string outDir = root ?? ClipStore.Root(AppState.Settings);
            string path = ClipStore.NewPath(outDir, Game, DateTime.Now, "");
            string list = Path.Combine(dir, "lista.txt");
            if (!Ffmpeg.Concat(segs, list, path))
            {
                LastError = "Não foi possível montar o clipe.";
                return null;
            }

            LastClip = path;
            LastError = "";
            return path;
        }
        catch (Exception ex) { LastError = ex.Message; return null; }
        finally { Saving = false; Raise(); }
    }

    /// <summary>Início e fim do jogo em execução.</summary>
    public static void OnGameStart(string game, int pid)
    {
        if (!AppState.Settings.ClipsEnabled || AppState.Headless || Recording) return;

        long hwnd = 0;
        // If the process is already gone or has no window, hwnd stays 0 and the recording falls
        // back to the full screen.
        try { using var p = Process.GetProcessById(pid); hwnd = p.MainWindowHandle.ToInt64(); } catch { }
        StartAsync(game, hwnd, true);
    }

    public static void OnGameEnd()
    {
        if (StartedByGame) Stop();
    }

    static void Raise()
    {
        var app = Application.Current;
        // State changes come from worker threads and Exited callbacks, so the event is marshalled
        // to the UI dispatcher. Without a running Application nothing is raised.
        _ = app?.Dispatcher.BeginInvoke(() => Changed?.Invoke());
    }
}
