/*
 * Lists the programs that start with Windows and lets the user switch each one on or off. OnShow
 * calls Reload, which wraps every StartupManager item in a StartupVM, sorts and binds them, and
 * writes a summary. A checkbox click passes the paywall, applies the toggle tweak through the
 * engine off the UI thread, and reports a simulation, a failure or a success.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class StartupPage : UserControl, IPage
{
    public StartupPage()
    {
        InitializeComponent();
    }

    public void OnShow() => Reload();

    private void Reload()
    {
        var all = StartupManager.List().Select(i => new StartupVM(i))
                                .OrderBy(v => v.Enabled ? 0 : 1)          // ligados no alto
                                .ThenBy(v => (int)v.Info.Advice)          // os que dá pra desligar antes
                                .ThenBy(v => v.Name, System.StringComparer.CurrentCultureIgnoreCase)
                                .ToList();

        Items.ItemsSource  = all;
        Empty.Visibility   = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Resumo mastigado em vez de um número solto.
        int on   = all.Count(i => i.Enabled);
        int safe = all.Count(i => i.Enabled && i.Info.Advice == StartupAdvice.CanDisable);
        // With 5 items, 3 enabled and 1 of those marked CanDisable, this reads "3 de 5 ... e 1
        // deles pode ser desligado..."; singular and plural get separate wording, and zero drops
        // the clause.
        Info.Text = $"{on} de {all.Count} programas abrem junto com o Windows" +
                    (safe == 1 ? ", e 1 deles pode ser desligado sem fazer falta." :
                     safe > 0 ? $", e {safe} deles podem ser desligados sem fazer falta." : ".") +
                    " Desligar aqui não desinstala nada.";
    }

    private async void Switch_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        if (box.DataContext is not StartupVM vm) return;
        bool enable = box.IsChecked == true;

        // WPF has already flipped IsChecked when Click fires, so a refusal flips it back by hand.
        if (!Paywall.Allow("otimizar", this)) { box.IsChecked = !enable; return; }

        var tweak = StartupManager.ToggleTweak(vm.Item, enable);
        var r = await System.Threading.Tasks.Task.Run(() => AppState.Engine.Enable(tweak));
        if (r.Simulated) Dialog.Info(System.Windows.Window.GetWindow(this), "Simulação: nada foi alterado", string.Join("\n", r.Plan));
        else if (!r.Ok)  Dialog.Info(System.Windows.Window.GetWindow(this), "Não foi possível alterar", r.Message);
        else MainWindow.Notify((enable ? "Volta a abrir com o Windows: " : "Não abre mais com o Windows: ") + vm.Name);

        // Runs after every outcome, so the checkbox ends up matching the state the manager
        // reports.
        Reload();
    }
}
