/*
 * Drives a two-tab page that shares one status line, one mark button and one action button: one
 * tab lists packages found for removal, the other lists catalog programs to install. OnShow starts
 * the first package scan, and Tab_Checked starts the install tab's detection the first time that
 * tab opens. Heavy calls run on Task.Run, and the results are applied back on the UI thread.
 * UpdateUi then rebuilds texts, visibility and button states from the row models and the _busy and
 * _wingetMissing flags. Action_Click sends the click to removal or installation depending on the
 * active tab.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

// App-management page. Two lists: the debloater removes the selected Appx packages,
// the installer hands the ids to winget, which installs each app silently.
public partial class AppsPage : UserControl, IPage
{
    /// <summary>
    /// Set before the scan finishes, so a second OnShow never starts another scan; UpdateUi also
    /// reads it to choose the searching message.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set on entry to CheckInstalled, so repeated tab switches run detection only once.
    /// </summary>
    private bool _installChecked;
    private bool _busy;
    /// <summary>
    /// True only after the availability check reports false; it then disables both the install
    /// action and the essentials mark button.
    /// </summary>
    private bool _wingetMissing;
    /// <summary>
    /// Replaced by a new list on every scan, so selections do not survive a rescan.
    /// </summary>
    List<RemoveVM> _remove = new();
    /// <summary>
    /// Built once from the catalog, and these same row objects are updated in place for the page's
    /// lifetime, which is why InstallList gets its ItemsSource only once.
    /// </summary>
    readonly List<InstallVM> _install = AppInstaller.Catalog.Select(a => new InstallVM(a)).ToList();

    public AppsPage()
    {
        InitializeComponent();
        InstallList.ItemsSource = _install;
    }

    public void OnShow()
    {
        // First visit scans the Appx list. The installed-programs scan runs only when
        // the user opens the Install tab.
        if (!_loaded) { _loaded = true; _ = LoadRemove(); }
        UpdateUi();
    }

    bool RemoveTab => TabRemove.IsChecked == true;

    // ─── Loading ──────────────────────────────────────────────────

    public async Task LoadRemove()
    {
        Status.Text = "Procurando os apps instalados…";
        // The scan runs on a worker, and the continuation resumes on the UI thread, where the list
        // is assigned.
        var found = await Task.Run(Debloat.Present);
        _remove = found.Select(p => new RemoveVM(p.App, p.Installed, p.HasManifest)).ToList();
        RemoveList.ItemsSource = _remove;
        UpdateUi();
    }

    // Runs once, when the user first views the Install tab: detects already-installed
    // programs and whether winget is available.
    public async Task CheckInstalled()
    {
        if (_installChecked) return;
        _installChecked = true;

        // Detection and icon extraction both run on a worker; in detected, a null entry for an id
        // means the program was not found.
        var (detected, pictures) = await Task.Run(() =>
        {
            var detected = InstalledPrograms.Detect();
            var pictures = new Dictionary<string, ImageSource>();
            foreach (var (id, p) in detected)
            {
                // Only when no artwork exists yet: neither our own logo nor a picture on
                // the row. Uninstallers and package-cache paths are skipped.
                if (p is null || Logos.All.ContainsKey(id)) continue;
                if (p.Icon.Length == 0) continue;
                // First requires every detected id to have a matching row in _install.
                if (_install.First(i => i.App.Id == id).Picture is not null) continue;
                var file = System.IO.Path.GetFileName(p.Icon);
                if (file.Contains("unins", StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Icon.Contains("Package Cache", StringComparison.OrdinalIgnoreCase)) continue;
                pictures[id] = Win.ExeIcon(p.Icon, 64);
            }
            return (detected, pictures);
        });

        foreach (var i in _install)
        {
            // Every row gets a definite installed value here, which ends the checking message in
            // UpdateUi.
            bool installed = detected.TryGetValue(i.App.Id, out var p) && p is not null;
            if (pictures.TryGetValue(i.App.Id, out var pic)) i.SetIcon(pic);
            i.Set(installed ? "Instalado" : "Não instalado", installed ? "Good" : "Muted", installed);
        }

        // Refreshes before the availability check, so detection results show without waiting for
        // it.
        UpdateUi();

        bool available = await Task.Run(() => AppInstaller.Available);
        _wingetMissing = !available;
        if (_wingetMissing)
            foreach (var i in _install.Where(i => i.IsInstalled == false))
                i.Set("winget não encontrado", "Warn");
        UpdateUi();
    }

    // ─── Presentation ─────────────────────────────────────────────

    void UpdateUi()
    {
        if (RemoveList is null || Status is null) return;   // before InitializeComponent

        RemoveList.Visibility = RemoveTab ? Visibility.Visible : Visibility.Collapsed;
        InstallList.Visibility = RemoveTab ? Visibility.Collapsed : Visibility.Visible;
        MarkButton.Content = RemoveTab ? "Marcar os recomendados" : "Marcar os essenciais";
        MarkButton.ToolTip = RemoveTab ? null : "Para quem acabou de formatar o PC: marca o que quase todo PC de jogos precisa";

        if (RemoveTab)
        {
            int n = _remove.Count(r => r.Selected);
            Sub.Text = "Remove apps que vêm com o Windows e quase ninguém usa. A Microsoft Store, os apps do Xbox, Fotos, Calculadora e Bloco de Notas ficam de fora de propósito.";
            MarkButton.IsEnabled = true;
            ActionButton.Content = n > 0 ? $"Remover selecionados ({n})" : "Remover selecionados";
            ActionButton.IsEnabled = n > 0 && !_busy;
            // The null ItemsSource check covers the gap between OnShow and the first scan result.
            Status.Text = !_loaded || RemoveList.ItemsSource is null ? "Procurando os apps instalados…"
                : _remove.Count == 0 ? "Nenhum app de fábrica do catálogo está instalado neste PC."
                : $"{_remove.Count} apps de fábrica encontrados. Nada vem marcado: escolha o que sai. A remoção vale para o seu usuário e pode ser desfeita em Histórico.";
            return;
        }

        string none = " O winget não foi encontrado, então não dá para instalar por aqui.";
        int sel = _install.Count(i => i.Selected);
        Sub.Text = "Instala vários programas de uma vez pelo winget, o gerenciador oficial da Microsoft: baixa do site do fabricante e instala sem telas de avançar.";
        ActionButton.Content = sel > 0 ? $"Instalar selecionados ({sel})" : "Instalar selecionados";
        ActionButton.IsEnabled = sel > 0 && !_busy && !_wingetMissing;

        // The counts compare with true and false, so rows still being checked (null) fall into
        // neither count.
        int installed = _install.Count(i => i.IsInstalled == true);
        // For example, three essential rows with one installed and two missing give a gap of 2 and
        // the plural "faltam 2 programas" text.
        int gap = _install.Count(i => i.Essential && i.IsInstalled == false);
        // While any row is still null, the checking text takes precedence over the counts.
        Status.Text = _install.Any(i => i.IsInstalled is null) ? "Verificando o que já está instalado…"
            : installed + " de " + _install.Count + " já estão instalados neste PC."
              + (_wingetMissing ? none : gap > 0
                  ? " Acabou de formatar? Clique em \"Marcar os essenciais\": "
                    + (gap == 1 ? "falta 1 programa" : $"faltam {gap} programas")
                    + " que quase todo PC de jogos precisa."
                  : " Os essenciais já estão todos instalados.");

        MarkButton.IsEnabled = gap > 0 && !_busy && !_wingetMissing;
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent, before TabRemove is assigned; returning
        // early then avoids a null reference.
        if (!IsInitialized || TabRemove is null) return;
        // After the first run, CheckInstalled returns immediately, so switching tabs again only
        // refreshes the UI.
        if (!RemoveTab) _ = CheckInstalled();
        UpdateUi();
    }

    private void Check_Click(object sender, RoutedEventArgs e) => UpdateUi();

    private void Mark_Click(object sender, RoutedEventArgs e) => MarkSuggested();

    // Marks every suggestion of the active tab, then refreshes.
    public void MarkSuggested()
    {
        // Every row receives a value: true only for recommended rows without NoUndo, false for the
        // rest; on the install tab, true only for essential rows confirmed as not installed.
        if (RemoveTab) foreach (var vm in _remove) vm.Set(vm.Recommended && !vm.NoUndo);
        else foreach (var i in _install) i.Select(i.Essential && i.IsInstalled == false);
        UpdateUi();
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // _busy stays true across the awaited batch, so a click during a run is ignored.
        if (_busy) return;
        if (RemoveTab) await RemoveSelected(); else await InstallSelected();
    }

    // ─── Remove ───────────────────────────────────────────────────

    // Removes the selected apps and rescans. Confirms first with the full list of
    // apps: removal is user-scoped and unusual enough that nothing goes unreported.
    public async Task RemoveSelected()
    {
        var owner = Window.GetWindow(this);
        var chosen = _remove.Where(r => r.Selected).ToList();
        // Paywall.Allow is consulted only when there is something to remove.
        if (chosen.Count == 0 || !Paywall.Allow("otimizar", this)) return;

        var engine = AppState.Engine;
        var noUndo = chosen.Where(c => c.NoUndo).ToList();
        string list = string.Join("\n", chosen.Select(c => "•  " + c.Title))
            + (noUndo.Count > 0 ? "\n\nSem desfazer (só voltam pela Microsoft Store): "
                                + string.Join(", ", noUndo.Select(c => c.Title)) : "")
            + (engine.Simulate ? "\n\nModo simulação ligado: nada será removido."
                               : "\n\nOs demais podem ser trazidos de volta em Histórico.");

        if (!Dialog.Confirm(owner, chosen.Count == 1 ? "Remover 1 app?" : $"Remover {chosen.Count} apps?",
            list, "Remover", "Cancelar")) return;

        // Set before the loop so that UpdateUi disables the action button for the whole batch.
        _busy = true;
        UpdateUi();
        int done = 0;
        var failures = new List<string>();
        var plan = new List<string>();
        // Packages are removed one at a time, each on a worker; a failure is recorded and the loop
        // moves on to the next package.
        foreach (var vm in chosen)
        {
            Status.Text = "Removendo " + vm.Title + "…";
            var res = await Task.Run(() => engine.RemoveApp(vm.App, vm.Installed));
            // In simulation mode a result carries plan steps instead of a change, and they are
            // gathered for the summary dialog.
            if (res.Simulated) plan.AddRange(res.Plan);
            else if (res.Ok) done++;
            else failures.Add("•  " + vm.Title + ": " + res.Message);
        }
        _busy = false;

        if (engine.Simulate)
            Dialog.Info(owner, "Simulação: nada foi alterado",
                "Com o modo simulação desligado, isto seria feito:\n\n" + string.Join("\n", plan));
        else if (failures.Count > 0)
            Dialog.Info(owner, "Concluído com avisos",
                done + " removidos.\n\nNão foi possível remover:\n" + string.Join("\n", failures));
        else
            MainWindow.Notify(done == 1 ? "1 app removido" : done + " apps removidos");

        // Rebuilds the rows from a fresh scan, so all selections clear after the batch.
        await LoadRemove();
    }

    // ─── Install ──────────────────────────────────────────────────

    // Installs every selected program through winget: one confirmation listing the
    // programs, then a silent install per program with a per-app result on its row.
    // In simulation mode it only lists what would be installed.
    private async Task InstallSelected()
    {
        var owner = Window.GetWindow(this);
        // Rows that are already installed or still being checked are excluded, even if they are
        // selected.
        var chosen = _install.Where(i => i.Selected && i.IsInstalled == false).ToList();
        if (chosen.Count == 0 || !Paywall.Allow("otimizar", this)) return;

        // Simulation returns before confirmation and before _busy is set, so no row status
        // changes.
        if (AppState.Engine.Simulate)
        {
            Dialog.Info(owner, "Simulação: nada foi instalado",
                "Seriam instalados pelo winget:\n\n" + string.Join("\n", chosen.Select(c => $"•  {c.Title} ({c.App.Id})")));
            return;
        }

        string list = string.Join("\n", chosen.Select(c => "•  " + c.Title));
        if (!Dialog.Confirm(owner, chosen.Count == 1 ? "Instalar 1 programa?" : $"Instalar {chosen.Count} programas?",
            list + "\n\nCada um é baixado do fabricante e instalado em silêncio. Pode levar alguns minutos.", "Instalar", "Cancelar")) return;

        _busy = true;
        UpdateUi();
        int ok = 0;
        foreach (var vm in chosen)
        {
            // A null installed value with busy set marks the row as in progress until the call
            // returns true or false.
            vm.Set("Instalando…", "Accent", null, busy: true);
            Status.Text = "Instalando " + vm.Title + "…";
            var (success, message) = await Task.Run(() => AppInstaller.Install(vm.App.Id));
            if (success) { ok++; vm.Set("Instalado", "Good", true); }
            else vm.Set(message, "Bad", false);
        }
        _busy = false;
        // Recomputes the installed count and the essentials gap from the updated rows.
        UpdateUi();

        // For example, three chosen with two successes gives "2 de 3 instalados" and points to the
        // failed rows.
        MainWindow.Notify(ok == chosen.Count ? (ok == 1 ? "1 programa instalado" : $"{ok} programas instalados")
            : $"{ok} de {chosen.Count} instalados; veja o motivo ao lado dos que falharam");
    }

    // Read-only views of the row models.
    public IReadOnlyList<RemoveVM> RemoveItems => _remove;
    public IReadOnlyList<InstallVM> InstallItems => _install;

}
