/*
 * Observable gives view models a Raise helper for PropertyChanged. TweakVM wraps one Tweak for an
 * on-screen card and forwards its texts. It also caches the on/off state, status text and status
 * brush, which are read from AppState.Engine only when Refresh runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Calling Raise with no name raises the event with a null property name, which WPF bindings
    /// treat as every property having changed.
    /// </summary>
    protected void Raise(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Uma ficha na tela. Já traz o estado atual lido do sistema.</summary>
public sealed class TweakVM : Observable
{
    /// <summary>
    /// These brushes are looked up on each access, so a Refresh after Themes.Apply picks up the new
    /// theme colors.
    /// </summary>
    private static Brush Good => (Brush)Application.Current.Resources["Good"];
    private static Brush Muted => (Brush)Application.Current.Resources["Muted"];
    private static Brush Warn => (Brush)Application.Current.Resources["Warn"];

    public Tweak Tweak { get; }
    public TweakVM(Tweak t) { Tweak = t; Refresh(); }

    public string Title => Tweak.Title;
    public string Summary => Tweak.Summary;
    public string Gain => Tweak.Gain;
    public string Cost => Tweak.Cost;
    public string Proof => GainTest.Proof(Tweak);
    public bool IsRecommended => AppState.IsRecommended(Tweak);
    public bool NeedsReboot => Tweak.Reboot;
    public bool IsAdvanced => Tweak.Risk == Risk.Avancado;
    public bool IsModerate => Tweak.Risk == Risk.Moderado;
    public bool Locked => Tweak.NeedsAdmin && !AppState.IsAdmin;

    public bool IsOn { get; private set; }
    public string StateText { get; private set; } = "";
    public Brush StateBrush { get; private set; } = Muted;
    /// <summary>
    /// A new brush is built on every read, at 14% opacity; the cast requires StateBrush to be a
    /// SolidColorBrush, as the resource brushes from Themes.Apply are.
    /// </summary>
    public Brush StateSoft => new SolidColorBrush(((SolidColorBrush)StateBrush).Color) { Opacity = 0.14 };
    public bool Busy { get; private set; }
    public bool CanToggle => !Locked && !Busy;
    public bool Expanded { get; private set; }
    public string ChevronText => Expanded ? "Fechar detalhes" : "Ver o que muda";
    public string ChevronGlyph => Expanded ? "\uE70E" : "\uE70D";
    public string Changes => string.Join("\n", Engine.Describe(Tweak, true));

    public void Refresh()
    {
        IsOn = AppState.Engine.IsActive(Tweak);
        // The admin lock takes precedence: a locked card shows the warning even when the tweak is
        // active.
        if (Locked) { StateText = "Precisa de administrador"; StateBrush = Warn; }
        else if (IsOn) { StateText = AppState.Engine.AppliedHere(Tweak) ? "Ativo · aplicado aqui" : "Ativo"; StateBrush = Good; }
        else { StateText = "Desligado"; StateBrush = Muted; }
        Raise();
    }

    /// <summary>Diz à tela que a ficha está sendo aplicada, para mostrar um aguardando.</summary>
    public void SetBusy(bool busy) { Busy = busy; Raise(); }
    /// <summary>
    /// This only expands or collapses the details panel; it does not change the tweak.
    /// </summary>
    public void Toggle() { Expanded = !Expanded; Raise(); }
}
