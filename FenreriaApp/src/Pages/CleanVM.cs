/*
 * Wraps a CleanTarget for a cleaner card, tracking whether it is selected and its last measured
 * size. Targets that need admin rights are locked for non-admin users.
 */
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public sealed class CleanVM : Observable
{
    public CleanTarget Target { get; }
    public CleanVM(CleanTarget t)
    {
        Target = t;
        // Já vêm marcados os que são seguros por padrão e podem ser selecionados.
        Selected = t.DefaultOn && CanSelect;
    }

    public string Title => Target.Title;
    public string Description => Target.Description;
    public bool Locked => Target.NeedsAdmin && !AppState.IsAdmin;
    public bool CanSelect => !Locked;
    public bool Selected { get; set; }
    /// <summary>
    /// -1 means not measured yet. The size text then shows "…", while 0 shows "Limpo".
    /// </summary>
    public long Bytes { get; private set; } = -1;
    public string SizeText => Bytes < 0 ? "…" : (Bytes == 0 ? "Limpo" : Cleaner.Size(Bytes));

    public void SetBytes(long bytes)
    {
        Bytes = bytes;
        // Raise notifies the bound card so the new size shows up.
        Raise();
    }
}
