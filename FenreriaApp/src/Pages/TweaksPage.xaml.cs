using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class TweaksPage : UserControl, IPage
{
    readonly List<TweakVM> _all;
    string _filter = "Todas";
    List<TweakGroupVM> _groups = new();

    public TweaksPage()
    {
        InitializeComponent();
        _all = AppState.Catalog.Select(t => new TweakVM(t)).ToList();
        var filters = new[] { "Todas", "Recomendadas" }.Concat(Catalog.Groups);
        foreach (var f in filters)
        {
            var rb = new RadioButton
            {
                Content = f,
                Style = (Style)FindResource("Chip"),
                GroupName = "tweak-filter",
                IsChecked = f == _filter,
            };
            // Only the button that becomes checked reports, so the filter is taken from its own
            // label and the list is rebuilt.
            rb.Checked += (s, _) => { _filter = (string)((RadioButton)s).Content; Apply(); };
            Chips.Children.Add(rb);
        }
        foreach (var p in Profiles.All)
        {
            var b = new Button
            {
                Content = p.Name,
                Tag = p,
                Style = (Style)FindResource("Ghost"),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = p.Description,
            };
            b.Click += Profile_Click;
            ProfileButtons.Children.Add(b);
        }
    }

    // O que um perfil ainda muda neste PC: só os ajustes que faltam e dá para aplicar daqui.
    public static List<Tweak> ProfilePending(Profile profile) =>
        AppState.Catalog.Where(t => profile.Ids.Contains(t.Id) && !AppState.Engine.IsActive(t) && (!t.NeedsAdmin || AppState.IsAdmin)).ToList();

    async void Profile_Click(object sender, RoutedEventArgs e)
    {
        var profile = (Profile)((Button)sender).Tag;
        if (!Paywall.Allow("perfis", this)) return;
        var w = Window.GetWindow(this)!;
        var pending = ProfilePending(profile);
        // An empty pending list has two causes that need different messages, and ProfileState
        // tells them apart by whether any tweak is locked.
        if (pending.Count == 0)
        {
            // Nada a aplicar: ou o PC já está do jeito do perfil, ou falta permissão de
            // administrador para os ajustes deste kit. Diz a verdade, sem oferecer aplicar.
            var (active, total, locked) = ProfileState(profile);
            var title = locked == 0 ? $"Perfil {profile.Name} já está ativo" : $"Perfil {profile.Name}: falta permissão";
            var body = locked == 0
                ? $"Os {total} ajustes deste perfil já estão ligados neste PC. Nada precisou mudar."
                : $"{active} dos {total} ajustes deste perfil já estão ligados. Os outros {locked} mexem em áreas protegidas do Windows: abra o app como administrador para aplicar.";
            Dialog.Info(w, title, body + "\n\n" + profile.Description);
            return;
        }
        await Batch.Run(w, $"Aplicar o perfil {profile.Name}? ({pending.Count} ajustes)", "Aplicar perfil", pending, null, $"Perfil {profile.Name} aplicado");
        // OnShow re-reads every tweak's state after the batch, so switches, the counter and the
        // profile button checkmarks all match what changed.
        OnShow();
    }

    // Estado do perfil: quantos ajustes dele já estão ligados, e quantos ficaram fora neste
    // PC por exigirem permissão de administrador.
    public static (int Active, int Total, int Locked) ProfileState(Profile profile)
    {
        var items = AppState.Catalog.Where(t => profile.Ids.Contains(t.Id)).ToList();
        var active = items.Count(AppState.Engine.IsActive);
        // Locked counts only tweaks that are still off and need admin while the app runs without
        // it; a tweak that is already on is never counted as locked, so active plus locked never
        // exceeds total.
        var locked = items.Count(t => !AppState.Engine.IsActive(t) && t.NeedsAdmin && !AppState.IsAdmin);
        return (active, items.Count, locked);
    }

    void RefreshProfiles()
    {
        // O perfil indica sozinho, em cada botão, o que ele já deixa ligado no seu PC.
        foreach (var b in ProfileButtons.Children.OfType<Button>())
        {
            if (b.Tag is not Profile p) continue;
            var (active, total, _) = ProfileState(p);
            // A profile with no catalog tweaks would otherwise show 0 of 0 as fully applied and
            // get the checkmark.
            bool all = total > 0 && active == total;
            b.Content = all ? "✓  " + p.Name : p.Name;
            if (all) b.SetResourceReference(Control.ForegroundProperty, "Good");
            else b.ClearValue(Control.ForegroundProperty);
            b.ToolTip = p.Description + $"\n{active} de {total} ajustes ligados neste PC.";
        }
    }

    public void OnShow()
    {
        foreach (var vm in _all) vm.Refresh();
        RefreshProfiles();
        Apply();
    }

    // Normaliza para comparação: tira acento e põe em minúsculo. Assim “espera” acha “Espera de
    // alocação ociosa”, e “graficos” acha “Gráficos”, que é como a gente digita sem teclado de acento.
    static string Fold(string s)
    {
        var sb = new StringBuilder();
        // FormD splits each accented letter into a base letter plus a combining mark, for example
        // "á" becomes "a" and a mark, and the loop below drops the marks.
        var norm = s.Normalize(NormalizationForm.FormD);
        foreach (var c in norm)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    void Apply()
    {
        var q = Fold(SearchBox.Text.Trim());
        // Both the query and the searched text go through Fold, so accents and case never block a
        // match; group names are searched too, so typing a group name finds all its tweaks.
        List<TweakVM> items = _all.Where(vm =>
            (_filter == "Todas" ? true : _filter == "Recomendadas" ? vm.IsRecommended : vm.Tweak.Group == _filter)
            && (q.Length == 0 || Fold(vm.Title + " " + vm.Summary + " " + vm.Tweak.Group).Contains(q))).ToList();
        // Groups follow the catalog's group order rather than the match order, and empty groups
        // are dropped so no header shows with no cards under it.
        _groups = Catalog.Groups.Select(g => new TweakGroupVM(g, items.Where(i => i.Tweak.Group == g).ToList())).Where(g => g.Items.Count > 0).ToList();
        Groups.ItemsSource = _groups;
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCounter();
    }

    void UpdateCounter()
    {
        int on = _all.Count(v => v.IsOn);
        Counter.Text = $"{on} de {_all.Count} ativas. Área avançada: o botão \"Otimizar para o meu PC\" já liga o que é indicado. Aqui você ajusta um por um.";
        // Each group recounts its own items, since a single toggle changes counts without
        // rebuilding the list.
        foreach (var g in _groups) g.Refresh();
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the tree, before Groups
        // exists, so filtering waits until the page is initialized.
        if (!IsInitialized || Groups == null) return;
        Apply();
    }

    void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if ((((FrameworkElement)sender).DataContext) is TweakVM vm) vm.Toggle();
    }

    async void Switch_Click(object sender, RoutedEventArgs e)
    {
        // Clique no interruptor: liga/desliga o ajuste e atualiza o contador.
        var cb = (CheckBox)sender;
        if (((FrameworkElement)sender).DataContext is not TweakVM vm) return;
        // The checkbox binding is one-way, so its checked state after the click is passed as the
        // requested state and the tweak action decides the real result.
        await TweakActions.Toggle(vm, cb.IsChecked == true, this);
        UpdateCounter();
    }
}
