/*
 * Lists the stored benchmark runs newest first, keeps a Before/After pick of two runs of the same
 * game, and shows their metric comparison with options to copy or save it as an image. Refresh
 * rebuilds everything and runs on load, on show and after each Perf.Changed. It calls
 * PickDefaults, then ShowCompare, then builds the rows, so the rows see the final picks. The two
 * pick fields are the only state the page keeps. CheckVM separately turns one check result into
 * brushes, an icon and labels for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class BenchPage : UserControl, IPage
{
    /// <summary>
    /// The user's picks, which may be null, the same run or runs of different games; Pair only
    /// yields them when they form a valid comparison.
    /// </summary>
    Fenreria.Core.BenchRun? _before;
    Fenreria.Core.BenchRun? _after;

    public BenchPage()
    {
        InitializeComponent();
        // Dispatcher.Invoke runs Refresh on the page's UI thread, so a Changed event raised from
        // another thread can still update the controls.
        Perf.Changed += () => Dispatcher.Invoke(Refresh);
    }

    public void OnShow() => Refresh();

    void Refresh()
    {
        // Without a running meter, the admin box is shown, the measure buttons are disabled and
        // the auto-record switch is locked.
        bool on = Perf.Meter.Running;
        AdminBox.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        Measure1.IsEnabled = Measure3.IsEnabled = on && !Perf.Busy;
        CancelButton.Visibility = Perf.Busy ? Visibility.Visible : Visibility.Collapsed;
        AutoSwitch.IsChecked = AppState.Settings.AutoRecord;
        AutoSwitch.IsEnabled = on;

        // A non-empty Perf.Status takes precedence; otherwise the text depends on whether the
        // meter runs.
        Status.Text = Perf.Status.Length > 0 ? Perf.Status : on ? "Pronto para medir" : "Medição indisponível no modo limitado";
        LiveDot.Fill = (Brush)FindResource(Perf.Busy ? "Bad" : on ? "Good" : "Muted");

        // Newest first; PickDefaults relies on this order to prefer the most recent pair.
        var runs = Perf.Store.Runs.OrderByDescending(r => r.Time).ToList();
        PickDefaults(runs);
        // Before the rows, so they carry the Before/After marks after ShowCompare's swap.
        ShowCompare(runs);
        // Each row's predecessor is the latest earlier run whose Game equals r.Game by ordinal ==.
        // MaxBy gives null when there is none.
        Items.ItemsSource = runs.Select(r => new BenchVM(r,
            runs.Where(p => p.Game == r.Game && p.Time < r.Time).MaxBy(p => p.Time),
            r == _before,
            r == _after)).ToList();

        Empty.Visibility = runs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListTitle.Visibility = runs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The pair the user is comparing, or null unless two different sessions of the same game are picked.</summary>
    public (Fenreria.Core.BenchRun Before, Fenreria.Core.BenchRun After)? Pair =>
        _before is null || _after is null || ReferenceEquals(_before, _after) ||
        !_before.Game.Equals(_after.Game, StringComparison.OrdinalIgnoreCase)
            ? null : (_before, _after);

    /// <summary>
    /// The comparison as the tester reads it, as one plain sentence: the title, then every metric
    /// with both values and its change.
    /// </summary>
    public string CompareText =>
        CompareTitle.Text + " | " + string.Join(" · ", (CompareItems.ItemsSource as List<CompareMetric> ?? [])
            .Select(m => m.Before + " → " + m.After + " (" + m.Delta + ")"));

    void PickDefaults(System.Collections.Generic.List<Fenreria.Core.BenchRun> runs)
    {
        // Drops a pick whose run is no longer in the store, for example after Delete_Click.
        if (_before != null && !runs.Contains(_before)) _before = null;
        if (_after != null && !runs.Contains(_after)) _after = null;
        // If any pick survives, the user's choice is kept and no default is applied.
        if (_before != null || _after != null) return;

        var lastOptimize = AppState.Settings.LastOptimize;
        // Uses the pair UseProfiles.Measured finds for the last optimization, unless that
        // optimization was undone or no pair was found.
        if (lastOptimize != null && !lastOptimize.Undone && Fenreria.Core.UseProfiles.Measured(lastOptimize, runs) is var last && last.HasValue)
        {
            (_before, _after) = last.Value;
            return;
        }

        // Fallback: takes the first run, newest first, that has an earlier run of the same game,
        // ignoring case, and pairs it with the newest such run. With X at 10:00, Y at 11:00 and X
        // at 12:00, the result is Before X 10:00 and After X 12:00.
        foreach (var after in runs)
        {
            var before = runs.FirstOrDefault(r =>
                !ReferenceEquals(r, after) && r.Time < after.Time &&
                r.Game.Equals(after.Game, StringComparison.OrdinalIgnoreCase));
            if (before != null)
            {
                _before = before;
                _after = after;
                return;
            }
        }
    }

    void ShowCompare(System.Collections.Generic.List<Fenreria.Core.BenchRun> runs)
    {
        // With fewer than two runs no pair can exist, so the card is hidden.
        CompareCard.Visibility = runs.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        if (runs.Count < 2)
        {
            return;
        }

        if (Pair is var pair && pair.HasValue)
        {
            // The earlier pick is the before, whichever order the user clicked.
            var (first, second) = pair.Value;
            // Swapping writes the fields directly, so the rows built afterwards show the corrected
            // marks.
            if (first.Time > second.Time)
            {
                (_before, _after) = (second, first);
            }
        }

        if (Pair is not { } shown)
        {
            CompareTitle.Text = "Antes e depois";
            // Both sides are set to two runs but Pair is null, so they are different games; one run
            // marked on both sides asks for a second one.
            CompareSub.Text = _before != null && _after != null && !ReferenceEquals(_before, _after)
                ? "As duas partidas marcadas são de jogos diferentes. Marque Antes e Depois em partidas do mesmo jogo."
                : "Marque uma partida como Antes e outra do mesmo jogo como Depois, na lista abaixo.";
            CompareItems.ItemsSource = null;
            CompareNote.Text = "";
            ShareButtons.Visibility = Visibility.Collapsed;
            return;
        }
        var (before, after) = shown;

        CompareTitle.Text = "Antes e depois: " + after.Game;
        CompareSub.Text = $"Partida de {before.Time:dd/MM HH:mm} comparada com a de {after.Time:dd/MM HH:mm}.";
        CompareItems.ItemsSource = CompareMetric.All(before, after);
        // The score sentence appears only when the two scores differ. The caveat sentence is
        // always shown.
        CompareNote.Text = (before.Score != after.Score
            ? $"A nota de otimização foi de {before.Score} para {after.Score} entre as duas. "
            : "") + "Só vale como prova se foi o mesmo mapa e o mesmo modo de jogo.";
        ShareButtons.Visibility = Visibility.Visible;
    }

    void PickBefore_Click(object sender, RoutedEventArgs e)
    {
        // Setting a Before keeps the current After. The same run can end up on both sides, and
        // ShowCompare then asks for a second run.
        if ((sender as FrameworkElement)?.DataContext is BenchVM vm) SetPair(vm.Run, _after);
    }

    void PickAfter_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is BenchVM vm) SetPair(_before, vm.Run);
    }

    /// <summary>Marks a session as the reference, or clears one side with null.</summary>
    public void SetPair(Fenreria.Core.BenchRun? before, Fenreria.Core.BenchRun? after)
    {
        // Either side may be null or the same run as the other; Refresh and Pair sort out what is
        // shown.
        _before = before;
        _after = after;
        Refresh();
    }

    void CopyImage_Click(object sender, RoutedEventArgs e)
    {
        // The buttons are only visible when a pair exists; this check also covers a click after
        // the pair became invalid.
        if (Pair is not { } pair) return;
        var (before, after) = pair;
        try
        {
            // Any failure while rendering or copying is caught and answered with a hint to save
            // the image instead.
            Clipboard.SetImage(ShareCard.Render(before, after));
            MainWindow.Notify("Imagem copiada. É só colar onde quiser.");
        }
        catch { MainWindow.Notify("Não foi possível copiar. Use Salvar imagem."); }
    }

    void SaveImage_Click(object sender, RoutedEventArgs e)
    {
        if (Pair is not { } pair) return;
        var (before, after) = pair;
        try
        {
            var path = ShareCard.Save(before, after, null);
            MainWindow.Notify("Imagem salva em " + path);
            // Explorer opens with the saved file selected. This step is skipped in headless mode.
            if (!AppState.Headless)
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Dialog.Info(Window.GetWindow(this), "Não foi possível salvar a imagem", ex.Message);
        }
    }

    void Measure1_Click(object sender, RoutedEventArgs e) => Perf.StartManual(60);
    void Measure3_Click(object sender, RoutedEventArgs e) => Perf.StartManual(180);
    void Cancel_Click(object sender, RoutedEventArgs e) => Perf.Cancel();

    void Auto_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate state counts as off. The setting is saved at
        // once.
        AppState.Settings.AutoRecord = AutoSwitch.IsChecked == true;
        AppState.Settings.Save();
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BenchVM vm) return;
        // The following Refresh clears any pick that pointed at the deleted run and chooses new
        // defaults if both picks are gone.
        Perf.Store.Remove(vm.Run);
        Refresh();
    }
}

/// <summary>One check result, ready for display.</summary>
public sealed class CheckVM
{
    public Fenreria.Core.CheckItem Item { get; }
    public CheckVM(Fenreria.Core.CheckItem i) => Item = i;

    /// <summary>
    /// Resource key for the level colour; any level other than the three listed, including OK, maps
    /// to "Good".
    /// </summary>
    string Key => Item.Level switch { CheckLevel.Problema => "Bad", CheckLevel.Atencao => "Warn", CheckLevel.Info => "Muted", _ => "Good" };
    public Brush Brush => (Brush)Application.Current.Resources[Key];
    /// <summary>
    /// Copies the colour into a new brush at 16% opacity, leaving the shared resource brush
    /// untouched. The cast requires that resource to be a SolidColorBrush.
    /// </summary>
    public Brush Soft { get { var b = new SolidColorBrush(((SolidColorBrush)Brush).Color); b.Opacity = 0.16; return b; } }
    public string Glyph => Item.Level switch { CheckLevel.Problema => "\uE711", CheckLevel.Atencao => "\uE7BA", CheckLevel.Info => "\uE946", _ => "\uE73E" };
    public string LevelText => Item.Level switch { CheckLevel.Problema => "CORRIGIR", CheckLevel.Atencao => "ATENÇÃO", CheckLevel.Info => "PARA SABER", _ => "OK" };
    public string AreaUpper => Item.Area.ToUpperInvariant();
    public string Title => Item.Title;
    public string Detail => Item.Detail;
    public string Fix => Item.Fix;
    /// <summary>
    /// An empty Fix or Action string hides the matching part of the card.
    /// </summary>
    public bool HasFix => Item.Fix.Length > 0;
    public bool HasAction => Item.Action.Length > 0;
    public string ActionLabel => Item.ActionLabel;
}
