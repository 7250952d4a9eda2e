using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenreria.Core;

namespace Fenreria.App.Pages;

/// <param name="canRestore">false = a remoção não pode ser desfeita por aqui</param>
public sealed class RemoveVM(BloatApp app, InstalledAppx installed, bool canRestore) : Observable
{
    public BloatApp App { get; } = app;
    public InstalledAppx Installed { get; } = installed;
    public string Title => App.Title;
    public string Description => App.Description;
    public bool Recommended => App.Recommended;
    public bool NoUndo { get; } = !canRestore;

    /// <summary>Marcado = sai do PC. Tudo começa desmarcado — remover é decisão do usuário.</summary>
    public bool Selected { get; set; }

    /// <summary>
    /// Raise(null) signals that every property changed, so all bindings on the card refresh.
    /// </summary>
    public void Set(bool selected)
    {
        Selected = selected;
        Raise(null);
    }
}

/// <summary>
/// Cartão de um app da Microsoft Store no catálogo de instalação em lote: ícone (foto
/// empacotada, logo vetorial ou inicial), estado da verificação e a marcação do usuário.
/// </summary>
public sealed class InstallVM : Observable
{
    private readonly Color? _brand;

    public InstallVM(StoreApp app)
    {
        App = app;
        // foto de marca empacotada (Assets/apps/) tem prioridade sobre o ícone vetorial
        // genérico; os que não têm foto caem no vetor e, sem esse, na inicial
        try
        {
            // Every character outside A-Z, a-z and 0-9 becomes "_"; for example "A.B-1" looks up
            // A_B_1.png.
            var file = Regex.Replace(app.Id, @"[^A-Za-z0-9]", "_");
            if (Application.GetResourceStream(new Uri("pack://application:,,,/Assets/apps/" + file + ".png")) is { } resource)
            {
                // OnLoad reads the whole image before the stream is disposed, and Freeze makes the
                // bitmap usable across threads.
                using var stream = resource.Stream;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                Picture = image;
            }
        }
        catch { }
        if (Picture is null && Logos.All.TryGetValue(app.Id, out var vetor))
        {
            try
            {
                var g = Geometry.Parse(vetor.Path);
                g.Freeze();
                Logo = g;
                _brand = Themes.Hex(vetor.Hex);
            }
            catch { /* path inválido — cai na inicial */ }
        }
        var words = app.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two letters are used only when the second word starts uppercase, so "Visual Studio"
        // gives "VS" and "Notepad plus" gives "N". A blank title makes words empty and throws.
        Monogram = words.Length > 1 && char.IsUpper(words[1][0])
            ? $"{words[0][0]}{words[1][0]}" : words[0][..1];
    }

    public StoreApp App { get; }
    public string State { get; private set; } = "verificando…";
    public Brush StateBrush { get; private set; } = (Brush)Application.Current.Resources["Muted"];

    /// <summary>Foto de marca empacotada com o app; null quando não há.</summary>
    public ImageSource? Picture { get; }
    public Geometry? Logo { get; }
    /// <summary>Ícone real da loja; null até chegar.</summary>
    public ImageSource? Icon { get; private set; }
    public string Monogram { get; }
    public bool Essential => App.Essential;
    /// <summary>A foto empacotada quando há; senão o ícone da loja.</summary>
    public ImageSource? Shown => Picture ?? Icon;
    public bool ShowLogo => Picture is null && Logo is not null;
    /// <summary>
    /// The fetched icon is shown only when there is neither a picture nor a logo, so a late icon
    /// never replaces a vector logo.
    /// </summary>
    public bool ShowIcon => Picture is not null || (Logo is null && Icon is not null);
    public bool ShowMonogram => Picture is null && Logo is null && Icon is null;
    /// <summary>
    /// A brand color comes only from a parsed logo; otherwise the tile is transparent behind an
    /// image or chip-colored behind a monogram.
    /// </summary>
    public Brush TileBrush => _brand is { } color ? new SolidColorBrush(color)
        : ShowIcon ? Brushes.Transparent
        : (Brush)Application.Current.Resources["ChipBg"];
    /// <summary>Branco na própria marca; se a cor da marca é clara demais, escurece o glifo.</summary>
    public Brush GlyphBrush => _brand is { } color && Themes.Luminance(color) > 0.6
        ? new SolidColorBrush(Themes.Hex("#14171D"))
        : Brushes.White;

    public void SetIcon(ImageSource icon)
    {
        Icon = icon;
        Raise(null);
    }

    public void Select(bool selected)
    {
        // Selection is refused while the check is pending, once the app is installed, or while it
        // is busy.
        Selected = selected && CanSelect;
        Raise(null);
    }

    public string Title => App.Title;
    public string Description => App.Description;
    public string Group => App.Group;

    /// <summary>Marcado para instalar na rodada. Começa desmarcado — o usuário escolhe.</summary>
    public bool Selected { get; set; }

    /// <summary>null = ainda verificando; true = o app já está instalado (checkbox trancado);
    /// false = ainda não está, pode marcar.</summary>
    public bool? IsInstalled { get; private set; }

    /// <summary>O app está sendo baixado/instalado agora mesmo.</summary>
    public bool Busy { get; private set; }

    /// <summary>O cartão destrava só depois que a verificação termina e só enquanto não está
    /// instalado e não está com um download em curso — evita marcar algo que já virou
    /// "Instalado" ou marcar de novo enquanto a instalação já trabalha.</summary>
    public bool CanSelect => IsInstalled is false && !Busy;

    public void Set(string state, string brush, bool? installed = null, bool busy = false)
    {
        State = state;
        StateBrush = (Brush)Application.Current.Resources[brush];
        // A null installed value keeps the previous check result, so status updates don't reset
        // it.
        if (installed.HasValue) IsInstalled = installed;
        Busy = busy;
        // An installed app is always unselected so it is left out of the next batch.
        if (IsInstalled == true) Selected = false;
        Raise(null);
    }
}
