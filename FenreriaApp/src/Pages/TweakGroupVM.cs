/*
 * Presents one named group of tweaks. A static table maps the group name to a glyph, a brush
 * resource key and a description. CountText summarizes how many tweaks are on, and Refresh asks
 * bindings to re-read these computed properties.
 */
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public sealed class TweakGroupVM : Observable
{
    private static readonly Dictionary<string, (string Icon, string Color, string About)> Look = new()
    {
        ["Jogos"] = ("\uE7FC", "Accent", "Menos atraso e menos interrupção durante a partida"),
        ["Desempenho"] = ("\uE945", "Warn", "Menos coisa rodando por trás e sistema mais ágil"),
        ["Privacidade"] = ("\uE72E", "Info", "Menos coleta de dados e menos propaganda"),
        ["IA do Windows"] = ("\uE99A", "Info", "Desliga os recursos de IA que você não usa"),
        ["Interface"] = ("\uE771", "Good", "Deixa o Windows do seu jeito"),
    };

    public void Refresh() => Raise(null);

    public string Name { get; }
    public List<TweakVM> Items { get; }
    public TweakGroupVM(string name, List<TweakVM> items) { Name = name; Items = items; }
    /// <summary>
    /// An unknown group name falls back to a default glyph, the "Muted" brush and empty text.
    /// </summary>
    private (string Icon, string Color, string About) GroupLook => Look.TryGetValue(Name, out var v) ? v : ("\uE9E9", "Muted", "");
    public string Glyph => GroupLook.Icon;
    public string About => GroupLook.About;
    public Brush Brush => (Brush)System.Windows.Application.Current.Resources[GroupLook.Color];
    /// <summary>
    /// A new brush is built on every read, copying the group colour at 15% opacity; this requires
    /// the resource to be a SolidColorBrush.
    /// </summary>
    public Brush Soft => new SolidColorBrush(((SolidColorBrush)Brush).Color) { Opacity = 0.15 };
    /// <summary>
    /// Recomputed on each read; for example, 3 of 5 tweaks on gives "3 de 5 ativas".
    /// </summary>
    public string CountText => $"{Items.Count(i => i.IsOn)} de {Items.Count} ativas";
}
