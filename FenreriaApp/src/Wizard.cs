using System.Windows;
using Fenreria.App.Pages;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Assistente de primeira execução. O usuário diz para que usa o PC e o app aplica o perfil
/// canônico daquela escolha do catálogo; depois vêm os padrões da instalação e, no último
/// passo, o resumo das otimizações que serão aplicadas + um resumo leve do check-up (o
/// completo continua na tela própria). No fim marca OnboardingDone, de modo que a janela
/// nunca mais volta a abrir sozinha. Pode ser fechado antes de concluir.
/// </summary>
public partial class Wizard
{
    /// <summary>
    /// Steps are numbered 1 to 3 and match the Step1/Step2/Step3 panels and the dot indicators.
    /// </summary>
    private int _step = 1;
    private List<Tweak> _pending = new();

    public Wizard()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Win.Chrome(this);
        // The start-with-Windows option appears only when running as admin, matching the admin
        // check in SaveChoices.
        OptStartRow.Visibility = AppState.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (AppState.IsAdmin) OptStart.IsChecked = true;
    }

    public static void Open(Window? owner)
    {
        var wizard = new Wizard();
        // An owner is set only when it is visible; otherwise the CenterOwner placement from the
        // XAML would have nothing to center on.
        if (owner is { IsVisible: true }) wizard.Owner = owner;
        else wizard.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        wizard.ShowDialog();
    }

    /// <summary>O que o app vai aplicar para o perfil escolhido: o perfil correspondente do
    /// catálogo, filtrado para o que ainda não está aplicado neste PC e para o que a
    /// instalação atual consegue aceitar.</summary>
    public static List<Tweak> TweaksFor(string use)
    {
        // Every use includes the "equilibrado" profile; "mixed" and any other value get only that
        // one.
        IEnumerable<string> ids = use switch
        {
            "gamer" => Ids("equilibrado").Concat(Ids("competitivo")),
            "clean" => Ids("equilibrado").Concat(Ids("privacidade")),
            _ => Ids("equilibrado"),
        };
        // The set removes ids shared between two profiles, and the list then follows catalog
        // order, not profile order.
        var idSet = ids.ToHashSet();
        // Drops tweaks already active, tweaks that need admin when not elevated, and desktop-only
        // tweaks on battery-powered machines.
        return AppState.Catalog
            .Where(t => idSet.Contains(t.Id) && !AppState.Engine.IsActive(t)
                && (!t.NeedsAdmin || AppState.IsAdmin) && !(t.DesktopOnly && AppState.HasBattery))
            .ToList();
    }

    private string Use => UseGamer.IsChecked == true ? "gamer" : UseClean.IsChecked == true ? "clean" : "mixed";

    private void Use_Checked(object sender, RoutedEventArgs e) { }

    public void GoStep(int step)
    {
        _step = step;
        Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        var accent = (System.Windows.Media.Brush)FindResource("Accent");
        var track = (System.Windows.Media.Brush)FindResource("Track");
        Dot2.Background = step >= 2 ? accent : track;
        Dot3.Background = step >= 3 ? accent : track;

        BackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = step switch
        {
            1 => "Começar",
            2 => "Continuar",
            _ => _pending.Count > 0 ? "Aplicar e concluir" : "Concluir",
        };
        // On step 3 these labels are first based on the previous _pending; FillSummary recomputes
        // the list and sets them again.
        SkipButton.Content = step == 3 && _pending.Count > 0 ? "Concluir sem aplicar" : "Agora não";
        SkipButton.Visibility = step == 3 && _pending.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Runs without being awaited, so the summary fills in after the step is already shown.
        if (step == 3) _ = FillSummary();
    }

    private async Task FillSummary()
    {
        _pending = TweaksFor(Use);
        var risky = _pending.Count(t => t.Risk != Risk.Seguro);
        SummarySub.Text = "Confira o resumo. Depois de aplicar, o Painel mostra a nota do PC e o que ainda dá para melhorar.";
        SummaryTitle.Text = _pending.Count == 0
            ? "As otimizações desse perfil já estão ativas neste PC"
            : _pending.Count == 1 ? "1 otimização será aplicada"
            : $"{_pending.Count} otimizações serão aplicadas";
        SummaryList.Text = _pending.Count == 0 ? "Nada a aplicar agora."
            : string.Join("\n", _pending.Select(t => "•  " + t.Title))
              + (risky > 0 ? $"\n\n{risky} delas pedem atenção: o app mostra o que muda antes de confirmar." : "");
        NextButton.Content = _pending.Count > 0 ? "Aplicar e concluir" : "Concluir";
        SkipButton.Content = "Concluir sem aplicar";
        SkipButton.Visibility = _pending.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Reuses the last check-up result if there is one and computes it otherwise; the "tweaks"
        // item is excluded because the list above already covers it.
        var items = (CheckupPage.Last ?? await CheckupPage.Compute()).Where(i => i.Id != "tweaks").ToList();
        var errors = items.Count(i => i.Level == CheckLevel.Problema);
        var warns = items.Count(i => i.Level == CheckLevel.Atencao);
        CheckGlyph.Foreground = (System.Windows.Media.Brush)FindResource(errors > 0 ? "Bad" : warns > 0 ? "Warn" : "Good");
        // The main item is the first Bad or Warn item in list order, not necessarily a Bad one.
        var main = items.FirstOrDefault(i => i.Level is CheckLevel.Problema or CheckLevel.Atencao);
        CheckSummary.Text = main == null
            ? "Hardware sem problemas: memória, monitor, placa de vídeo e disco conferidos."
            : (errors + warns == 1 ? "1 ponto encontrado" : $"{errors + warns} pontos encontrados")
              + ". Principal: " + main.Title + ". Veja como resolver na tela Check-up.";
    }

    private void SaveChoices()
    {
        var s = AppState.Settings;
        s.AutoGameMode = OptGameMode.IsChecked == true;
        s.AutoClean = OptClean.IsChecked == true;
        s.OnboardingDone = true;
        s.Save();

        // Registers autostart only once; the registration runs on a background task so the UI does
        // not wait on it.
        if (AppState.IsAdmin && OptStart.IsChecked == true && !AutoStart.Exists(AutoStart.TaskName))
        {
            var exe = Environment.ProcessPath;
            _ = Task.Run(() => AutoStart.Enable(exe, "--tray", AutoStart.TaskName));
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoStep(_step - 1);

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step < 3) { GoStep(_step + 1); return; }

        // Settings are saved and the wizard is closed before the batch runs, so the batch opens on
        // the captured owner and not on this closed dialog.
        SaveChoices();
        // Takes a copy so the batch works on the list as it was when the user confirmed.
        var todo = _pending.ToList();
        var owner = Owner;
        Close();
        if (todo.Count > 0)
            await Batch.Run(owner, $"Aplicar {todo.Count} otimizações?", "Aplicar", todo, null, "Pronto");
        MainWindow.GoTo("dash");
        MainWindow.RefreshCurrent();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Skipping before step 3 only sets OnboardingDone and keeps the stored defaults, so the
        // checkboxes are ignored.
        if (_step == 3) SaveChoices();
        else { AppState.Settings.OnboardingDone = true; AppState.Settings.Save(); }
        Close();
    }

    /// <summary>Ids de um perfil do catálogo, na ordem em que chegam — fonte único da verdade
    /// com a tela Perfis.</summary>
    internal static IEnumerable<string> Ids(string profile)
        => Profiles.All.First(p => p.Id == profile).Ids;
}
