/*
 * Handles a card's switch. Turning a tweak on first passes the paywall and, for a non-safe tweak
 * outside simulation, a confirmation. The engine call then runs on a background task between
 * SetBusy calls. The result appears as a simulation plan, an error dialog or a notification.
 */
using System.Windows;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>Liga ou desliga uma otimização a partir do botão da própria ficha.</summary>
public static class TweakActions
{
    public static async Task Toggle(TweakVM vm, bool desired, FrameworkElement from)
    {
        var owner = Window.GetWindow(from);
        var t = vm.Tweak;
        // Only turning on is gated. Refresh on each early exit makes the card show the engine's
        // actual state again.
        if (desired && !Paywall.Allow("otimizar", from)) { vm.Refresh(); return; }
        if (desired && t.Risk != Risk.Seguro && !AppState.Engine.Simulate)
        {
            var head = t.Risk == Risk.Avancado ? "Ajuste avançado" : "Confirme antes de ligar";
            if (!Dialog.Confirm(owner, head, $"{t.Title}\n\nO que você perde: {t.Cost}\n\n" +
                               "Dá para desfazer depois em Histórico.", "Ligar mesmo assim", "Cancelar"))
            {
                vm.Refresh(); return;
            }
        }

        vm.SetBusy(true);
        var r = await Task.Run(() => desired ? AppState.Engine.Enable(t) : AppState.Engine.Disable(t));
        vm.SetBusy(false);
        vm.Refresh();
        if (r.Simulated)
            Dialog.Info(owner, "Simulação: nada foi alterado",
                       "Com o modo simulação desligado, isto seria feito:\n\n" + string.Join("\n", r.Plan));
        else if (!r.Ok)
            Dialog.Info(owner, "Não foi possível aplicar", r.Message);
        else
            MainWindow.Notify((desired ? "Ligado: " : "Desligado: ") + t.Title
                              + (desired && t.Reboot ? " · vale após reiniciar" : ""));
    }
}
