/*
 * Builds and shows, entirely in code, a window that links this PC to a subscription through the
 * purchase e-mail. Show assembles the window in order: a header, a lead line chosen from the
 * license state, two feature boxes, optional plan buttons from Shop, the e-mail box and a button
 * bar. It then either shows the window modelessly as Preview or runs it as a dialog guarded by the
 * _open flag. The Go handler checks the e-mail, awaits Licensing.ActivateAsync and closes the
 * window only on an accepted result. After the dialog returns, the main window's lock is refreshed
 * and a notice is shown if activation succeeded.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Linking this PC to a subscription. The person pays on the purchase page and comes here to
/// type the e-mail of the purchase in.
/// </summary>
public static class Activation
{
    /// <summary>
    /// Set only while a modal dialog from Show is running and cleared in a finally block, so a call
    /// made during that time returns false instead of stacking a second dialog. Preview windows
    /// never set it.
    /// </summary>
    private static bool _open;

    /// <summary>The page being shown as a preview, without opening a dialog.</summary>
    public static Window? Preview { get; private set; }

    /// <summary>
    /// Show the page. <paramref name="wanted"/> names the feature that made it open, if there was one. Returns
    /// false when there is nothing to do, because this PC runs on its own.
    /// </summary>
    public static bool Show(Window owner, string? wanted = null, bool preview = false, bool renew = false)
    {
        // Parsed as (Headless and not preview) or _open. A headless PC can still build a preview,
        // but nothing opens while a dialog is already up.
        if (AppState.Headless && !preview || _open) return false;

        var res = Application.Current.Resources;
        // Set by Go only after a successful reply passes the renewal check. It is the value Show
        // returns once the dialog closes.
        bool activated = false;

        var w = new Window
        {
            Title = "OverFPS", Width = 560, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = (Brush)res["WindowBg"],
            WindowStartupLocation = owner != null && owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // The owner is attached only when it is visible, matching the startup location chosen
        // above, so a hidden owner never anchors the dialog.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        w.SourceInitialized += (_, _) => Win.Chrome(w);

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new TextBlock
        {
            Text = "\uE72E", FontFamily = (FontFamily)res["Icons"], FontSize = 20, Foreground = (Brush)res["Accent"],
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        });
        var state = Licensing.State;
        // An expired license always switches the page to the renewal wording, even when the caller
        // did not ask for it.
        renew = renew || state == LicenseState.Expired;
        head.Children.Add(new TextBlock
        {
            Text = renew ? "Renove a sua assinatura" : "Ative a sua assinatura",
            Style = (Style)res["H2"], FontSize = 20,
        });
        panel.Children.Add(head);

        int left = Licensing.DaysLeft;
        // Chosen in this order. An active license being renewed gets a countdown: DaysLeft of 0 or
        // less reads today, 1 reads tomorrow, and 5 reads in 5 days. Otherwise a named feature is
        // shown, then the license's own description when it is expired or in error, then the
        // generic not-yet-subscribed line.
        string lead = renew && state == LicenseState.Active
            ? (left <= 0 ? "Sua assinatura vence hoje." : left == 1 ? "Sua assinatura vence amanhã." : $"Sua assinatura vence em {left} dias.")
              + " Renovando agora você não fica nem um dia sem o programa."
            : wanted != null ? wanted + " faz parte da assinatura."
            : state == LicenseState.Expired || state == LicenseState.Error ? Licensing.Describe()
            : "Este PC ainda não tem assinatura ativa.";
        panel.Children.Add(new TextBlock
        {
            Text = lead, Style = (Style)res["Sub"], FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });

        panel.Children.Add(Box(res, "Good", "\uE73E", "LIBERADO SEM ASSINATURA",
            "Análise e nota do PC  ·  Check-up do hardware  ·  Histórico e desfazer  ·  Ajuda"));
        panel.Children.Add(Box(res, "Accent", "\uE72E", "COM A ASSINATURA",
            "Otimizar com um clique  ·  Todos os ajustes do Windows e por jogo  ·  Limpeza  ·  Reparos  ·  Overlay de FPS  ·  Medições antes e depois  ·  Clipes  ·  Rede"));

        // Prefilled with the current token's e-mail when there is one, so a renewal usually needs
        // no typing. It is empty otherwise.
        var box = new TextBox
        {
            Padding = new Thickness(12, 9, 12, 9), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center,
            Background = (Brush)res["Inset"], Foreground = (Brush)res["Text"],
            BorderBrush = (Brush)res["LineStrong"], CaretBrush = (Brush)res["Text"],
            Text = Licensing.Token?.Email ?? "",
        };
        var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };

        // Shows a message under the e-mail box. The colour is bound by resource reference through
        // the given key, so it follows changes to that resource, unlike the brushes read once from
        // res elsewhere.
        void Say(string text, string brush)
        {
            status.Text = text;
            status.SetResourceReference(TextBlock.ForegroundProperty, brush);
            status.Visibility = Visibility.Visible;
        }

        if (Shop.Available)
        {
            panel.Children.Add(new TextBlock
            {
                Text = renew ? "Escolha o plano para renovar" : "Ainda não assinou? Escolha um plano", FontSize = 12.5,
                Foreground = (Brush)res["Muted"], Margin = new Thickness(0, 6, 0, 8),
            });
            var plans = new UniformGrid { Rows = 1, Margin = new Thickness(-4, 0, -4, 0) };
            // Adds one purchase button per available plan. A null plan adds nothing, so the
            // single-row grid holds zero, one or two buttons of equal width.
            void Plan(ShopPlan? plan, string name, bool best)
            {
                if (plan == null) return;
                var body = new StackPanel();
                body.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
                if (plan.Price.Length > 0)
                    body.Children.Add(new TextBlock { Text = plan.Price, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
                var b = new Button
                {
                    Content = body, Style = (Style)res[best ? "Primary" : "Ghost"],
                    Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(10, 10, 10, 10),
                };
                b.Click += (_, _) =>
                {
                    // The opened URL carries the typed e-mail through Shop.WithEmail, so the
                    // purchase and the later activation can use the same address. A launch failure
                    // is swallowed, and the hint below still appears.
                    try { Process.Start(new ProcessStartInfo(Shop.WithEmail(plan.Url, box.Text.Trim())) { UseShellExecute = true }); }
                    catch { /* no browser */ }
                    Say("A compra abriu no navegador, na Hotmart. Depois de pagar, volte aqui e clique em " + (renew ? "Já renovei" : "Ativar") + ".", "Muted");
                };
                plans.Children.Add(b);
            }
            // The monthly plan gets the primary style only when no annual plan exists. The annual
            // plan, when present, is always the highlighted choice.
            Plan(Shop.Monthly, renew ? "Renovar mensal" : "Assinar mensal", Shop.Annual == null);
            Plan(Shop.Annual, renew ? "Renovar anual" : "Assinar anual", best: true);
            panel.Children.Add(plans);
            panel.Children.Add(new TextBlock
            {
                Text = renew ? "A compra precisa ser no mesmo e-mail abaixo." : "Use na compra o mesmo e-mail que você vai digitar abaixo.", FontSize = 12, Foreground = (Brush)res["Faint"],
                Margin = new Thickness(0, 8, 0, 10), TextWrapping = TextWrapping.Wrap,
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = renew ? "E-mail da assinatura" : Shop.Available ? "Já assinou? Digite o e-mail da compra" : "E-mail usado na compra",
            FontSize = 12.5, Foreground = (Brush)res["Muted"], Margin = new Thickness(0, 6, 0, 6),
        });
        panel.Children.Add(box);
        panel.Children.Add(status);

        var bar = new DockPanel { Margin = new Thickness(0, 20, 0, 0), LastChildFill = false };
        var later = new Button { Content = "Agora não", Style = (Style)res["Ghost"], IsCancel = true };
        DockPanel.SetDock(later, Dock.Left);
        bar.Children.Add(later);
        string plain = renew ? "Já renovei" : "Ativar";
        // While plan buttons are on screen this button stays ghost-styled so the plans read as the
        // main action. Without plans it becomes primary. IsDefault lets Enter in the e-mail box
        // trigger it.
        var go = new Button { Content = plain, Style = (Style)res[Shop.Available ? "Ghost" : "Primary"], IsDefault = true, Padding = new Thickness(26, 9, 26, 9) };
        DockPanel.SetDock(go, Dock.Right);
        bar.Children.Add(go);
        // Without the plans above, a link to the purchase page instead.
        if (!Shop.Available && Licensing.PurchaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Added only when the purchase address starts with https. Otherwise the bar keeps just
            // the two buttons.
            var buy = new Button { Content = "Ainda não assinei", Style = (Style)res["Ghost"], Margin = new Thickness(0, 0, 10, 0) };
            buy.Click += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo(Licensing.PurchaseUrl) { UseShellExecute = true }); }
                catch { /* no browser */ }
            };
            DockPanel.SetDock(buy, Dock.Right);
            bar.Children.Add(buy);
        }
        panel.Children.Add(bar);

        async void Go(object sender, RoutedEventArgs e)
        {
            // Only the presence of '@' is checked here; any further judgement comes back in the
            // server reply.
            string email = box.Text.Trim();
            if (!email.Contains('@'))
            {
                Say("Digite o e-mail que você usou na compra.", "Warn");
                box.Focus();
                return;
            }
            // Disabled for the duration of the await so repeated clicks cannot start overlapping
            // activations. It is re-enabled before any result is shown.
            go.IsEnabled = false;
            go.Content = "Ativando…";
            Say("Conferindo a assinatura…", "Muted");

            var reply = await Licensing.ActivateAsync(email);

            go.IsEnabled = true;
            go.Content = plain;
            if (!reply.Ok)
            {
                Say(reply.Message, "Warn");
                return;
            }
            // Renewed but the server does not know that yet. Wait a moment and try again.
            if (renew && Licensing.Token is { AutoRenew: false } && Licensing.DaysLeft <= 7)
            {
                // A successful reply on a renewal is treated as payment not yet registered when
                // the token is not auto-renewing and seven or fewer days remain. For example,
                // DaysLeft 3 with AutoRenew false qualifies. The lock is refreshed, but the window
                // stays open for another try.
                Say("A renovação ainda não chegou ao servidor. Se você acabou de pagar, espere um minuto e clique de novo.", "Warn");
                MainWindow.RefreshLock();
                return;
            }
            activated = true;
            // Closing ends ShowDialog in Show, which then refreshes the lock and reports the
            // result.
            w.Close();
        }

        go.Click += Go;

        w.Content = new Border { Background = (Brush)res["Bg"], Child = panel };
        w.Loaded += (_, _) => box.Focus();

        if (preview)
        {
            // In preview mode the window is shown modelessly and Show returns false at once. None
            // of the steps after the dialog run.
            Preview = w;
            w.Show();
            return false;
        }

        _open = true;
        // ShowDialog blocks until the window closes. The finally block clears _open even if the
        // dialog throws.
        try { w.ShowDialog(); }
        finally { _open = false; }
        // Refreshed after every dialog, whether activated or not, because Go may already have
        // changed the license state.
        MainWindow.RefreshLock();
        if (activated) MainWindow.Notify("Assinatura ativada: " + Licensing.Describe());
        return activated;
    }

    /// <summary>One box of what comes released or what needs the subscription.</summary>
    private static Border Box(ResourceDictionary res, string brush, string glyph, string title, string text)
    {
        // Builds a rounded, bordered card with an icon and caption tinted by the given resource
        // key, plus a wrapping body text. Show uses it for the free and subscription feature
        // lists.
        var inner = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
        var icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)res["Icons"], FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        var caption = new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        caption.SetResourceReference(TextBlock.ForegroundProperty, brush);
        head.Children.Add(icon);
        head.Children.Add(caption);
        inner.Children.Add(head);
        inner.Children.Add(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19, Foreground = (Brush)res["Text"] });

        return new Border
        {
            Background = (Brush)res["Raised"], BorderBrush = (Brush)res["Line"], BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 11, 14, 12), Margin = new Thickness(0, 0, 0, 10),
            Child = inner,
        };
    }
}
