using System.Windows;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Faz a cobrança: antes de um recurso da assinatura executar, ajuda a ativar.
/// Quem já tem o recurso não passa por aqui.
/// </summary>
public static class Paywall
{
    /// <summary>Libera o recurso, pedindo ativação se preciso. Devolve se pode usar.</summary>
    public static bool Allow(string feature, FrameworkElement? from = null)
    {
        // Features already enabled never see a dialog.
        if (Features.IsEnabled(feature)) return true;
        var owner = from != null ? Window.GetWindow(from) : null;
        if (AppState.Headless)
        {
            // Sem janela não há como pedir a chave.
            MainWindow.Notify("Recurso da assinatura");
            return false;
        }
        // Checks again after the dialog, because it can close successfully without enabling this
        // feature.
        return Activation.Show(owner ?? Application.Current.MainWindow, Name(feature))
            && Features.IsEnabled(feature);
    }

    /// <summary>A assinatura está exigida e sem licença = tudo fica trancado.</summary>
    public static bool Locked => Licensing.Enabled && Licensing.State != LicenseState.Active;

    private static string Name(string feature) => feature switch
    {
        "limpeza" => "A limpeza",
        "reparos" => "O reparo do Windows",
        "clipes" => "A gravação de clipes",
        "overlay" => "O overlay",
        "medicoes" => "A medição de FPS",
        "rede" => "O teste de rede",
        _ => "A otimização"
    };
}
