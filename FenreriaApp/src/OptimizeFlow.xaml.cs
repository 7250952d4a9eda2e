using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// "Otimizar para o meu PC": o usuário escolhe um perfil de uso, o app analisa o PC e mostra o
/// plano sem mudar nada; só o botão Aplicar liga os ajustes, e tudo pode ser desfeito de uma vez.
/// </summary>
public partial class OptimizeFlow : Window
{
    /// <summary>
    /// A scan already under way is shared, so the one started on Loaded and an explicit Analyze
    /// never run two scans into the same rows.
    /// </summary>
    private Task? _scanning;

    public UseProfile Profile { get; private set; } = UseProfiles.Find(UseProfiles.Balanced);
    public List<Tweak> Plan { get; private set; } = new();
    public ScanResult? Scan { get; private set; }
    public OptimizeRecord? Record { get; private set; }

    public OptimizeFlow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win.Chrome(this);
        foreach (var p in UseProfiles.All)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = p.Summary, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
            var choice = new RadioButton { Content = text, GroupName = "perfil", Tag = p.Id, Margin = new Thickness(0, 0, 0, 10) };
            // Select checks the button itself; the id test keeps that from calling Select again.
            choice.Checked += (_, _) => { if (Profile.Id != p.Id) Select(p.Id); };
            ProfileChoices.Children.Add(choice);
        }
        Select(Profile.Id);
        // A análise roda sozinha ao abrir.
        Loaded += async (_, _) => await Analyze();
    }

    public static void Open(Window? owner)
    {
        var flow = new OptimizeFlow();
        if (owner is { IsVisible: true }) flow.Owner = owner;
        else flow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        flow.ShowDialog();
    }

    /// <summary>Escolhe o perfil; com a análise feita, o plano dele aparece na hora.</summary>
    public void Select(string id)
    {
        Profile = UseProfiles.Find(id);
        foreach (RadioButton choice in ProfileChoices.Children)
            choice.IsChecked = (string)choice.Tag == Profile.Id;
        ProfileWhy.Text = Profile.Why;
        ProfileChanges.Text = "O que muda: " + Profile.Changes;
        ProfileKeeps.Text = "Não mexe em: " + Profile.Keeps;
        if (Scan != null) ShowPlan();
    }

    /// <summary>Confere o PC e monta o plano do perfil escolhido. Não altera nada.</summary>
    public async Task Analyze()
    {
        _scanning ??= RunScan();
        try { await _scanning; }
        finally { _scanning = null; }
        ShowPlan();
    }

    private async Task RunScan()
    {
        ApplyButton.IsEnabled = false;
        var rows = new ObservableCollection<ScanRow>();
        FlowScan.ItemsSource = rows;
        Progress.Text = "Analisando este PC…";
        // Each step reports twice, first as "checking" and then finished, so the row at that
        // index is replaced rather than added again.
        Scan = await PcScan.Run((i, row) => { if (i < rows.Count) rows[i] = row; else rows.Add(row); });
        Progress.Text = "";
    }

    private void ShowPlan()
    {
        var catalog = AppState.Catalog;
        Plan = UseProfiles.Plan(Profile, catalog, AppState.Engine.IsActive, AppState.IsAdmin, AppState.HasBattery);
        var locked = UseProfiles.Locked(Profile, catalog, AppState.Engine.IsActive, AppState.IsAdmin, AppState.HasBattery);
        PlanArea.Visibility = Visibility.Visible;
        PlanTitle.Text = Plan.Count == 0 ? "Nada a aplicar: este PC já tem tudo o que o perfil pede"
            : Plan.Count == 1 ? "O plano: 1 ajuste será ligado" : $"O plano: {Plan.Count} ajustes serão ligados";
        PlanList.ItemsSource = Plan;
        LockedText.Text = locked.Count == 0 ? ""
            : $"{locked.Count} {(locked.Count == 1 ? "ajuste do perfil só pode ser ligado" : "ajustes do perfil só podem ser ligados")} com o app aberto como administrador.";
        LockedText.Visibility = locked.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyButton.Content = Plan.Count == 0 ? "Aplicar" : Plan.Count == 1 ? "Aplicar 1 ajuste" : $"Aplicar {Plan.Count} ajustes";
        ApplyButton.IsEnabled = Plan.Count > 0 && _scanning == null;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e) => await Apply();

    /// <summary>Liga o plano pelo motor, com o ponto de restauração antes, e guarda o registro para desfazer.</summary>
    public async Task Apply()
    {
        if (Plan.Count == 0 || !Paywall.Allow("otimizar", this)) return;
        var engine = AppState.Engine;
        var (profile, plan) = (Profile, Plan);
        // The choices stay off until the apply ends: a new choice would turn Aplicar on again.
        ApplyButton.IsEnabled = CloseButton.IsEnabled = ProfileChoices.IsEnabled = false;
        string restoreNote = "";
        // Same condition as Batch: a failed restore point does not stop the profile, it only adds
        // a warning to the result.
        if (AppState.Settings.RestorePointBeforeBatch && AppState.IsAdmin && !engine.Simulate)
        {
            Progress.Text = "Criando ponto de restauração…";
            var (ok, info) = await Task.Run(() => RestorePoint.Create("OverFPS"));
            if (!ok) restoreNote = "Aviso: " + info;
        }
        var record = await Task.Run(() => UseProfiles.Apply(engine, profile, plan,
            (i, n) => Dispatcher.InvokeAsync(() => Progress.Text = $"Aplicando {i} de {n}…")));
        Record = record;
        // A simulation or a run where everything failed leaves the last real optimization in place.
        if (record.Applied.Count > 0)
        {
            AppState.Settings.LastOptimize = record;
            AppState.Settings.Save();
        }
        Progress.Text = "";
        CloseButton.IsEnabled = ProfileChoices.IsEnabled = true;

        ResultArea.Visibility = Visibility.Visible;
        UndoButton.Visibility = record.EntryIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (engine.Simulate)
        {
            ResultTitle.Text = "Simulação: nada foi alterado";
            ResultText.Text = "Com o modo simulação desligado, seriam ligados:\n" + string.Join("\n", plan.Select(t => "•  " + t.Title));
        }
        else
        {
            var (line, how) = ResultOf(record);
            ResultTitle.Text = record.Applied.Count > 0 ? line : "Nenhum ajuste foi aplicado";
            ResultText.Text = string.Join("\n\n", new[]
            {
                record.Applied.Count > 0 ? how : "",
                record.Reboot ? "Alguns ajustes só valem depois de reiniciar o PC." : "",
                record.Failed.Count > 0 ? "Não foi possível aplicar:\n" + string.Join("\n", record.Failed.Select(f => "•  " + f)) : "",
                restoreNote,
            }.Where(t => t.Length > 0));
        }
        ShowPlan();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e) => await UndoLast();

    /// <summary>Desfaz tudo o que este perfil ligou. Devolve (desfeitos, falharam).</summary>
    public async Task<(int, int)> UndoLast()
    {
        var record = Record;
        if (record == null) return (0, 0);
        UndoButton.IsEnabled = false;
        var (undone, failed) = await Task.Run(() => UseProfiles.Undo(AppState.Engine, record));
        // Saved so the Undone mark of the last optimization persists.
        AppState.Settings.Save();
        UndoButton.IsEnabled = true;
        UndoButton.Visibility = failed > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResultTitle.Text = failed > 0 ? $"{undone} ajustes desfeitos; {failed} não puderam ser desfeitos" : "Otimização desfeita";
        ResultText.Text = failed > 0 ? "Tente de novo, ou desfaça um por um no Histórico."
            : $"Os {undone} ajustes voltaram ao valor que tinham antes.";
        ShowPlan();
        return (undone, failed);
    }

    /// <summary>
    /// A linha do resultado e a explicação. O ganho só aparece medido: a mesma partida antes e
    /// depois da otimização; sem esse par, diz que ainda não foi medido.
    /// </summary>
    public static (string, string) ResultOf(OptimizeRecord? record)
    {
        if (record == null) return ("", "");
        if (UseProfiles.Measured(record, Perf.Store.Runs) is not { } pair)
            return ("Perfil aplicado. O ganho de FPS ainda não foi medido.",
                "Para ver o ganho de verdade, jogue com o app aberto um jogo que já tinha sido medido antes desta otimização. A comparação aparece aqui e em Medições.");
        var fps = CompareMetric.Of("FPS médio", pair.Before.AvgFps, pair.After.AvgFps, true);
        var low = CompareMetric.Of("1% low", pair.Before.Low1, pair.After.Low1, true);
        return ($"{pair.After.Game}: {fps.Before} → {fps.After} FPS ({fps.Delta})",
            $"Medido em {pair.After.Game} antes ({pair.Before.Time:dd/MM}) e depois ({pair.After.Time:dd/MM}) da otimização. "
            + $"Piores momentos (1% low): {low.Before} → {low.After} ({low.Delta}).");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
