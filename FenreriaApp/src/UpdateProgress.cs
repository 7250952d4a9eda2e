using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fenreria.App;

/// <summary>
/// Barra de progresso da auto-atualização — uma janela pequena, centralizada no app, no estilo
/// Luminar (cantos 5): o número à direita e a etapa em negrito no topo, a barra embaixo, os
/// três passos como pontilhados que vão acendendo (concluídos em verde-sucesso, o atual em
/// violeta). `Owner` é a janela do app, para subir junto com ele.
/// </summary>
public sealed class UpdateProgress : Window
{
    private readonly TextBlock _step, _detail, _percent;
    private readonly Border _fill;
    private readonly Grid _track;
    private readonly TextBlock[] _dots = new TextBlock[3];
    private bool _canClose;

    /// <summary>
    /// Builds the whole layout in code; the owner must already be shown for CenterOwner placement
    /// to work.
    /// </summary>
    public UpdateProgress(Window owner, string version)
    {
        var r = Application.Current.Resources;
        Title = "OverFPS";
        Width = 500;                       // barra magrinha, pedida pelo dono
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)r["WindowBg"];
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;        // no app, não na tela
        SourceInitialized += (_, _) => Win.Chrome(this);
        // Closing is cancelled unless _canClose is set, so the title-bar button and Alt+F4 do
        // nothing; only the Close() below can dismiss the window.
        Closing += (_, e) => e.Cancel = !_canClose;

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 26) };

        // o título numa linha só, ícone do lado
        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        title.Children.Add(new TextBlock
        {
            Text = "\uE896", FontFamily = (FontFamily)r["Icons"], FontSize = 20,
            Foreground = (Brush)r["Accent"], VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        title.Children.Add(new TextBlock
        {
            Text = "Atualizando para a versão " + version,
            Style = (Style)r["H2"], FontSize = 19,
        });
        root.Children.Add(title);
        root.Children.Add(new TextBlock
        {
            Text = "Não precisa fazer nada. O programa fecha e abre de novo sozinho no fim.",
            Style = (Style)r["Sub"], FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20),
        });

        // etapa + número na mesma linha — o número vai à direita, como no Luminar
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _percent = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)r["Text"], Text = "0%" };
        DockPanel.SetDock(_percent, Dock.Right);
        head.Children.Add(_percent);
        _step = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)r["Text"], Text = "Baixando a atualização…" };
        head.Children.Add(_step);
        root.Children.Add(head);

        // a barra: trilha inset com a faixa violeta por cima
        _fill = new Border { CornerRadius = new CornerRadius(5), Background = (Brush)r["Accent"], HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _track = new Grid { Height = 10 };
        _track.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = (Brush)r["Inset"], BorderBrush = (Brush)r["Line"], BorderThickness = new Thickness(1) });
        _track.Children.Add(_fill);
        root.Children.Add(_track);

        _detail = new TextBlock { FontSize = 12.5, Foreground = (Brush)r["Muted"], Margin = new Thickness(0, 9, 0, 18), Text = "Conectando ao servidor…" };
        root.Children.Add(_detail);

        // os três passos viram pontilhados que acendem — concluídos ficam verdes, o atual violeta
        var steps = new StackPanel { Orientation = Orientation.Horizontal };
        string[] names = ["1  Baixar", "2  Conferir", "3  Instalar"];
        for (var i = 0; i < 3; i++)
        {
            _dots[i] = new TextBlock { Text = names[i], FontSize = 12.5, Margin = new Thickness(0, 0, 22, 0) };
            steps.Children.Add(_dots[i]);
        }
        root.Children.Add(steps);

        // Starts on step 0 so "Baixar" is lit in accent and the other two are faint before any
        // progress arrives.
        Mark(0);

        Content = new Border { Background = (Brush)r["Bg"], Child = root };
    }

    /// <summary>
    /// Steps below current turn "Good", current turns "Accent", later ones "Faint"; a resource
    /// reference keeps them following theme changes.
    /// </summary>
    private void Mark(int current)
    {
        for (var i = 0; i < 3; i++)
        {
            _dots[i].SetResourceReference(TextBlock.ForegroundProperty,
                i < current ? "Good" : i == current ? "Accent" : "Faint");
            _dots[i].FontWeight = i == current ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Input is clamped to 0..100; for example 150 draws a full bar and shows "100%", and -5 shows
    /// "0%".
    /// </summary>
    private void Bar(double percent)
    {
        var pct = Math.Clamp(percent, 0, 100);
        // ActualWidth is 0 before the first layout pass, so a call made that early leaves the bar
        // empty until the next update.
        _fill.Width = Math.Max(0, _track.ActualWidth * pct / 100);
        _percent.Text = pct.ToString("0") + "%";
    }

    /// <summary>Download em andamento; ao chegar em 100%, vira "conferindo".</summary>
    public void Downloading(double percent)
    {
        Bar(percent);
        // Uses 99.9 instead of 100 so a download whose last report lands slightly short of 100
        // still advances to the verify step.
        if (percent >= 99.9)
        {
            _step.Text = "Conferindo o arquivo…";
            _detail.Text = "Confirmando que a atualização é oficial e chegou inteira.";
            Mark(1);
        }
        else
        {
            _step.Text = "Baixando a atualização…";
            _detail.Text = "Isso leva alguns segundos, conforme a sua internet.";
        }
    }

    /// <summary>Baixado e conferido; a próxima tela é a do instalador.</summary>
    public void Installing()
    {
        // Forces a full bar because installing is reached only after download and verify have
        // finished.
        Bar(100);
        _step.Text = "Instalando…";
        _detail.Text = "O programa vai fechar agora e abrir de novo em instantes.";
        Mark(2);
    }

    /// <summary>Fecha de verdade — a janela bloqueia o fechamento até a atualização terminar.</summary>
    public new void Close()
    {
        _canClose = true;
        base.Close();
    }
}
