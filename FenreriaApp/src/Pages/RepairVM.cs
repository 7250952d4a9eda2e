/*
 * Wraps a repair tool and a symptom for display. Each passes the model's text through and adds a
 * run state. Locked comes from the model's admin requirement checked against AppState.IsAdmin.
 * Busy is set by the caller through SetBusy. CanRun combines both, so the action is available only
 * with the needed rights and while nothing is running.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <summary>Uma ferramenta do Reparo, com o botão ligado ao próprio estado.</summary>
public sealed class RepairVM : Observable
{
    public RepairTool Tool { get; }
    public RepairVM(RepairTool tool) => Tool = tool;

    public string Title       => Tool.Title;
    public string Description => Tool.Description;
    public string When        => Tool.When;
    public string Duration    => Tool.Duration;
    public bool   Reboot      => Tool.Reboot;
    public string Command     => Tool.CommandLine;

    /// <summary>
    /// Read from AppState on every access rather than stored, so it reflects IsAdmin at the time
    /// the binding asks.
    /// </summary>
    public bool Locked   => Tool.NeedsAdmin && !AppState.IsAdmin;
    public bool Busy     { get; private set; }
    public bool CanRun   => !Locked && !Busy;

    /// <summary>
    /// Raise gets null instead of one property name because CanRun also depends on Busy.
    /// </summary>
    public void SetBusy(bool busy) { Busy = busy; Raise(null); }
}


/// <summary>Um sintoma, com seus jeitos de ser resolvido empilhados.</summary>
public sealed class SymptomVM : Observable
{
    public Symptom Symptom { get; }
    public SymptomVM(Symptom s) => Symptom = s;

    public string Title => Symptom.Title;
    public string Text  => Symptom.Text;
    public string Glyph => Symptom.Glyph;

    public bool   Locked => Symptom.NeedsAdmin && !AppState.IsAdmin;
    public bool   Busy   { get; private set; }
    public bool   CanRun => !Locked && !Busy;

    /// <summary>
    /// For a Duration of "2 min" with Reboot set, this gives "2 min  ·  pede reinício"; when
    /// locked, the admin notice replaces the duration entirely.
    /// </summary>
    public string Meta      => Locked ? "Precisa de administrador" : Symptom.Duration + (Symptom.Reboot ? "  ·  pede reinício" : "");
    /// <summary>
    /// Steps are numbered from 1 in list order, so two tools A and B give "1. A\n2. B".
    /// </summary>
    public string StepsText => string.Join("\n", Symptom.Tools.Select((t, i) => $"{i + 1}. {t.Title}"));

    public void SetBusy(bool busy) { Busy = busy; Raise(null); }
}
