/*
 * Runs a scripted end-to-end pass over the live window. RunUiTest moves to each page through Go,
 * reads named controls, clicks switches and buttons, and waits either with fixed delays or with
 * bounded polling loops. Each assertion goes through the local Check helper, which keeps pass and
 * fail counters and builds the report in a StringBuilder. Many steps change the registry,
 * settings, themes or the overlay and then undo or restore them, comparing Reg snapshots taken
 * before and after. An exception inside the try is logged as one failure and ends the remaining
 * steps, but the settings restore, the report write and Close still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenreria.App.Pages;
using Fenreria.Core;

namespace Fenreria.App;

public partial class MainWindow
{
    // Percorre as telas, confere cada recurso e grava o relatório no arquivo indicado.
    public async Task RunUiTest(string file)
    {
        // Collects one line per assertion, a blank line and a totals line; it is written to disk
        // only after every step has finished or the catch has run.
        var log = new StringBuilder();
        // Updated only by Check, so the totals in the report always match the number of OK and
        // FALHA lines above them.
        int pass = 0, fail = 0;

        // Records every result. "OK   " is padded to the width of "FALHA" so the names line up in
        // the report. The detail is added after a dash only when it is non-empty, so a check with
        // "" detail produces a single short line.
        void Check(bool ok, string name, string detail)
        {
            if (ok) pass++; else fail++;
            log.AppendLine($"{(ok ? "OK   " : "FALHA")} {name}{(string.IsNullOrEmpty(detail) ? "" : " — " + detail)}");
        }
        // The test changes these two settings; the user's values are put back at the end.
        var userClipsDir = AppState.Settings.ClipsDir;
        var userRestorePoint = AppState.Settings.RestorePointBeforeBatch;

        // The whole scenario sits in one try. The first unexpected exception, including one from
        // First or a cast on a missing control, stops every later step and produces one FALHA line
        // with the full exception text.
        try
        {
            // Each page is reached through Go and cast to its concrete type, so a mismatch throws
            // into the catch. The 3.5 s wait comes before any value on the dashboard is read.
            var dash = (DashboardPage)await Go(NavDash);
            await Task.Delay(3500);
            var score = dash.FindName("ScoreText") as TextBlock;
            // TryParse returns false on a null text, so a missing ScoreText fails the check
            // instead of throwing. The value must lie in 0 to 100 inclusive.
            Check(int.TryParse(score?.Text, out var scoreValue) && scoreValue >= 0 && scoreValue <= 100, "Painel mostra a nota", score?.Text ?? "");
            var cpu = (dash.FindName("CpuVal") as TextBlock)?.Text ?? "";
            var ram = (dash.FindName("RamVal") as TextBlock)?.Text ?? "";
            var gpu = (dash.FindName("GpuVal") as TextBlock)?.Text ?? "";
            // Only CPU and RAM have to end with '%'. The GPU text appears in the detail but is not
            // tested.
            Check(cpu.EndsWith('%') && ram.EndsWith('%'), "Painel mostra CPU e memória ao vivo", $"CPU {cpu}, RAM {ram}, GPU {gpu}");
            var parts = new[] { "Cpu", "Gpu", "Ram", "Disk", "Board", "Mon" };
            var models = parts.Select(k => PartModel(dash, k)).ToList();
            var arts = parts.Select(k => PartArtOf(dash, k)).ToList();
            // Three conditions must all hold. Each of the six model texts must be non-empty and no
            // longer the "Lendo…" placeholder. At least five of the six art elements must have a
            // Part set. All six art elements must exist and be laid out wider than 60 and taller
            // than 40, so one part may lack a Part but must still be drawn at size.
            Check(models.All(m => m.Length > 0 && m != "Lendo…")
                  && arts.Count(a => a?.Part != null) >= 5
                  && arts.All(a => a != null && a.ActualWidth > 60 && a.ActualHeight > 40),
                "Painel mostra o modelo e o desenho de cada peça", string.Join(" | ", models));
            var mon = (dash.FindName("MonVal") as TextBlock)?.Text ?? "";
            // The refresh-rate text only has to end with "Hz". Its number is not parsed.
            Check(mon.EndsWith("Hz"), "Painel mostra a taxa de atualização do monitor", mon);

            var tweaks = (TweaksPage)await Go(NavTweaks);
            // Only checkboxes bound to a TweakVM count as switches. The check compares counts with
            // the catalog and does not match individual entries.
            var switches = Find<CheckBox>(tweaks).Where(c => c.DataContext is TweakVM).ToList();
            Check(switches.Count == AppState.Catalog.Count, "Otimizações lista o catálogo inteiro", switches.Count + " itens");
            // The candidate must be off, unlocked, rated Risk.Seguro, and made only of RegOp
            // operations, so its whole effect can be captured with Reg.Snapshot and compared after
            // the undo. All returns true on an empty Ops list, so a tweak with no operations would
            // also qualify.
            var toggle = switches.FirstOrDefault(c => c.DataContext is TweakVM t && !t.IsOn && !t.Locked
                && t.Tweak.Risk == Risk.Seguro && t.Tweak.Ops.All(o => o is RegOp));
            if (toggle == null)
            {
                // Finding no candidate counts as a failure, not as a skipped step.
                Check(false, "Otimizações: achar um item desligado para testar", "todos já estão ativos ou bloqueados");
            }
            else
            {
                var vm = (TweakVM)toggle.DataContext;
                var before = vm.Tweak.Ops.OfType<RegOp>().Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                Click(toggle);
                // The loop polls every 100 ms for at most 50 rounds, about 5 s, until the view
                // model is idle and on. A timeout does not fail by itself; the next Check decides.
                for (var i = 0; i < 50 && (vm.Busy || !vm.IsOn); i++) await Task.Delay(100);
                // The view model, the engine and the checkbox on screen must all report the tweak
                // as on.
                Check(vm.IsOn && AppState.Engine.IsActive(vm.Tweak) && toggle.IsChecked.GetValueOrDefault(), "Interruptor liga a otimização no Windows", vm.Title);
                Check(vm.StateText.Contains("aplicado aqui"), "Tela mostra que foi aplicada por este app", vm.StateText);
                var history = (HistoryPage)await Go(NavHistory);
                // The Desfazer button is looked up on the History page. If it is missing, the undo
                // is skipped and the restore check below runs against a tweak that was never
                // undone.
                var undo = Find<Button>(history).FirstOrDefault(b => IsUndoButtonFor(b, vm));
                Check(undo != null, "Histórico mostra a alteração com botão Desfazer", "");
                if (undo != null)
                {
                    Click(undo);
                    // The loop waits up to about 5 s for the engine to report the tweak inactive,
                    // then pauses another 300 ms before the registry is read again.
                    for (var i = 0; i < 50 && AppState.Engine.IsActive(vm.Tweak); i++) await Task.Delay(100);
                    await Task.Delay(300);
                }
                var after = vm.Tweak.Ops.OfType<RegOp>().Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                // For each registry value the tweak writes, the check compares whether it existed
                // and its data and kind before and after. This is how "back to the original value"
                // is proven, including values that were absent before.
                var restored = before.Zip(after).All(p => p.First.ValueExisted == p.Second.ValueExisted && p.First.Data == p.Second.Data && p.First.Kind == p.Second.Kind);
                Check(restored && !AppState.Engine.IsActive(vm.Tweak), "Botão Desfazer devolve o registro ao valor original", "");
                // The Tweaks page is opened again, and First throws if no switch for the same view
                // model is found. The later search step uses this page object when this branch
                // ran.
                tweaks = (TweaksPage)await Go(NavTweaks);
                var again = Find<CheckBox>(tweaks).First(c => IsSwitchFor(c, vm));
                Check(!again.IsChecked.GetValueOrDefault(), "Tela de Otimizações volta a mostrar o item desligado", "");
            }

            // The search box is set directly instead of being typed into, and the count is read
            // after 400 ms. The match must be between 1 and 9 items, so an unfiltered list or an
            // empty result both fail.
            var search = (TextBox)tweaks.FindName("SearchBox");
            search.Text = "copilot";
            await Task.Delay(400);
            var found = Find<CheckBox>(tweaks).Count(c => c.DataContext is TweakVM);
            Check(found > 0 && found < 10, "Busca filtra a lista (sem depender de acento)", $"\"copilot\" → {found} itens");
            // The filter is cleared so later lookups on this page see the full list again.
            search.Text = "";
            await Task.Delay(300);

            var games = (GamesPage)await Go(NavGames);
            // The Games page gets 4 s to load before any buttons are counted.
            await Task.Delay(4000);
            // Only buttons bound to a GameVM whose content is not plain text are counted. The
            // following Check records a pass unconditionally and reports the count as its detail.
            var gameCount = Find<Button>(games).Count(b => b.DataContext is GameVM && b.Content is not string);
            Check(true, "Jogos carrega sem erro", gameCount + " jogos na tela");
            // Distinct keeps each GameVM once, because several buttons can share the same view
            // model.
            var gameVms = Find<Button>(games).Select(b => b.DataContext).OfType<GameVM>().Distinct().ToList();
            // Steam entries are recognised only by the "steam:" prefix of their Id. With none
            // present, a pass noting the skip is recorded.
            var steam = gameVms.Where(v => v.Game.Id.StartsWith("steam:")).ToList();
            if (steam.Count == 0)
                Check(true, "Jogos: capa não testada aqui (nenhum jogo da Steam neste PC)", "");
            else
                Check(steam.Any(v => v.HasCover) && gameVms.All(v => !v.HasCover || !v.HasIcon),
                    "Jogos: cada jogo da Steam aparece com a capa que a Steam guarda no PC",
                    $"{steam.Count(v => v.HasCover)} de {steam.Count} com capa");

            // The first unlocked tweak whose Id ends with ":gpu" is used. Without one, no check is
            // recorded for this feature.
            var gpuSwitch = Find<CheckBox>(games).FirstOrDefault(c => c.DataContext is TweakVM t && t.Tweak.Id.EndsWith(":gpu") && !t.Locked);
            if (gpuSwitch != null)
            {
                var gpuVm = (TweakVM)gpuSwitch.DataContext;
                var gpuWasOn = gpuVm.IsOn;
                Click(gpuSwitch);
                for (var i = 0; i < 50 && (gpuVm.Busy || gpuVm.IsOn == gpuWasOn); i++) await Task.Delay(100);
                var gpuFlipped = gpuVm.IsOn != gpuWasOn;
                Click(gpuSwitch);
                for (var i = 0; i < 50 && (gpuVm.Busy || gpuVm.IsOn != gpuWasOn); i++) await Task.Delay(100);
                // The switch passes only if it changed once and returned to the starting value.
                Check(gpuFlipped && gpuVm.IsOn == gpuWasOn, "Jogos: interruptor de GPU dedicada liga, desliga e volta ao estado original", gpuVm.Title);
            }

            var nvSwitch = Find<CheckBox>(games).FirstOrDefault(c => c.DataContext is TweakVM t && t.Tweak.Id.EndsWith(":nvpower") && !t.Locked);
            if (nvSwitch != null)
            {
                var nvVm = (TweakVM)nvSwitch.DataContext;
                // The cast assumes the first operation is an NvOp and throws into the catch
                // otherwise. Its Exe is the program whose driver profile is read before and after.
                var exe = ((NvOp)nvVm.Tweak.Ops[0]).Exe;
                var nvWasOn = nvVm.IsOn;
                var profileBefore = NvProfile.Effective(exe, NvProfile.PowerMode);
                Click(nvSwitch);
                // The NVIDIA switch waits up to 60 rounds, about 6 s, each way, instead of the 50
                // used for the GPU switch.
                for (var i = 0; i < 60 && (nvVm.Busy || nvVm.IsOn == nvWasOn); i++) await Task.Delay(100);
                var nvFlipped = nvVm.IsOn != nvWasOn;
                Click(nvSwitch);
                for (var i = 0; i < 60 && (nvVm.Busy || nvVm.IsOn != nvWasOn); i++) await Task.Delay(100);
                // Besides the switch returning to its start, the profile setting that
                // NvProfile.Effective reads for this program must equal the value read before the
                // first click.
                Check(nvFlipped && nvVm.IsOn == nvWasOn && NvProfile.Effective(exe, NvProfile.PowerMode) == profileBefore,
                    "Jogos: interruptor do driver NVIDIA liga, desliga e o perfil volta ao valor original", nvVm.Title);
            }

            var cleaner = (CleanerPage)await Go(NavClean);
            // A category with Bytes below zero is treated as not yet measured. The loop polls
            // every 250 ms for up to 80 rounds, about 20 s, until none remain.
            for (var i = 0; i < 80 && Find<CheckBox>(cleaner).Any(c => c.DataContext is CleanVM v && v.Bytes < 0); i++) await Task.Delay(250);
            var cleanVms = Find<CheckBox>(cleaner).Select(c => c.DataContext).OfType<CleanVM>().ToList();
            // Every cleaner target must appear and be measured. The detail is the sum of all
            // categories formatted by Cleaner.Size.
            Check(cleanVms.Count == Cleaner.Targets.Count && cleanVms.All(v => v.Bytes >= 0), "Limpeza analisa todas as categorias",
                Cleaner.Size(cleanVms.Sum(v => v.Bytes)) + " encontrados");

            var startup = (StartupPage)await Go(NavStartup);
            var startupCount = Find<CheckBox>(startup).Count(c => c.DataContext is StartupVM);
            // The count is compared with a fresh StartupManager.List() call. An entry added or
            // removed between the page load and this call makes the two differ.
            Check(startupCount == StartupManager.List().Count, "Inicialização lista os programas", startupCount + " itens");
            var startupVms = Find<CheckBox>(startup).Select(c => c.DataContext).OfType<StartupVM>().ToList();
            // The first input tests that a space inside quotes does not end the path and that the
            // quotes are dropped. The second tests that an unquoted command is cut at the space
            // before its switch.
            var exeParsed = StartupGuide.ExeOf("\"C:\\a b\\x.exe\" --arg") == "C:\\a b\\x.exe"
                && StartupGuide.ExeOf("C:\\a\\x.exe /background") == "C:\\a\\x.exe";
            // Fixed inputs check the advice rule without depending on what is installed: the
            // security tray entry must be Keep and a Discord entry must be CanDisable.
            var adviceOk = StartupGuide.Describe(new StartupItem { Name = "SecurityHealth", Command = "C:\\Windows\\System32\\SecurityHealthSystray.exe" }).Advice == StartupAdvice.Keep
                && StartupGuide.Describe(new StartupItem { Name = "Discord", Command = "\"C:\\x\\Discord.exe\" --start" }).Advice == StartupAdvice.CanDisable;
            // Every listed program needs a name, an explanation longer than 10 characters and an
            // advice text. The detail shows only the first four.
            Check(exeParsed && adviceOk && startupVms.All(v => v.Name.Length > 0 && v.Why.Length > 10 && v.AdviceText.Length > 0),
                "Inicialização: cada programa tem nome legível e um conselho (pode desligar, você decide, mantenha)",
                string.Join(" · ", startupVms.Take(4).Select(v => v.Name + " = " + v.AdviceText)));

            var clips = (ClipsPage)await Go(NavClips);
            // The expected outputs show characters that are not allowed in folder names turning
            // into single spaces or being dropped. A whitespace-only name falls back to "Clipes".
            Check(ClipStore.SafeName("PUBG: BATTLE/GROUNDS?") == "PUBG BATTLE GROUNDS" && ClipStore.SafeName("  ") == "Clipes",
                "Clipes: nome do jogo vira nome de pasta válido", "");
            var chosen = Path.Combine(AppState.DataDir, "pasta escolhida");
            // SetFolder must return true, change Root, and create the folder, which must be empty
            // right after creation.
            var setOk = clips.SetFolder(chosen) && clips.Root == chosen && Directory.Exists(chosen) && Directory.GetFiles(chosen).Length == 0;
            // The path contains '|' and '?', which Windows does not allow in paths. SetFolder must
            // return false and leave Root on the folder chosen just before.
            var refused = !clips.SetFolder("Z:\\nao|existe?") && clips.Root == chosen;
            // An empty string must succeed, clear the saved ClipsDir setting and point Root back
            // at ClipStore.DefaultRoot.
            var reset = clips.SetFolder("") && AppState.Settings.ClipsDir == "" && clips.Root == ClipStore.DefaultRoot;
            Check(setOk && refused && reset, "Clipes: escolher a pasta, recusar pasta inválida e voltar para a padrão", chosen);
            // Without FFmpeg the recording part is skipped and counted as a pass.
            if (!Ffmpeg.Installed)
            {
                Check(true, "Clipes: FFmpeg não instalado neste PC, gravação pulada (a tela oferece instalar)", "");
            }
            else
            {
                var testDir = Path.Combine(AppState.DataDir, "clipes_teste");
                AppState.Settings.ClipsDir = testDir;
                var started = await clips.ToggleRecording();
                // Recording runs for 7 s before the save, which is why the saved clip may be
                // accepted between 3 and 16 s.
                await Task.Delay(7000);
                // The audio flag and the encoder are read while the recorder is still running. The
                // probed file must then agree with the audio flag.
                var hadAudio = Clips.HasAudio;
                var encoder = Clips.Encoder;
                // SaveNow is called only when recording started; otherwise saved stays null and
                // the Check below fails with Clips.LastError as its detail.
                var saved = started ? await clips.SaveNow() : null;
                var info = saved == null ? null : Ffmpeg.Probe(saved);
                // After saving, the recorder must still be running, which is what "continua
                // gravando" in the label asserts.
                Check(started && info != null && info.Seconds >= 3 && info.Seconds <= 16 && info.Width > 0 && info.HasAudio == hadAudio && Clips.Recording,
                    "Clipes: grava a tela, salva os últimos segundos e continua gravando",
                    info != null
                        ? $"{info.Seconds:0.0} s · {info.Width}x{info.Height} · som {(info.HasAudio ? "sim" : "não")} · {Ffmpeg.EncoderName(encoder)}"
                        : Clips.LastError);
                // Recording is stopped only if it is still active. After that, the clipbuffer
                // folder under DataDir must no longer exist.
                if (Clips.Recording) await clips.ToggleRecording();
                Check(!Clips.Recording && !Directory.Exists(Path.Combine(AppState.DataDir, "clipbuffer")),
                    "Clipes: parar encerra o gravador e apaga o que estava guardado", "");
                // The gallery steps need a file that was both saved and probed.
                if (saved != null && info != null)
                {
                    await clips.LoadClips();
                    // LoadClips is followed by up to 60 polls of 200 ms, about 12 s, until
                    // ClipReady accepts a shown clip for the saved file.
                    for (var i = 0; i < 60 && !clips.Shown.Any(c => ClipReady(c, saved)); i++) await Task.Delay(200);
                    var clip = clips.Shown.FirstOrDefault(c => IsSavedClip(c, saved));
                    // The trimmed file must be more than one second shorter than the original
                    // recording. The vertical export must be VerticalClipWidth wide and 1920 tall.
                    var trimmed = clip != null ? await clips.TrimClip(clip, 1, 3) : null;
                    var trimInfo = trimmed == null ? null : Ffmpeg.Probe(trimmed);
                    var vertical = clip != null ? await clips.MakeVertical(clip) : null;
                    var verticalInfo = vertical == null ? null : Ffmpeg.Probe(vertical);
                    Check(clip != null && clip.Seconds > 0 && clip.Thumb != null && trimInfo != null && trimInfo.Seconds < info.Seconds - 1
                          && verticalInfo != null && verticalInfo.Width == VerticalClipWidth && verticalInfo.Height == 1920,
                        "Clipes: galeria mostra miniatura e duração; cortar e exportar na vertical funcionam",
                        $"corte {trimInfo?.Seconds:0.0} s · vertical {verticalInfo?.Width}x{verticalInfo?.Height}");
                }
                AppState.Settings.ClipsDir = "";
                // Failures while deleting the test folder are ignored, so a locked file cannot end
                // the run here.
                try { Directory.Delete(testDir, true); } catch { }
            }

            var settings = (SettingsPage)await Go(NavSettings);
            var simSwitch = (CheckBox)settings.FindName("SimSwitch");
            var simBefore = AppState.Engine.Simulate;
            Click(simSwitch);
            await Task.Delay(300);
            // The mode must have changed, and SimPill must be visible exactly when simulation is
            // on.
            var simShown = AppState.Engine.Simulate != simBefore && (SimPill.Visibility == Visibility.Visible) == AppState.Engine.Simulate;
            var fileExt = Catalog.Find("file_ext");
            var fileExtOp = (RegOp)fileExt.Ops[0];
            var regBefore = Reg.Snapshot(RegHive.HKCU, fileExtOp.Path, fileExtOp.Name);
            // Enable is called only while simulation is on. If the first click failed to turn it
            // on, simResult stays null and the Check fails without the registry being touched.
            var simResult = AppState.Engine.Simulate ? AppState.Engine.Enable(fileExt) : null;
            // This snapshot shows whether the simulated Enable changed the stored data. Only Data
            // is compared here, not existence or kind.
            var regAfter = Reg.Snapshot(RegHive.HKCU, fileExtOp.Path, fileExtOp.Name);
            Click(simSwitch);
            await Task.Delay(300);
            Check(simShown && AppState.Engine.Simulate == simBefore && simResult != null && simResult.Simulated && regBefore.Data == regAfter.Data,
                "Modo simulação liga, mostra o plano sem alterar nada e desliga", "");

            var checkup = (CheckupPage)await Go(NavCheck);
            // The loop waits up to 60 rounds of 250 ms, about 15 s, for any text bound to a
            // CheckVM to appear on the Check-up page.
            for (var i = 0; i < 60 && !Find<TextBlock>(checkup).Any(t => t.DataContext is CheckVM); i++) await Task.Delay(250);
            // Items from both lists are joined, so the count of at least 8 covers items needing
            // attention and items already fine.
            var checks = ((ItemsControl)checkup.FindName("Items")).Items.OfType<CheckVM>()
                .Concat(((ItemsControl)checkup.FindName("OkItems")).Items.OfType<CheckVM>()).ToList();
            Check(checks.Count >= 8, "Check-up mostra as verificações de hardware",
                $"{checks.Count} itens: {CheckupPage.Summarize(checks.Select(c => c.Item).ToList())}");

            var bench = (BenchPage)await Go(NavBench);
            // The Bench page only has to contain a Measure1 button. The number of saved runs is
            // reported but not tested.
            Check(bench.FindName("Measure1") is Button, "Medições abre sem erro", Perf.Store.Runs.Count + " medições salvas");
            if (AppState.IsAdmin)
            {
                // Frame capture is checked only when running as administrator. The loop waits up
                // to 40 rounds of 250 ms for the first event, and any meter error is added to the
                // detail.
                for (var i = 0; i < 40 && Perf.Meter.Events == 0; i++) await Task.Delay(250);
                Check(Perf.Meter.Running && Perf.Meter.Events > 0, "Captura de quadros recebe eventos do Windows",
                    Perf.Meter.Events + " quadros vistos" + (Perf.Meter.Error.Length > 0 ? " · " + Perf.Meter.Error : ""));
            }

            var net = (NetPage)await Go(NavNet);
            // RunTest sends real network traffic. The check expects 15 packets sent for this call
            // and the average label to end with "ms", and reads VerdictTitle only when a result
            // came back.
            var ping = await net.RunTest(3);
            Check(ping != null && ping.Sent == 15 && ((TextBlock)net.FindName("AvgText")).Text.EndsWith("ms"),
                "Rede: teste de ping mostra média, jitter e perda",
                ping != null ? $"{ping.Avg:0} ms, jitter {ping.Jitter:0.0} ms, perda {ping.LossPct:0}% — {((TextBlock)net.FindName("VerdictTitle")).Text}" : "");
            var dnsCount = await net.RunDns();
            // At least three DNS servers must answer for the comparison to pass.
            Check(dnsCount >= 3, "Rede: comparação de servidores DNS", dnsCount + " servidores responderam");

            var apps = (AppsPage)await Go(NavApps);
            // The loop waits up to 20 s for the removable list. The Check also requires at least
            // one factory app, so a PC without any fails it.
            for (var i = 0; i < 80 && apps.RemoveItems.Count == 0; i++) await Task.Delay(250);
            var present = Debloat.Present().Count;
            Check(apps.RemoveItems.Count == present && present > 0, "Apps: lista os apps de fábrica deste PC", present + " encontrados");
            if (apps.RemoveItems.Count > 0)
            {
                var victim = apps.RemoveItems[0];
                // Simulation is forced on around RemoveSelected and then set to false. The chosen
                // app must still be installed, the dialog must announce a simulation, and no
                // history entry may record an Appx removal.
                AppState.Engine.Simulate = true;
                victim.Set(true);
                await apps.RemoveSelected();
                AppState.Engine.Simulate = false;
                var stillThere = Debloat.Installed().Any(a => IsVictim(a, victim));
                Check(stillThere && Dialog.LastText.StartsWith("Simulação") && AppState.Engine.History.All(h => h.Appx.Count == 0),
                    "Apps: em modo simulação a tela mostra o que removeria e não remove nada", victim.Title);
            }
            ((RadioButton)apps.FindName("TabInstall")).IsChecked = true;
            // The stopwatch times how long it takes until every install item knows whether it is
            // installed. The loop can run for 36 s, but the Check passes only under 10 s.
            var watch = Stopwatch.StartNew();
            for (var i = 0; i < 360 && apps.InstallItems.Any(a => !a.IsInstalled.HasValue); i++) await Task.Delay(100);
            watch.Stop();
            Check(watch.Elapsed.TotalSeconds < 10, "Apps: a lista de instalados aparece em poucos segundos, sem esperar o winget",
                $"{watch.Elapsed.TotalSeconds:0.0} s");
            var logos = apps.InstallItems.Count(a => a.ShowLogo);
            // Each program must show exactly one kind of image (logo, icon or monogram), and the
            // monogram text must be one or two characters long.
            var oneImage = apps.InstallItems.All(a => (a.ShowLogo ? 1 : 0) + (a.ShowIcon ? 1 : 0) + (a.ShowMonogram ? 1 : 0) == 1
                && a.Monogram.Length is 1 or 2);
            // The app's own executable icon is requested at 64 px and must come back as a bitmap
            // at least 32 px wide.
            var ownIcon = Win.ExeIcon(Environment.ProcessPath, 64) as BitmapSource;
            // Only pictures that are bitmaps at least 64 px wide count as real icons. At least 16
            // are required, along with three or more logos.
            var realIcons = apps.InstallItems.Count(a => a.Picture is BitmapSource b && b.PixelWidth >= 64);
            Check(realIcons >= 16 && logos >= 3 && oneImage && ownIcon != null && ownIcon.PixelWidth >= 32,
                "Apps: cada programa tem imagem (ícone real, logotipo ou iniciais)",
                $"{realIcons} com o ícone real, {logos} com logotipo, {apps.InstallItems.Count(a => a.ShowMonogram)} com iniciais");
            // After MarkSuggested, the selected items must be exactly the essentials whose
            // IsInstalled is false. Items whose state is still unknown (null) must not be marked,
            // and the catalog must contain five essentials.
            apps.MarkSuggested();
            var marked = apps.InstallItems.Where(a => a.Selected).ToList();
            var missing = apps.InstallItems.Where(a => a.Essential && a.IsInstalled == false).ToList();
            var essentialsOk = apps.InstallItems.Count(a => a.Essential) == 5 && marked.Count == missing.Count
                && marked.All(missing.Contains) && marked.All(a => a.IsInstalled == false);
            // The marked items are unselected again so nothing stays queued for installation.
            foreach (var item in marked) item.Select(false);
            Check(essentialsOk, "Apps: \"Marcar os essenciais\" marca só os essenciais que ainda não estão instalados", $"{missing.Count} de 5 faltando neste PC");
            // Detection passes only if every item has a known state and the list contains at least
            // one installed and one missing program.
            Check(apps.InstallItems.All(a => a.IsInstalled.HasValue) && apps.InstallItems.Any(a => a.IsInstalled == true) && apps.InstallItems.Any(a => a.IsInstalled == false),
                "Apps: detecta quais programas do catálogo já estão instalados",
                $"{apps.InstallItems.Count(a => a.IsInstalled == true)} de {apps.InstallItems.Count} instalados");

            var tools = (ToolsPage)await Go(NavTools);
            // LoadApps returns a count. If it is zero, the list control is polled for up to 40
            // rounds of 250 ms.
            var running = await tools.LoadApps();
            for (var i = 0; i < 40 && running == 0; i++)
            {
                await Task.Delay(250);
                running = ((ItemsControl)tools.FindName("AppList")).Items.Count;
            }
            var loads = ((ItemsControl)tools.FindName("AppList")).Items.OfType<AppLoadVM>().ToList();
            // More than five programs must appear, at least one must be closable, and any entry
            // named svchost, dwm or explorer must not be closable.
            Check(loads.Count > 5 && loads.Any(a => a.CanClose) && loads.Where(a => a.App.Name is "svchost" or "dwm" or "explorer").All(a => !a.CanClose),
                "Ferramentas: lista os programas abertos e protege os do sistema",
                $"{loads.Count} na tela; mais pesado: {loads.FirstOrDefault()?.Title}");
            ((RadioButton)tools.FindName("TabRepair")).IsChecked = true;
            await Task.Delay(300);
            // The repair tab must list one item per entry in Repairs.Catalog.
            Check(tools.RepairItems.Count == Repairs.Catalog.Count, "Ferramentas: lista os reparos do Windows", tools.RepairItems.Count + " ferramentas");
            if (AppState.IsAdmin)
            {
                // As administrator, the dism_check repair runs for real. It must exit with 0 and
                // leave more than two lines of output. The detail is the last non-empty output
                // line.
                var exitCode = await tools.RunRepair(tools.RepairItems.First(r => r.Tool.Id == "dism_check"), false);
                await Task.Delay(400);
                var lines = tools.Output.Trim().Split('\n');
                Check(exitCode == 0 && tools.Output.Split('\n').Length > 2, "Ferramentas: reparo roda de verdade e a saída aparece na tela", lines[^1]);
                // Two steps run in sequence. The output must carry a numbered header for each, the
                // final tip text, and a headline starting with "Concluído", and no symptom item
                // may still be busy.
                var codes = await tools.RunSteps("Teste de sequência", [Repairs.Find("dns_flush"), Repairs.Find("dism_check")], "dica final do teste", false);
                await Task.Delay(400);
                Check(codes.Count == 2 && codes.All(c => c == 0) && tools.Output.Contains("== 1. ") && tools.Output.Contains("== 2. ")
                      && tools.Output.Contains("dica final do teste") && tools.RunHeadline.StartsWith("Concluído") && tools.SymptomItems.All(s => !s.Busy),
                    "Resolver um problema: roda os passos em ordem, mostra a saída de cada um e a dica final", tools.RunHeadline);
            }
            // The step ids of all symptoms are flattened so that each one can be resolved through
            // Repairs.Find.
            var steps = Symptoms.All.SelectMany(s => s.Steps).ToList();
            // There must be at least nine symptoms, each with steps and an IfNot text longer than
            // 10 characters. "net" must ask for a reboot and "sound" must not, and First throws if
            // either id is missing.
            Check(tools.SymptomItems.Count == Symptoms.All.Count && Symptoms.All.Count >= 9
                  && steps.All(id => Repairs.Find(id) != null)
                  && Symptoms.All.All(s => s.Steps.Length != 0 && s.IfNot.Length > 10)
                  && Symptoms.All.First(s => s.Id == "net").Reboot
                  && !Symptoms.All.First(s => s.Id == "sound").Reboot,
                "Resolver um problema: cada sintoma aponta para reparos que existem e diz o que fazer se não resolver",
                $"{Symptoms.All.Count} sintomas · {steps.Distinct().Count()} reparos usados");

            var help = (HelpPage)await Go(NavHelp);
            // The question total is summed over all help sections, and at least 15 are required.
            var questions = HelpPage.Content.Sum(s => s.Items.Count);
            var firstQ = HelpPage.Content[0].Items[0];
            firstQ.Toggle();
            await Task.Delay(200);
            Check(questions >= 15 && firstQ.Open && Find<TextBlock>(help).Any(t => ShowsAnswer(t, firstQ)), "Ajuda: perguntas abrem a resposta", questions + " perguntas");
            firstQ.Toggle();

            // The wizard is created but never shown. It is stepped to the third step, and its
            // summary title is read after Close.
            var wizard = new Wizard();
            wizard.GoStep(2);
            wizard.GoStep(3);
            await Task.Delay(300);
            // The counts come from the static TweaksFor, so they do not depend on which step the
            // wizard reached. Both "gamer" and "clean" must yield at least as many tweaks as
            // "mixed".
            var gamer = Wizard.TweaksFor("gamer").Count;
            var mixed = Wizard.TweaksFor("mixed").Count;
            var cleanCount = Wizard.TweaksFor("clean").Count;
            wizard.Close();
            Check(gamer >= mixed && cleanCount >= mixed && ((TextBlock)wizard.FindName("SummaryTitle")).Text.Length > 0,
                "Assistente inicial: monta o conjunto de otimizações conforme a resposta",
                $"jogar {gamer} · dia a dia {mixed} · privacidade {cleanCount} ajustes a aplicar");

            // First throws if no profile has the id "competitivo". Its pending count only appears
            // in the detail.
            var competitive = Profiles.All.First(p => p.Id == "competitivo");
            var fourProfiles = Profiles.All.Count == 4;
            if (fourProfiles)
                fourProfiles = Find<Button>(await Go(NavTweaks)).Count(b => b.Tag is Profile) == 4;
            Check(fourProfiles, "Otimizações mostra os 4 perfis prontos",
                $"Competitivo tem {TweaksPage.ProfilePending(competitive).Count} ajustes a aplicar neste PC");
            var tweaksAgain = (TweaksPage)await Go(NavTweaks);
            // This looks for a profile with nothing pending and a positive second value in
            // ProfileState. If none exists, a pass noting the skip is recorded.
            var settled = Profiles.All.FirstOrDefault(p => TweaksPage.ProfilePending(p).Count == 0 && TweaksPage.ProfileState(p).Item2 > 0);
            if (settled == null)
            {
                Check(true, "Perfis: aviso de perfil já ativo não testado aqui (todos têm ajustes a aplicar)", "");
            }
            else
            {
                var profileButton = Find<Button>(tweaksAgain).First(b => IsProfileButton(b, settled));
                var profileState = TweaksPage.ProfileState(settled);
                Click(profileButton);
                await Task.Delay(300);
                var buttonLabel = profileButton.Content as string;
                // The label must start with "✓" exactly when the two ProfileState values are
                // equal, so both a missing and an unexpected mark fail.
                var buttonMarked = buttonLabel != null && buttonLabel.StartsWith("✓") == (profileState.Item1 == profileState.Item2);
                // The dialog must start with the profile's name and contain the second
                // ProfileState value. Only its first line goes into the detail.
                Check(Dialog.LastText.StartsWith("Perfil " + settled.Name) && Dialog.LastText.Contains(profileState.Item2.ToString()) && buttonMarked,
                    "Perfis: clicar num perfil sem nada a aplicar abre um aviso e o botão mostra quando ele está ativo",
                    Dialog.LastText.Split('\n')[0]);
            }

            // The first of the two tweaks found in the catalog is used, and First throws if
            // neither exists. Its first operation must be a RegOp.
            var guardTweak = AppState.Catalog.First(t => t.Id == "clock_seconds" || t.Id == "task_view_off");
            var guardOp = (RegOp)guardTweak.Ops[0];
            var guardBefore = Reg.Snapshot(guardOp.Hive, guardOp.Path, guardOp.Name);
            if (AppState.Engine.IsActive(guardTweak))
            {
                Check(true, "Guardião: ajuste de teste já estava ativo, etapa pulada", "");
            }
            else
            {
                // The tweak is enabled through the engine, and then its registry value is written
                // back to the old state directly. This leaves the engine believing the tweak is on
                // while Windows holds the old value, which is the case the dashboard banner
                // reports.
                AppState.Engine.Enable(guardTweak);
                Reg.Restore(guardBefore);
                dash = (DashboardPage)await Go(NavDash);
                var banner = (FrameworkElement)dash.FindName("GuardBanner");
                var bannerShown = banner.Visibility == Visibility.Visible;
                // The banner's first button is clicked, and the loop waits up to about 5 s for the
                // engine to see the tweak active again. The banner must then be hidden.
                Click(Find<Button>(banner).First());
                for (var i = 0; i < 50 && !AppState.Engine.IsActive(guardTweak); i++) await Task.Delay(100);
                await Task.Delay(300);
                var reapplied = AppState.Engine.IsActive(guardTweak) && banner.Visibility != Visibility.Visible;
                // Disabling through the engine must leave the value existing, or not, with the
                // same data as before the test.
                AppState.Engine.Disable(guardTweak);
                var guardAfter = Reg.Snapshot(guardOp.Hive, guardOp.Path, guardOp.Name);
                var guardRestored = guardAfter.ValueExisted == guardBefore.ValueExisted && guardAfter.Data == guardBefore.Data;
                Check(bannerShown && reapplied && guardRestored, "Guardião: Painel avisa do ajuste alterado por fora e o botão Reaplicar corrige", guardTweak.Title);
            }

            // ExportDiagnostics returns the path of the report. It must contain both section
            // headers and be over 2000 characters, and the detail shows whole kilobytes from
            // integer division.
            var report = File.ReadAllText(await SettingsPage.ExportDiagnostics(AppState.DataDir));
            Check(report.Contains("== Check-up ==") && report.Contains("== Otimizações ==") && report.Length > 2000,
                "Diagnóstico para suporte é gerado", $"{report.Length / 1024} KB");
            // A tray icon is created on this window's handle with an empty action and a menu
            // factory. Only its Added flag is read before it is disposed.
            var tray = new Tray(new WindowInteropHelper(this).Handle, () => { }, () => new ContextMenu());
            var trayAdded = tray.Added;
            tray.Dispose();
            Check(trayAdded, "Ícone da bandeja é criado no Windows", "");

            var overlay = (OverlayPage)await Go(NavOverlay);
            // The Overlay page must offer 11 items to choose from.
            Check(overlay.ItemList.Count == 11, "Overlay: 11 itens para escolher o que mostrar", "");
            var fullPanel = new OverlayPanel();
            var itemsBefore = AppState.Settings.OverlayItems;
            var styleBefore = AppState.Settings.OverlayStyle;
            AppState.Settings.OverlayItems = 2047;
            AppState.Settings.OverlayStyle = 0;
            fullPanel.Build(AppState.Settings);
            AppState.Settings.OverlayItems = 273;
            var threePanel = new OverlayPanel();
            threePanel.Build(AppState.Settings);
            AppState.Settings.OverlayItems = itemsBefore;
            AppState.Settings.OverlayStyle = styleBefore;
            Check(LineCount(fullPanel) == 11 && LineCount(threePanel) == 3,
                "Overlay: cada item escolhido ocupa a sua própria linha, um embaixo do outro",
                $"11 itens → {LineCount(fullPanel)} linhas; 3 itens → {LineCount(threePanel)} linhas");
            var scale = OverlayPanel.ScalePercent(AppState.Settings);
            overlay.SetSize(150);
            var big = (overlay.Preview.LayoutTransform as ScaleTransform)?.ScaleX;
            overlay.SetSize(70);
            var small = (overlay.Preview.LayoutTransform as ScaleTransform)?.ScaleX;
            overlay.SetSize(scale);
            Check(big == 1.5 && small == 0.7 && ((Slider)overlay.FindName("SizeSlider")).Maximum == 200,
                "Overlay: a barrinha de tamanho aumenta e diminui o overlay", "70% e 150% conferidos na prévia");
            // After each change the code waits 500 ms before reading the preview text. Both items
            // end switched off, whatever they were before.
            overlay.SetItem(OverlayItem.Ram, true);
            overlay.SetItem(OverlayItem.Clock, true);
            await Task.Delay(500);
            var shownOn = PanelText(overlay.Preview);
            overlay.SetItem(OverlayItem.Ram, false);
            overlay.SetItem(OverlayItem.Clock, false);
            await Task.Delay(500);
            var shownOff = PanelText(overlay.Preview);
            Check(shownOn.Contains("RAM") && shownOn.Contains("HORA") && !shownOff.Contains("RAM") && !shownOff.Contains("HORA"),
                "Overlay: marcar e desmarcar um item muda o que aparece na prévia", "");
            var styleKept = AppState.Settings.OverlayStyle;
            // Style 1 is the one-line bar. The panel is filled with sample data built from the
            // monitor's latest reading, or from null when no monitor exists.
            AppState.Settings.OverlayStyle = 1;
            var barPanel = new OverlayPanel();
            barPanel.Build(AppState.Settings);
            barPanel.Update(OverlayData.Sample(AppState.Monitor?.Peek()));
            AppState.Settings.OverlayStyle = styleKept;
            // The bar passes if a text equals "144" or any text is exactly three digits long.
            Check(Find<TextBlock>(barPanel).Any(t => t.Text == "144" || t.Text.Length == 3 && int.TryParse(t.Text, out _)),
                "Overlay: formato de barra de uma linha monta e mostra o FPS", "");
            // The live overlay window is opened and found as a visible OverlayWindow wider than
            // 50. If none is found, both text reads stay empty and the Check fails.
            Perf.SetOverlay(true, false);
            await Task.Delay(900);
            var overlayWindow = Application.Current.Windows.OfType<OverlayWindow>().FirstOrDefault(w => w.IsVisible && w.ActualWidth > 50);
            var liveBefore = overlayWindow != null ? PanelText(overlayWindow.Panel) : "";
            overlay.SetItem(OverlayItem.Vram, !((OverlayItem)AppState.Settings.OverlayItems).HasFlag(OverlayItem.Vram));
            await Task.Delay(500);
            var liveAfter = overlayWindow != null ? PanelText(overlayWindow.Panel) : "";
            overlay.SetItem(OverlayItem.Vram, !((OverlayItem)AppState.Settings.OverlayItems).HasFlag(OverlayItem.Vram));
            var overlayOpened = Perf.OverlayOn && overlayWindow != null;
            Perf.SetOverlay(false, false);
            await Task.Delay(200);
            // The overlay must have opened, be closed afterwards, and show VRAM in exactly one of
            // the two readings.
            Check(overlayOpened && !Perf.OverlayOn && liveBefore.Contains("VRAM") != liveAfter.Contains("VRAM"),
                "Overlay abre por cima da tela, obedece à escolha na hora e fecha", "");
            var tempPanel = new OverlayPanel();
            var itemsKept = AppState.Settings.OverlayItems;
            // This item mask is applied only for the Build call and restored right after it.
            AppState.Settings.OverlayItems = 97;
            tempPanel.Build(AppState.Settings);
            AppState.Settings.OverlayItems = itemsKept;
            // The same panel is probed at three temperatures. The Check expects levels 0, 1 and 2,
            // the Good and Warn colours for the first two, and the third flag set only for the
            // hottest reading.
            var warmOk = TempLevel(tempPanel, 62);
            var warmNear = TempLevel(tempPanel, 79);
            var warmHot = TempLevel(tempPanel, 91);
            Check(warmOk.Item1 == 0 && warmOk.Item2 == Themes.Good && !warmOk.Item3
                  && warmNear.Item1 == 1 && warmNear.Item2 == Themes.Warn && !warmNear.Item3
                  && warmHot.Item1 == 2 && warmHot.Item3,
                "Overlay: temperatura fica verde na faixa ideal, amarela perto do limite e vermelha quando alta",
                "62 °C verde · 79 °C amarelo · 91 °C em pastilha vermelha");

            var settingsPage = (SettingsPage)await Go(NavSettings);
            var themeBefore = AppState.Settings.Theme;
            var overlayColorBefore = AppState.Settings.OverlayColor;
            var themesOk = true;
            var themeNames = new List<string>();
            // Every theme is applied in turn, with a 150 ms wait before the Card brush, the root
            // background and a freshly built overlay panel are compared with that theme's values.
            foreach (var theme in Themes.All)
            {
                settingsPage.SetTheme(theme.Id);
                await Task.Delay(150);
                var card = ((SolidColorBrush)FindResource("Card")).Color;
                // The root background must be the same object as the current "Bg" resource, not
                // merely an equal colour.
                var rootPainted = ReferenceEquals(Root.Background, FindResource("Bg"));
                var themedPanel = new OverlayPanel();
                themedPanel.Build(AppState.Settings);
                var themeOk = Themes.Current.Id == theme.Id && card == Themes.Hex(theme.Card) && rootPainted
                    && themedPanel.CornerRadius.TopLeft == theme.OverlayRadius && themedPanel.AccentShown == Themes.Accent;
                // For glass themes, the window background alpha must be 0 where glass is supported
                // and 255 where it is not.
                if (theme.Glass)
                    themeOk &= ((SolidColorBrush)FindResource("WindowBg")).Color.A == (Themes.GlassSupported ? 0 : 255);
                // &= keeps a single failing theme from hiding among passing ones, and the detail
                // marks which theme failed.
                themesOk &= themeOk;
                themeNames.Add(theme.Name + (themeOk ? "" : " (falhou)"));
            }
            Check(themesOk, $"Estilos: os {Themes.All.Length} trocam as cores do app aberto e o visual do overlay", string.Join(", ", themeNames));
            var pagesOpened = 0;
            // Thirteen pages are opened under each of the two styles, giving the 26 expected. A
            // page counts when Go returns a non-null value.
            foreach (var themeId in new[] { "glass", "claro" })
            {
                settingsPage = (SettingsPage)await Go(NavSettings);
                settingsPage.SetTheme(themeId);
                foreach (var nav in new[] { NavDash, NavCheck, NavTweaks, NavGames, NavBench, NavOverlay, NavNet, NavApps, NavTools, NavClean, NavStartup, NavHistory, NavHelp })
                    if (await Go(nav) != null)
                        pagesOpened++;
            }
            Check(pagesOpened == 26, "Estilos Glass e Claro: todas as telas abrem sem erro", $"{pagesOpened} de 26 telas");
            settingsPage = (SettingsPage)await Go(NavSettings);
            // Accent 4 must give the colour Themes.AccentFor computes for the current theme.
            // Accent 0 and the original theme are then set back, and the overlay colour is
            // restored from the value kept before the theme loop.
            settingsPage.SetAccent(4);
            var accentChanged = ((SolidColorBrush)FindResource("Accent")).Color == Themes.AccentFor(Themes.Current, 4);
            settingsPage.SetAccent(0);
            settingsPage.SetTheme(themeBefore);
            AppState.Settings.OverlayColor = overlayColorBefore;
            Check(accentChanged && Themes.Current.Id == Themes.Find(themeBefore).Id, "Cor de destaque: a escolha muda a cor do app e o estilo original volta", "");

            var upgradeCheckup = (CheckupPage)await Go(NavCheck);
            // The loop waits up to 30 s for the check-up list to receive its ItemsSource, then
            // another 600 ms.
            for (var i = 0; i < 120 && ((ItemsControl)upgradeCheckup.FindName("Items")).ItemsSource == null; i++) await Task.Delay(250);
            await Task.Delay(600);
            var upgradeHint = (TextBlock)upgradeCheckup.FindName("UpgradeHint");
            var upgradeCard = (Border)upgradeCheckup.FindName("UpgradeCard");
            // If the stored runs already give upgrade evidence, this part passes without looking
            // at the controls. Otherwise the hint must be visible and the card collapsed.
            var inviteOnly = Upgrade.Evidence(Perf.Store.Runs).Count > 0
                || upgradeHint.Visibility == Visibility.Visible && upgradeCard.Visibility == Visibility.Collapsed;
            // The synthetic run has a GPU average of 98 and modest RAM and VRAM peaks. The advice
            // computed from it must mention the graphics card in the card title.
            var gpuBound = new BenchRun
            {
                Game = "Jogo de teste", Samples = 300, GpuAvg = 98, AvgFps = 48, Low1 = 31,
                RamPeakPct = 55, VramPeakMb = 5000, VramTotalMb = 8192, GpuTempMax = 70
            };
            upgradeCheckup.ShowUpgrade(await CheckupPage.ComputeUpgrade([gpuBound]));
            var upgradeTitle = ((TextBlock)upgradeCheckup.FindName("UpgradeTitle")).Text;
            var adviceShown = upgradeCard.Visibility == Visibility.Visible && upgradeHint.Visibility == Visibility.Collapsed
                && upgradeTitle.Contains("placa de vídeo");
            // Showing the result for null puts the page back to the no-data state after the
            // synthetic advice.
            upgradeCheckup.ShowUpgrade(await CheckupPage.ComputeUpgrade(null));
            Check(inviteOnly && adviceShown, "Check-up: sem partida medida mostra só o convite; com medição mostra uma dica de upgrade", upgradeTitle);

            dash = (DashboardPage)await Go(NavDash);
            // The RAM card is reached as the Border two parents above RamBar. The mouse-up event
            // is raised on it directly, with a zero timestamp, instead of a real click.
            var ramCard = (Border)((FrameworkElement)((FrameworkElement)dash.FindName("RamBar")).Parent).Parent;
            ramCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            await Task.Delay(700);
            Check(NavTools.IsChecked.GetValueOrDefault(), "Painel: clicar no cartão de Memória abre a lista de programas abertos", "");
            var backText = BackLabel;
            // The back bar must be visible with the exact label "Voltar para Painel".
            Check(BackBar.Visibility == Visibility.Visible && backText == "Voltar para Painel", "Atalho entre telas mostra a barra \"Voltar para Painel\"", backText);
            // GoBack must return to the dashboard and hide the bar again.
            GoBack();
            await Task.Delay(300);
            Check(NavDash.IsChecked.GetValueOrDefault() && BackBar.Visibility != Visibility.Visible, "Botão Voltar leva de volta ao Painel e a barra some", "");
            // Each of the six dashboard cards must have a hint longer than 8 characters telling
            // where the click leads.
            var hints = new[] { "Cpu", "Gpu", "Ram", "Disk", "Board", "Mon" }.Select(k => CardHint(k)).ToList();
            Check(hints.All(l => l.Length > 8), "Cada cartão do Painel diz para onde o clique leva", string.Join(" | ", hints));
            // This selects the Tools nav button directly, without going through Go.
            NavTools.IsChecked = true;
            await Task.Delay(300);

            // The sensor test needs administrator rights and the installed driver; otherwise a
            // pass noting the skip is recorded.
            if (AppState.IsAdmin && CpuSensor.DriverInstalled)
            {
                settingsPage = (SettingsPage)await Go(NavSettings);
                var sensorWasRunning = CpuSensor.Running;
                var cpuTempSetting = AppState.Settings.CpuTemp;
                var sensorOn = await settingsPage.SetCpuSensor(true);
                // After 2.6 s the monitor's latest CPU temperature is read. A null value fails the
                // range pattern in the Check.
                await Task.Delay(2600);
                var cpuTemp = AppState.Monitor?.Peek()?.CpuTemp;
                var sensorPanel = new OverlayPanel();
                var sensorItemsKept = AppState.Settings.OverlayItems;
                AppState.Settings.OverlayItems = 1040;
                sensorPanel.Build(AppState.Settings);
                AppState.Settings.OverlayItems = sensorItemsKept;
                // The panel gets fixed sample values plus the live monitor reading. It must show a
                // text ending in "°C" and a non-negative temperature level.
                sensorPanel.Update(new OverlayData(true, 120, 100, new float[] { 7f, 7f }, AppState.Monitor?.Peek()));
                var tempShown = Find<TextBlock>(sensorPanel).Any(t => t.Text.EndsWith("°C")) && sensorPanel.CpuTempLevelShown >= 0;
                if (!sensorWasRunning) await settingsPage.SetCpuSensor(false);
                AppState.Settings.CpuTemp = cpuTempSetting;
                Check(sensorOn && cpuTemp is > 15d and < 110d && tempShown && CpuSensor.Running == sensorWasRunning,
                    "Sensor do processador: liga pela tela, a temperatura aparece no overlay e desliga", $"{cpuTemp:0} °C");
            }
            else
            {
                Check(true, "Sensor do processador: não testado aqui (precisa de administrador e do driver instalado)", "");
            }

            dash = (DashboardPage)await Go(NavDash);
            await Task.Delay(400);
            // StatusTitle is read before anything is applied, so the "pendente" test below refers
            // to the state with recommendations still open.
            var pending = ((ItemsControl)dash.FindName("PendingList")).Items.OfType<DashboardPage.PendingVM>().ToList();
            var statusTitle = ((TextBlock)dash.FindName("StatusTitle")).Text;
            var oneRow = pending.FirstOrDefault(r => r.CanApply);
            if (oneRow != null)
            {
                // History ids are kept first so that only entries created by ApplyOne are undone
                // afterwards.
                var idsBefore = AppState.Engine.History.Select(h => h.Id).ToHashSet();
                var scoreBefore = AppState.Score();
                var applied = await dash.ApplyOne(oneRow.Tweak);
                var nowActive = AppState.Engine.IsActive(oneRow.Tweak);
                // The applied tweak must disappear from the pending list right after ApplyOne.
                var stillListed = ((ItemsControl)dash.FindName("PendingList")).Items.OfType<DashboardPage.PendingVM>().Count(r => IsSameRow(r, oneRow));
                // Every history entry that IsNewEntry picks out against the earlier id set is
                // undone. The score must then equal its value from before the apply.
                foreach (var entry in AppState.Engine.History.Where(h => IsNewEntry(h, idsBefore)).ToList())
                    AppState.Engine.Undo(entry);
                RefreshCurrent();
                Check(applied && nowActive && stillListed == 0 && !AppState.Engine.IsActive(oneRow.Tweak) && AppState.Score() == scoreBefore && statusTitle.Contains("pendente"),
                    "Painel: \"Aplicar\" liga um ajuste recomendado com um clique, ele sai da lista e o desfazer devolve o valor",
                    oneRow.Title + " · " + statusTitle);
            }
            else
            {
                Check(statusTitle.Length > 0, "Painel: nenhum ajuste recomendado pendente para aplicar aqui", statusTitle);
            }
            // Each of the three quick values must be non-empty and no longer the "…" placeholder.
            var quick = new[] { "QuickCheckVal", "QuickCleanVal", "QuickBenchVal" }.Select(k => QuickValue(dash, k)).ToList();
            Check(quick.All(q => q.Length > 0 && q != "…"), "Painel: os três atalhos mostram check-up, limpeza e FPS medido", string.Join(" | ", quick));
            // The process count is taken around CleanMemory. A difference under 15 is accepted,
            // leaving room for unrelated processes starting or exiting.
            var processesBefore = Process.GetProcesses().Length;
            var memClean = await dash.CleanMemory();
            var processesAfter = Process.GetProcesses().Length;
            // At least one program must have been trimmed, with a positive total byte count, and
            // the memory label must end with '%'.
            Check(memClean != null && memClean.Trimmed > 0 && memClean.TotalBytes > 0 && Math.Abs(processesAfter - processesBefore) < 15
                  && ((TextBlock)dash.FindName("QuickMemVal")).Text.EndsWith('%'),
                "Painel: \"Limpar memória\" libera memória dos programas abertos sem fechar nenhum",
                memClean != null ? $"{memClean.Trimmed} programas · {MemClean.Describe(memClean)}" : "");
            AppState.Settings.RestorePointBeforeBatch = false;

            dash = (DashboardPage)await Go(NavDash);
            // The recommended list is taken before the analysis and the FPS plan below, and reused
            // in the final batch step. It leaves out tweaks that need administrator rights when
            // the app is not running as one.
            var recommended = AppState.Catalog.Where(t => AppState.IsRecommended(t) && !AppState.Engine.IsActive(t) && (!t.NeedsAdmin || AppState.IsAdmin)).ToList();
            var boostText = ((TextBlock)dash.FindName("BoostText")).Text;
            var flow = new OptimizeFlow { Owner = this };
            flow.Show();
            var plans = new Dictionary<string, List<string>>();
            // The per-tweak active state and the history count are kept to prove that analysing
            // three profiles changes nothing.
            var activeBefore = AppState.Catalog.Select(AppState.Engine.IsActive).ToList();
            var historyBefore = AppState.Engine.History.Count;
            foreach (var profileId in new[] { "fps", "gravar", "equilibrio" })
            {
                flow.Select(profileId);
                await flow.Analyze();
                // Each plan is stored as a list of ids so the plans can be compared after all
                // three analyses.
                plans[profileId] = flow.Plan.Select(t => t.Id).ToList();
            }
            var untouched = activeBefore.SequenceEqual(AppState.Catalog.Select(AppState.Engine.IsActive)) && AppState.Engine.History.Count == historyBefore;
            var recordIds = UseProfiles.Find("gravar").Ids;
            // The FPS plan must be empty or differ from the balanced plan, and be at least as
            // large. The recording profile must leave out the two game-capture tweaks and include
            // the power-throttling one. Because "equilibrio" was selected last, the flow must
            // still be on it.
            var plansDiffer = (plans["fps"].Count == 0 || !plans["fps"].SequenceEqual(plans["equilibrio"]))
                && plans["fps"].Count >= plans["equilibrio"].Count
                && !recordIds.Contains("game_dvr_off") && !recordIds.Contains("mmcss_games") && recordIds.Contains("power_throttling_off")
                && flow.Profile.Id == "equilibrio";
            Check(boostText == "Otimizar para o meu PC" && untouched && plansDiffer,
                "Otimizar para o meu PC: cada perfil monta um plano diferente e a análise não altera nada",
                $"mais FPS {plans["fps"].Count} · equilibrado {plans["equilibrio"].Count} · gravar {plans["gravar"].Count} ajustes a aplicar");
            var flowScan = ((ItemsControl)flow.FindName("FlowScan")).Items.OfType<ScanRow>().ToList();
            var planShown = ((FrameworkElement)flow.FindName("PlanArea")).Visibility == Visibility.Visible;
            var scanTitle = ((TextBlock)dash.FindName("ScanTitle")).Text;
            var dashScan = ((ItemsControl)dash.FindName("ScanList")).Items.OfType<ScanRow>().ToList();
            var needsTweaks = AppState.Catalog.Any(t => AppState.IsRecommended(t) && !AppState.Engine.IsActive(t));
            // Both the flow and the dashboard must show PcScan.Steps scan rows. The dashboard
            // title must match whether any recommended tweak is still inactive; this test does not
            // apply the administrator filter used for the recommended list.
            Check(flowScan.Count == PcScan.Steps && flowScan.All(r => r.Level >= 0 && r.Result.Length > 3) && planShown && flow.Scan != null && dashScan.Count == PcScan.Steps
                  && (needsTweaks ? scanTitle.StartsWith("Quase pronto") || scanTitle.Contains("precisa de ajustes") : scanTitle.Contains("nenhum ajuste")),
                "Análise: roda sozinha ao abrir, mostra as 5 etapas conferidas e diz se o PC precisa de ajuste",
                scanTitle + " · " + string.Join(" | ", flowScan.Select(r => r.Result)));

            flow.Select("fps");
            await flow.Analyze();
            // The FPS plan is applied for real. If it is empty, a pass noting that there was
            // nothing to apply is recorded.
            var plan = flow.Plan.ToList();
            if (plan.Count == 0)
            {
                Check(true, "Otimizar para o meu PC: nada a aplicar neste PC para o perfil de mais FPS", "");
            }
            else
            {
                // Registry snapshots, the active power plan and the score are taken before Apply,
                // so UndoLast can be compared with all three.
                var planBefore = plan.SelectMany(t => t.Ops.OfType<RegOp>()).Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                var powerBefore = PowerPlan.Active();
                var planScore = AppState.Score();
                await flow.Apply();
                var record = flow.Record;
                // Every tweak in the plan must be active, and the record must list one applied
                // item and one history entry per tweak, with no failures.
                var allOn = plan.All(AppState.Engine.IsActive) && record != null && record.Applied.Count == plan.Count
                    && record.EntryIds.Count == plan.Count && record.Failed.Count == 0;
                // The result text must say that the FPS gain has not been measured yet, since no
                // benchmark exists for this apply.
                var honest = OptimizeFlow.ResultOf(record).Item1 == "Perfil aplicado. O ganho de FPS ainda não foi medido.";
                RefreshCurrent();
                await Task.Delay(300);
                var lastCard = ((FrameworkElement)dash.FindName("LastCard")).Visibility == Visibility.Visible
                    && ((TextBlock)dash.FindName("LastTitle")).Text.Contains("Jogar com mais FPS");
                Check(allOn && honest && lastCard,
                    $"Perfil \"Jogar com mais FPS\" liga os {plan.Count} ajustes do plano, diz que o ganho ainda não foi medido e aparece no Painel",
                    $"nota {planScore} → {AppState.Score()} · ligou={allOn} honesto={honest} cartão={lastCard} · {record?.Applied.Count}/{record?.EntryIds.Count}/{record?.Failed.Count} · {OptimizeFlow.ResultOf(record).Item1} · {((TextBlock)dash.FindName("LastTitle")).Text}");
                // UndoLast returns the number of tweaks undone and the number that failed. The
                // plan passes only with every tweak undone, no failures, the same power plan, the
                // same score, and the last-optimisation card hidden.
                var (undone, undoFailed) = await flow.UndoLast();
                await Task.Delay(400);
                var planAfter = plan.SelectMany(t => t.Ops.OfType<RegOp>()).Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                var planRestored = planBefore.Zip(planAfter).All(p => p.First.ValueExisted == p.Second.ValueExisted && p.First.Data == p.Second.Data && p.First.Kind == p.Second.Kind);
                RefreshCurrent();
                await Task.Delay(300);
                var cardGone = ((FrameworkElement)dash.FindName("LastCard")).Visibility != Visibility.Visible;
                Check(planRestored && undoFailed == 0 && undone == plan.Count && PowerPlan.Active() == powerBefore && AppState.Score() == planScore && cardGone,
                    "\"Desfazer esta otimização\" devolve cada ajuste ao valor que tinha antes",
                    $"{undone} desfeitos · nota de volta em {AppState.Score()}");
            }

            // The record sits one hour ago, runBefore two hours ago, and runAfter and runOther
            // now. The only Jogo A pair around the record is (runBefore, runAfter). Without
            // runAfter there is no later run of the same game, so no result may be returned.
            var balanced = new OptimizeRecord { ProfileId = "equilibrio", ProfileName = "Equilibrar", Time = DateTime.Now.AddHours(-1) };
            var runBefore = new BenchRun { Game = "Jogo A", AvgFps = 100, Low1 = 60, Time = DateTime.Now.AddHours(-2) };
            var runAfter = new BenchRun { Game = "Jogo A", AvgFps = 110, Low1 = 75, Time = DateTime.Now };
            var runOther = new BenchRun { Game = "Jogo B", AvgFps = 300, Low1 = 200, Time = DateTime.Now };
            var measured = UseProfiles.Measured(balanced, [runBefore, runOther, runAfter]);
            var unmeasured = UseProfiles.Measured(balanced, [runBefore, runOther]);
            Check(measured.HasValue && ReferenceEquals(measured.Value.Item1, runBefore) && ReferenceEquals(measured.Value.Item2, runAfter) && !unmeasured.HasValue,
                "Resultado medido só compara o mesmo jogo antes e depois da otimização", "");
            flow.Close();
            Perf.Store.Add(runBefore);
            Perf.Store.Add(runOther);
            Perf.Store.Add(runAfter);
            var benchPage = (BenchPage)await Go(NavBench);
            benchPage.SetPair(runBefore, runAfter);
            var compareText = benchPage.CompareText;
            // Passing the runs in reverse order must still give before then after. A pair from
            // different games must leave Pair empty.
            benchPage.SetPair(runAfter, runBefore);
            var ordered = benchPage.Pair is { } pair && ReferenceEquals(pair.Item1, runBefore) && ReferenceEquals(pair.Item2, runAfter);
            benchPage.SetPair(runBefore, runOther);
            var noMixedGames = !benchPage.Pair.HasValue;
            // With "FPS", 100 to 80 and the flag true, the Delta must be "-20%" and Better false.
            // With "Travadas", 4 to 2 and the flag false, Better must be true.
            var fpsMetric = CompareMetric.Of("FPS", 100, 80, true, "0");
            var stutterMetric = CompareMetric.Of("Travadas", 4, 2, false, "0.0");
            // The saved card must exist and be larger than 20000 bytes, and the rendered image
            // must have exactly ShareCard's width and height.
            var cardPath = ShareCard.Save(runBefore, runAfter, Path.Combine(AppState.DataDir, "antes_depois"));
            var cardSaved = File.Exists(cardPath) && new FileInfo(cardPath).Length > 20000;
            var cardImage = ShareCard.Render(runBefore, runAfter);
            // The expected deltas come from the synthetic runs: (110 − 100) / 100 is +10%, and (75
            // − 60) / 60 is +25%.
            Check(compareText.Contains("Jogo A") && compareText.Contains("100 → 110 (+10%)") && compareText.Contains("60 → 75 (+25%)")
                  && ordered && noMixedGames && !fpsMetric.Better && fpsMetric.Delta == "-20%" && stutterMetric.Better
                  && cardSaved && cardImage.PixelWidth == ShareCard.Width && cardImage.PixelHeight == ShareCard.Height,
                "Antes e depois: compara o mesmo jogo na ordem certa, com a variação de cada número, e salva o cartão", compareText);
            // The card is copied next to AppState.UiTestFile with a ".antes_depois.png" extension.
            // Copy errors are ignored.
            try { File.Copy(cardPath, Path.ChangeExtension(AppState.UiTestFile, ".antes_depois.png"), true); } catch { }
            Perf.Store.Remove(runBefore);
            Perf.Store.Remove(runOther);
            Perf.Store.Remove(runAfter);

            // The batch step uses the recommended list taken before the FPS plan was applied and
            // undone.
            if (recommended.Count == 0)
            {
                Check(true, "Otimizar agora: nada pendente neste PC para aplicar", "");
            }
            else
            {
                // Snapshots, the power plan and the score are taken before a second flow applies
                // the balanced profile. After Apply, every recommended tweak must be active and
                // the score must be higher.
                var batchBefore = recommended.SelectMany(t => t.Ops.OfType<RegOp>()).Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                var batchPower = PowerPlan.Active();
                var batchScore = AppState.Score();
                var balancedFlow = new OptimizeFlow { Owner = this };
                balancedFlow.Show();
                balancedFlow.Select("equilibrio");
                await balancedFlow.Analyze();
                await balancedFlow.Apply();
                balancedFlow.Close();
                var batchOn = recommended.All(AppState.Engine.IsActive);
                Check(batchOn && AppState.Score() > batchScore, $"Perfil equilibrado aplica as {recommended.Count} recomendadas pendentes",
                    $"nota {batchScore} → {AppState.Score()}");
                var historyPage = (HistoryPage)await Go(NavHistory);
                // Desfazer tudo is clicked on the History page, and the loop waits up to 240
                // rounds of 250 ms, about 60 s, until no entry is left un-undone.
                Click((Button)historyPage.FindName("UndoAllButton"));
                for (var i = 0; i < 240 && AppState.Engine.History.Any(h => !h.Undone); i++) await Task.Delay(250);
                await Task.Delay(400);
                var batchAfter = recommended.SelectMany(t => t.Ops.OfType<RegOp>()).Select(r => Reg.Snapshot(r.Hive, r.Path, r.Name)).ToList();
                var batchRestored = batchBefore.Zip(batchAfter).All(p => p.First.ValueExisted == p.Second.ValueExisted && p.First.Data == p.Second.Data && p.First.Kind == p.Second.Kind);
                // The registry values, the power plan and the score must all match their values
                // from before the balanced apply.
                Check(batchRestored && PowerPlan.Active() == batchPower && AppState.Score() == batchScore,
                    "\"Desfazer tudo\" devolve o Windows ao estado de antes", $"nota de volta em {AppState.Score()}");
            }
        }
        catch (Exception ex)
        {
            // This is the only failure line for the whole rest of the scenario; every later step
            // is skipped.
            Check(false, "erro inesperado no teste da interface", ex.ToString());
        }
        // These lines run after both a normal finish and the catch, so the two settings the test
        // changed are always written back and saved.
        AppState.Settings.ClipsDir = userClipsDir;
        AppState.Settings.RestorePointBeforeBatch = userRestorePoint;
        AppState.Settings.Save();
        log.AppendLine();
        log.AppendLine($"RESULTADO: {pass} ok, {fail} falhas");
        // UTF8Encoding(true) writes a byte order mark before the text. An existing report at this
        // path is overwritten.
        File.WriteAllText(file, log.ToString(), new UTF8Encoding(true));
        // The window closes only after the report has been written.
        Close();
    }
}
