using System.Windows;

namespace Fenreria.App;

/// <summary>
/// Temas. Sao as cores, a descricao de cada um, a opacidade e o raio do overlay e o visual dele.
/// </summary>
/// <param name="Solid">Cor para quando nao ha como desenhar vidro.</param>
public sealed record ThemeDef(
    string Id,
    string Name,
    string Description,
    bool Light,
    bool Glass,
    string Bg, string Side, string Card, string CardHover,
    string Line, string LineStrong,
    string Text, string Muted, string Faint,
    string Track, string Chip, string Inset,
    string NavHover, string Raised,
    string Accent,
    string OverlayBg, string OverlayText,
    double OverlayRadius,
    OverlayLook Look = OverlayLook.Flat,
    string? Solid = null);
