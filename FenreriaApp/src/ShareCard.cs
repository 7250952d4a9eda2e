using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenreria.Core;
using MediaBrush = System.Windows.Media.Brush;

namespace Fenreria.App;

/// <summary>
/// Antes e depois: o card que pesa mais que qualquer tutorial. Os dois tempos, lado a lado e em cifras
/// enormes, cada um com a nota pensada naquele hardware. Sai como PNG para colar onde voce quiser.
///
/// E desenhado dentro do app: fundo escuro, fonte do sistema. Nada de rede,
/// nada de fonte embutida nova; quem renderiza e a RenderTargetBitmap do WPF.
/// </summary>
public static class ShareCard
{
    public const int Width = 1200;
    public const int Height = 675;   // 16:9, que e o que cola bonito no Discord, no X e no WhatsApp.

    /// <summary>
    /// Only literal colours are passed here; a string that is not a colour would make the cast
    /// throw.
    /// </summary>
    static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>Monta o card (sem mostrar) e devolve o bitmap renderizado.</summary>
    public static BitmapSource Render(BenchRun before, BenchRun after)
    {
        // A cor de destaque sai do tema atual, pelo mesmo nome de recurso que o app usa. Se o tema nao
        // trouxer o recurso, usa o azul da casa. O fundo e o texto sao fixos.
        var accent = Application.Current.TryFindResource("Accent") as SolidColorBrush ?? Hex("#5B8CFF");
        var text  = Hex("#F2F4F8");
        var muted = Hex("#9AA3B2");
        var good  = Hex("#3DDC84");
        var bad   = Hex("#FF6B6B");

        var card = new Grid { Width = Width, Height = Height };
        card.Background = new LinearGradientBrush(Hex("#0B0D12").Color, Hex("#141925").Color, 35);

        var root = new DockPanel { Margin = new Thickness(64, 52, 64, 44), LastChildFill = true };
        card.Children.Add(root);

        // Rodape do card
        var foot = new DockPanel();
        var brand = Label("BRIGHTFALL STUDIO", 17, accent, FontWeights.SemiBold);
        // The brand is docked right before the left label is added, so the label fills the rest of
        // the footer and stays on the left.
        DockPanel.SetDock(brand, Dock.Right);
        foot.Children.Add(brand);
        foot.Children.Add(Label("ANTES E DEPOIS  ·  MEDIDO NO JOGO", 17, muted, FontWeights.SemiBold));
        DockPanel.SetDock(foot, Dock.Top);
        root.Children.Add(foot);

        // Titulo e a maquina
        var title = Label(after.Game, 50, text, FontWeights.SemiBold);
        title.Margin = new Thickness(0, 18, 0, 0);
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var sub = new StackPanel();
        // Blank CPU or GPU names are dropped first, so no separator is left dangling; if both are
        // blank, the hardware line is omitted.
        var hardware = string.Join("  ·  ", new[] { SysInfo.Cpu(), SysInfo.Gpu() }.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (hardware.Length > 0)
            sub.Children.Add(Label(hardware, 17, muted));
        var note = Label($"Partida de {before.Time:dd/MM/yyyy} (antes) e de {after.Time:dd/MM/yyyy} (depois), neste PC. " +
                      "O resultado muda de um computador para outro.", 15, muted);
        note.Margin = new Thickness(0, 6, 0, 0);
        sub.Children.Add(note);
        DockPanel.SetDock(sub, Dock.Bottom);
        root.Children.Add(sub);

        // Tres metricas, em tres colunas iguais, antes -> depois
        var grid = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Center };
        foreach (var m in CompareMetric.All(before, after))
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            col.Children.Add(Label(m.Label.ToUpperInvariant(), 15, muted, FontWeights.SemiBold));

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var b = Label(m.Before, 44, muted, FontWeights.SemiBold);
            b.VerticalAlignment = VerticalAlignment.Bottom;
            b.Margin = new Thickness(0, 0, 0, 8);
            row.Children.Add(b);
            var arrow = Label("→", 36, muted);
            arrow.VerticalAlignment = VerticalAlignment.Bottom;
            arrow.Margin = new Thickness(12, 0, 12, 12);
            row.Children.Add(arrow);
            row.Children.Add(Label(m.After, 84, text, FontWeights.Bold));
            col.Children.Add(row);

            // Same wins over Better, so an unchanged metric is grey even when Better is also set.
            var tint = m.Same ? muted : (m.Better ? good : bad);
            var pill = new Border
            {
                Background = new SolidColorBrush(tint.Color) { Opacity = 0.16 },
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 5, 14, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
                Child = Label(m.Delta, 24, tint, FontWeights.SemiBold),
            };
            col.Children.Add(pill);

            grid.Children.Add(col);
        }
        // The grid is added last on purpose: with LastChildFill it takes whatever space the footer
        // on top and the subtitle at the bottom leave over.
        root.Children.Add(grid);

        // O layout fica medido e arranjado, senao o render sai vazio.
        card.Measure(new Size(Width, Height));
        card.Arrange(new Rect(0, 0, Width, Height));
        card.UpdateLayout();

        // At 96 DPI one device-independent unit is one pixel, so the 1200 by 675 layout maps
        // exactly onto a 1200 by 675 PNG.
        var bmp = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(card);
        // Freezing makes the bitmap immutable, so it can be handed to another thread or encoded
        // without being tied to the UI thread.
        bmp.Freeze();
        return bmp;
    }

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "OverFPS");

    /// <summary>Renderiza o card e salva o PNG na pasta. Devolve o caminho do arquivo.</summary>
    public static string Save(BenchRun before, BenchRun after, string? folder = null)
    {
        folder ??= DefaultFolder;
        // This does nothing if the folder already exists.
        Directory.CreateDirectory(folder);

        // The timestamp uses hyphens because colons are not allowed in Windows file names. Two
        // saves in the same second get the same name, and File.Create overwrites the first.
        var path = Path.Combine(folder, $"Antes e depois - {ClipStore.SafeName(after.Game)} - {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");

        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(Render(before, after)));
        using var stream = File.Create(path);
        png.Save(stream);
        return path;
    }

    internal static TextBlock Label(string s, double size, MediaBrush color, FontWeight? weight = null) => new()
    {
        Text = s,
        FontSize = size,
        Foreground = color,
        FontWeight = weight ?? FontWeights.Normal,
        FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
