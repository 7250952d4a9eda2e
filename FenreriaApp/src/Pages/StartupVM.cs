/*
 * Turns a startup entry into a list row. The constructor pairs the raw StartupItem with the
 * StartupInfo from StartupGuide.Describe and loads the executable's icon once. Every other member
 * reads from those objects. State and advice brushes are looked up by key in
 * Application.Current.Resources.
 */
using System.Windows;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <summary>Linha da lista, já interpretada para vir explicada.</summary>
public sealed class StartupVM
{
    public StartupItem Item  { get; }
    public StartupInfo Info  { get; }

    public StartupVM(StartupItem i)
    {
        Item = i;
        Info = StartupGuide.Describe(i);
        Icon = Win.ExeIcon(Info.ExePath, 32);
    }

    public string Name => Info.Friendly;

    /// <summary>Ícone real do programa (wsecdm.exe → Windows Security).</summary>
    public ImageSource? Icon { get; }
    /// <summary>
    /// The two visibilities are always opposite, so the row shows either the icon or its
    /// placeholder, never both.
    /// </summary>
    public Visibility IconVisible   => Icon == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NoIconVisible => Icon == null ? Visibility.Visible   : Visibility.Collapsed;


    /// <summary>Em linguagem de gente, sem criar alarme.</summary>
    public string Why => Info.Why;

    /// <summary>Por baixo, para quem quiser conferir: de quem é e onde mora.</summary>
    public string Technical =>
        (Info.Publisher.Length > 0 ? Info.Publisher + "\n" : "") + Item.Name + "\n" + Item.Command + "\n" + Item.Source;

    public bool Enabled => Item.Enabled;
    public bool Locked  => Item.NeedsAdmin && !AppState.IsAdmin;
    public bool CanToggle => !Locked;

    /// <summary>
    /// Locked takes precedence: an admin-only item seen by a non-admin reads as needing admin,
    /// whether enabled or not.
    /// </summary>
    public string StateText => Locked ? "Precisa de administrador" : Enabled ? "Abre com o Windows" : "Desligado";
    public Brush  StateBrush => (Brush)Application.Current.Resources[Locked ? "Warn" : Enabled ? "Good" : "Muted"];

    /// <summary>
    /// Any advice other than CanDisable or Keep falls to the neutral "Você decide", matching the
    /// muted brushes below.
    /// </summary>
    public string AdviceText => Info.Advice switch
    {
        StartupAdvice.CanDisable => "Pode desligar",
        StartupAdvice.Keep          => "Mantenha ligado",
        _                           => "Você decide",
    };

    public Brush AdviceBrush => (Brush)Application.Current.Resources[Info.Advice switch
    {
        StartupAdvice.CanDisable => "Accent",
        StartupAdvice.Keep          => "Good",
        _                           => "Muted",
    }];

    public Brush AdviceBack => (Brush)Application.Current.Resources[Info.Advice switch
    {
        StartupAdvice.CanDisable => "AccentSoft",
        StartupAdvice.Keep          => "GoodBox",
        _                           => "ChipBg",
    }];
}
