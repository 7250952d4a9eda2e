using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <summary>Uma linha do "quem está pressionando o PC agora": um <i>app</i>, não um PID. O processo que segura a
/// janela, o helper do WebView2 e o que hospeda o usuário viram uma linha só, com a soma do que cada parte gasta
/// (<see cref="AppLoad"/>).</summary>
public sealed class AppLoadVM
{
    private readonly double _maxRam;

    public AppLoad App { get; }

    public AppLoadVM(AppLoad app, double maxRam)
    {
        App     = app;
        _maxRam = maxRam;
    }

    public string Title => App.Title;

    // O nome do executável vai na linha de baixo, discreto: é o que o Gerenciador de Tarefas também mostra.
    public string Detail => App.Name + ".exe" + (App.Count > 1 ? $"  ·  {App.Count} processos" : "");

    public string CpuText => $"CPU {App.CpuPct:0.#}%";

    // A CPU é medida por núcleo: 50% no painel é metade de **um** núcleo, e num PC de 16 núcleos isso quer dizer
    // ocupar 3% da máquina. A barra desenha sobre 50% para que meio por cento de um núcleo já apareça, em vez de a
    // linha parecer vazia. O número ao lado continua sendo o aferido.
    public double CpuBar => Math.Min(100, App.CpuPct * 2);

    public string RamText => App.RamMb >= 1024 ? $"Memória {App.RamMb / 1024:0.0} GB" : $"Memória {App.RamMb:0} MB";
    /// <summary>
    /// A zero or negative maximum gives an empty bar instead of dividing by it; otherwise at least
    /// 2% is drawn so a small app still shows a sliver.
    /// </summary>
    public double RamBar  => _maxRam <= 0 ? 0 : Math.Max(2, 100 * App.RamMb / _maxRam);

    /// <summary>Encerrar processo de sistema derruba o Windows.</summary>
    public bool CanClose => App.CanClose;
    /// <summary>
    /// IsSystem is just the negation of CanClose, kept so the view can bind each state directly.
    /// </summary>
    public bool IsSystem => !App.CanClose;
}
