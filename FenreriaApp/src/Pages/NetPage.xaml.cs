/*
 * Network test page with two jobs: a timed ping test against a chosen host, and a public-DNS
 * comparison. The constructor builds one radio chip per target, and checking a chip stores its Tag
 * in _target, which RunTest reads. During a test, progress snapshots and then the final PingStats
 * flow through Show into the stat labels, and Draw plots them. _cts marks a test in progress, and
 * Cancel_Click uses it to stop that test. RunDns fills DnsList and picks a recommendation text
 * from the benchmark results.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public partial class NetPage : global::System.Windows.Controls.UserControl, IPage
{
    /// <summary>
    /// Read once when the page is created; an empty result means no router chip is added.
    /// </summary>
    readonly string _gateway = NetTest.Gateway();

    /// <summary>Alvo do teste atual: vazio significa "Outro endereço".</summary>
    string _target = "1.1.1.1";

    public NetPage()
    {
        InitializeComponent();

        // Escolhas comuns como botões, para não pedir endereço para digitar de antemão.
        var hosts = new System.Collections.Generic.List<(string label, string host)>
        {
            ("Cloudflare (1.1.1.1)", "1.1.1.1"),
            ("Google (8.8.8.8)", "8.8.8.8"),
        };
        // The router chip exists only when a gateway was found, so the chip count is three or
        // four.
        if (_gateway.Length > 0) hosts.Add(("Seu roteador (" + _gateway + ")", _gateway));
        hosts.Add(("Outro endereço", ""));

        foreach (var (label, host) in hosts)
        {
            var chip = new RadioButton
            {
                Content = label,
                Tag = host,
                Style = (Style)FindResource("Chip"),
                GroupName = "net-target",
                IsChecked = host == _target,
            };
            // The handler is attached after IsChecked is set, so the initially checked chip does
            // not run it; only later user choices update _target and the custom-host box.
            chip.Checked += (s, _) =>
            {
                _target = (string)((RadioButton)s).Tag;
                CustomHost.Visibility = _target.Length == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            };
            Targets.Children.Add(chip);
        }

        if (NetTest.OnWifi())
        {
            WifiNote.Text = "Você está no Wi-Fi. Envia 5 pacotes por segundo, como um "
                + "jogo; se der perda, repita no cabo para comparar.";
        }
    }

    public void OnShow() { }

    double[] _samples = Array.Empty<double>();
    System.Threading.CancellationTokenSource _cts;

    /// <summary>Roda o teste.</summary>
    public async System.Threading.Tasks.Task<PingStats> RunTest(int seconds)
    {
        // Clique duplo ou atalho com o botão já rodando: seria segundo ping em paralelo,
        // contando o próprio envio do outro como perda.
        if (_cts != null) return null;
        if (!Paywall.Allow("rede", this)) return null;
        // A non-empty _target comes from a fixed chip; an empty one falls back to the typed text,
        // trimmed so input of only spaces counts as empty.
        string host = _target.Length > 0 ? _target : CustomHost.Text.Trim();
        if (host.Length == 0)
        {
            VerdictTitle.Text = "Digite o endereço do servidor";
            return null;
        }

        // Creating the token source here is what makes the re-entry guard above reject further
        // calls until PingAsync returns.
        _cts = new System.Threading.CancellationTokenSource();
        TestButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        VerdictDot.Fill = (Brush)FindResource("Accent");
        VerdictTitle.Text = "Testando " + host + "…";
        VerdictDetail.Text = "Deixe o PC como fica quando você joga (mesmos programas abertos).";

        // Amostras chegam em tempo real, a cada envio, sem esperar os segundos do teste.
        var progress = new Progress<double[]>(s =>
        {
            _samples = s;
            Show(NetTest.Summarize(host, s));
        });

        PingStats r = await NetTest.PingAsync(host, seconds, 5, progress, _cts.Token);
        _cts = null;
        TestButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;

        // The final samples overwrite whatever the last progress report left.
        _samples = r.Samples;
        Show(r);
        var (title, detail, level) = r.Verdict();
        // The verdict level is mapped as 0 to Good, 1 to Warn, and anything else to Bad.
        VerdictDot.Fill = (Brush)FindResource(level == 0 ? "Good" : level == 1 ? "Warn" : "Bad");
        VerdictTitle.Text = title;
        VerdictDetail.Text = detail;
        return r;
    }

    void Show(PingStats s)
    {
        // Average, jitter and max need at least one reply. Loss needs only one packet sent, so 5
        // sent with 5 lost shows dashes and 100%.
        bool any = s.Sent > s.Lost;
        AvgText.Text = any ? s.Avg.ToString("0") + " ms" : "—";
        JitterText.Text = any ? s.Jitter.ToString("0.0") + " ms" : "—";
        MaxText.Text = any ? s.Max.ToString("0") + " ms" : "—";
        LossText.Text = s.Sent == 0 ? "—" : s.LossPct.ToString("0.#") + "%";
        LossText.Foreground = (Brush)FindResource(s.Lost == 0 ? "Text" : "Bad");
        Draw();
    }

    void Draw()
    {
        Graph.Children.Clear();
        double w = Graph.ActualWidth, h = Graph.ActualHeight;
        // With fewer than two points there is no line, and below 10 pixels the canvas is too
        // small. The graph still gets cleared first.
        if (_samples.Length < 2 || w < 10 || h < 10) return;

        // Escala pelo maior tempo (não pelo média), para pico não sair da borda. Mínimo 30 evita dividir por ~0.
        double max = System.Math.Max(30, _samples.Where(s => s >= 0).DefaultIfEmpty(30).Max() * 1.15);
        // The divisor is at least 99, so short runs grow from the left instead of stretching. With
        // w=400 and 20 samples, step ≈ 4.04; with 150 samples, step = 400/149.
        double step = w / System.Math.Max(_samples.Length - 1, 99);

        var line = new Polyline
        {
            Stroke = (Brush)FindResource("Accent"),
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
        };
        for (int i = 0; i < _samples.Length; i++)
        {
            if (_samples[i] < 0)
            {
                // Perda: traço vertical em vermelho, em vez de cair a zero.
                Graph.Children.Add(new Line
                {
                    X1 = i * step, X2 = i * step, Y1 = 0, Y2 = h,
                    Stroke = (Brush)FindResource("Bad"),
                    StrokeThickness = 2,
                    Opacity = 0.8,
                });
                continue;
            }
            // The Y axis is inverted so higher latency draws higher. With h=100 and max=57.5, a 30
            // ms sample lands at y ≈ 47.8.
            line.Points.Add(new System.Windows.Point(i * step, h - (_samples[i] / max) * h));
        }
        Graph.Children.Add(line);
    }

    /// <summary>
    /// Redraws on resize because Draw depends on ActualWidth/ActualHeight.
    /// </summary>
    void Graph_SizeChanged(object sender, SizeChangedEventArgs e) => Draw();

    async void Test_Click(object sender, System.Windows.RoutedEventArgs e)
        => await RunTest(20);

    void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>Compara vários DNS públicos. Devolve quantos responderam.</summary>
    public async System.Threading.Tasks.Task<int> RunDns()
    {
        DnsButton.IsEnabled = false;
        DnsButton.Content = "Medindo…";
        var res = await NetTest.DnsBenchmarkAsync(System.Threading.CancellationToken.None);
        // Entries with a negative AvgMs did not answer, so they are excluded from the worst time
        // and the best pick.
        var ok = res.Where(r => r.AvgMs >= 0).ToList();
        double worst = ok.Count > 0 ? ok.Max(r => r.AvgMs) : 0;

        // Only the first entry of the returned list can be flagged, and only if it answered.
        DnsList.ItemsSource = res.Select((r, i) => new DnsVM(r, worst, i == 0 && r.AvgMs >= 0)).ToList();
        DnsButton.Content = "Comparar de novo";
        DnsButton.IsEnabled = true;
        DnsNote.Visibility = Visibility.Visible;

        // Recomendação: o mais rápido, e no de antes se nenhum servidor já vence com folga.
        double cur = res.Where(r => r.Name.Contains("atual") && r.AvgMs >= 0)
                        .Select(r => r.AvgMs).DefaultIfEmpty(-1).Min();
        // Takes the first answering entry in returned order as the fastest.
        var best = ok.FirstOrDefault();
        if (best == null)
        {
            DnsNote.Text = "Nenhum servidor respondeu. Verifique a conexão.";
        }
        else if (best.Name.Contains("atual") || (cur >= 0 && cur - best.AvgMs < 10))
        {
            DnsNote.Text = "O seu DNS atual já está entre os mais rápidos. Não vale a pena trocar.";
        }
        else
        {
            DnsNote.Text =
                $"O mais rápido daqui é {best.Name} ({best.Address}). Para trocar: "
                + "Configurações > Rede e Internet > sua conexão > Atribuição de servidor DNS "
                + "> Editar > Manual. Este app não troca o DNS sozinho.";
        }
        return ok.Count;
    }

    async void Dns_Click(object sender, System.Windows.RoutedEventArgs e) => await RunDns();
}

/// <summary>
/// View model for one selectable overlay entry in a list.
/// </summary>
public sealed class OverlayItemVM : Observable
{
    public OverlayItem Item { get; }
    public string Title { get; }
    public string Description { get; }
    public System.Windows.Thickness Divider { get; }

    public bool Selected { get; set; }

    public OverlayItemVM(OverlayItem item, string title, string description, bool first)
    {
        Item = item;
        Title = title;
        Description = description;
        // Gives every entry except the first a 1-pixel top border as a separator.
        Divider = new System.Windows.Thickness(0, first ? 0 : 1, 0, 0);
    }

    /// <summary>
    /// Toggles the selection and calls Raise with null after the change.
    /// </summary>
    public void Flip()
    {
        Selected = !Selected;
        Raise(null);
    }
}
