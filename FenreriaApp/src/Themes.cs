/*
 * Holds the theme catalogue and the accent list. Apply turns one theme plus an accent index into
 * frozen brushes stored under fixed keys in the application resources, where Ring and TweakVM read
 * them. Apply also sets the static Current, Accent, Solid, Good, Warn and Bad values that other
 * code reads directly. Glass needs both the theme flag and a supported OS build; without support,
 * a glass theme falls back to its opaque Solid color.
 */
using System.Windows;
using System.Windows.Media;

namespace Fenreria.App;

/// <summary>Aparência do app: temas, cores de destaque e efeitos de vidro.</summary>
public static class Themes
{
    public static readonly ThemeDef[] All =
    [
        new("carbono", "Carbono", "Escuro neutro com laranja. O visual original do app.",
            false, false,
            "#0F1115", "#0A0C0F", "#171A21", "#1C2029", "#262B36", "#3A4252", "#E9EBF1", "#8C94A6", "#5F6778", "#2A303C",
            "#232833", "#12151B", "#14171D", "#242A36", "#FF7A1A", "#0B0D11", "#FFFFFF", OverlayRadius: 12),

        new("glass", "Glass", "Vidro fosco do Windows 11: a janela deixa transparecer o que está atrás.",
            false, true,
            "#730D1016", "#4D07090D", "#17FFFFFF", "#24FFFFFF", "#26FFFFFF", "#47FFFFFF", "#F4F6FA", "#BAC2D0", "#8D96A8", "#33FFFFFF",
            "#20FFFFFF", "#47000000", "#14FFFFFF", "#F01D222C", "#4FC3FF", "#1A2230", "#FFFFFF", OverlayRadius: 16, Look: OverlayLook.Glass, Solid: "#12161D"),

        new("amoled", "Preto absoluto", "Preto puro, com o máximo de contraste. Ideal para tela OLED e ambiente escuro.",
            false, false,
            "#000000", "#000000", "#0B0B0D", "#131316", "#1D1D22", "#34343C", "#F2F2F5", "#8E8E99", "#5C5C66", "#232329",
            "#18181C", "#060607", "#0E0E11", "#1B1B20", "#FF7A1A", "#000000", "#FFFFFF", OverlayRadius: 10),

        new("neon", "Neon", "Roxo escuro com brilho, no estilo dos setups RGB.",
            false, false,
            "#0C0A16", "#080612", "#151226", "#1C1832", "#2A2447", "#44397A", "#EEEAFB", "#9A93BD", "#665F8A", "#2B2548",
            "#221D3B", "#0F0C1E", "#131024", "#251F42", "#C65BFF", "#0B0817", "#FFFFFF", OverlayRadius: 12, Look: OverlayLook.Neon),

        new("esports", "Esports", "Preto com verde-limão, no estilo dos painéis de periféricos gamer.",
            false, false,
            "#0A0C0A", "#060806", "#121512", "#181C18", "#232923", "#3A4439", "#EAF0E8", "#8B9689", "#5B665A", "#262D25",
            "#1D221C", "#0D100D", "#111411", "#20261F", "#A6F02C", "#070907", "#FFFFFF", OverlayRadius: 6, Look: OverlayLook.Neon),

        new("meianoite", "Meia-noite", "Azul-marinho profundo, mais suave para os olhos em sessões longas.",
            false, false,
            "#0D1322", "#090E1A", "#141C30", "#19233B", "#232F4B", "#384A73", "#E7ECF7", "#8996B3", "#5C6988", "#263352",
            "#1D2843", "#101829", "#121A2D", "#202C49", "#5B8CFF", "#0A101D", "#FFFFFF", OverlayRadius: 12),

        new("claro", "Claro", "Fundo claro, para quem usa o PC de dia ou prefere telas limpas.",
            true, false,
            "#F3F4F7", "#E9EBF0", "#FFFFFF", "#F8F9FB", "#DDE0E7", "#B9BFCC", "#1A1D24", "#5A6272", "#8A91A0", "#D5D9E1",
            "#ECEEF2", "#F1F2F5", "#DFE2E9", "#FFFFFF", "#F06A10", "#FFFFFF", "#14171D", OverlayRadius: 12)
    ];

    /// <summary>
    /// Index 0 has no color and means the theme's own accent; AccentFor also treats any
    /// out-of-range index that way.
    /// </summary>
    public static readonly (string Name, string? Hex)[] Accents =
    [
        ("Do estilo", null), ("Laranja", "#FF7A1A"), ("Vermelho", "#FF4D5E"), ("Rosa", "#FF5CA8"),
        ("Roxo", "#A970FF"), ("Azul", "#5B8CFF"), ("Ciano", "#35D6F5"), ("Verde", "#4ADE80"), ("Amarelo", "#FFD23F")
    ];

    public static ThemeDef Current { get; private set; } = All[0];
    public static Color Accent { get; private set; } = Hex("#FF7A1A");
    public static Color Solid { get; private set; } = Hex("#0F1115");
    /// <summary>Cores de nível do medidor (ok, atenção, crítico).</summary>
    public static Color Good { get; private set; }
    public static Color Warn { get; private set; }
    public static Color Bad { get; private set; }

    /// <summary>
    /// Glass requires the running Windows build to be 22621 or newer, and GlassOn additionally
    /// requires the current theme to ask for it.
    /// </summary>
    public static bool GlassSupported => Environment.OSVersion.Version.Build >= 22621;
    public static bool GlassOn => Current.Glass && GlassSupported;

    public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    public static Color Alpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
    /// <summary>
    /// Linear blend per channel, alpha included: t = 0 returns a, t = 1 returns b, and the byte
    /// cast truncates fractions.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    /// <summary>
    /// Weighted channel sum scaled to 0–1, used for contrast decisions: white gives 1.0 and black
    /// gives 0.
    /// </summary>
    public static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    /// <summary>
    /// Unknown ids fall back to the first theme, so any id still produces a usable theme.
    /// </summary>
    public static ThemeDef Find(string id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    public static Color AccentFor(ThemeDef t, int accent)
    {
        var chosen = Hex(accent > 0 && accent < Accents.Length ? Accents[accent].Hex! : t.Accent);
        // On light themes, bright accents are darkened by mixing in 25% black. Example: Amarelo
        // #FFD23F has a luminance of about 0.82, so on Claro its red becomes 255 − 255×0.25 = 191
        // and its green 157, both truncated.
        return t.Light && Luminance(chosen) > 0.6 ? Mix(chosen, Colors.Black, 0.25) : chosen;
    }

    /// <summary>Reescreve todas as cores que são feitas por código.</summary>
    public static void Apply(string id, int accent)
    {
        var t = Find(id);
        // Current must be set before GlassOn is read below, because GlassOn looks at
        // Current.Glass.
        Current = t;
        var r = Application.Current.Resources;
        void Set(string key, Color c)
        {
            var brush = new SolidColorBrush(c);
            // Each key gets a new frozen brush rather than a change to the existing one; a frozen
            // brush cannot be modified afterwards.
            brush.Freeze();
            r[key] = brush;
        }

        bool glass = GlassOn;
        Solid = Hex(t.Solid ?? t.Bg);
        // A glass theme on a system without glass support uses its opaque Solid color instead of
        // its own Bg.
        var bg = t.Glass && !glass ? Solid : Hex(t.Bg);
        Accent = AccentFor(t, accent);
        Good = Hex(t.Light ? "#1B9A55" : "#3DDC84");
        Warn = Hex(t.Light ? "#B87700" : "#FFC857");
        Bad = Hex(t.Light ? "#D93A3A" : "#FF5C5C");
        var info = Hex(t.Light ? "#1F7AD6" : "#5AB0FF");

        var text = Hex(t.Text);
        var muted = Hex(t.Muted);
        // The window is transparent only when glass is actually active; otherwise it shares the Bg
        // color.
        Set("WindowBg", glass ? Colors.Transparent : bg);
        Set("Bg", bg);
        Set("Side", t.Glass && !glass ? Mix(Solid, Colors.Black, 0.3) : Hex(t.Side));
        Set("Card", Hex(t.Card));
        Set("CardHover", Hex(t.CardHover));
        Set("Line", Hex(t.Line));
        Set("LineStrong", Hex(t.LineStrong));
        Set("Scroll", Hex(t.LineStrong));
        Set("Text", text);
        Set("Muted", muted);
        Set("Faint", Hex(t.Faint));
        // TextSoft and Mono sit between Text and Muted, at 35% and 50% of the way toward Muted.
        Set("TextSoft", Mix(text, muted, 0.35));
        Set("Mono", Mix(text, muted, 0.5));
        Set("Track", Hex(t.Track));
        Set("ChipBg", Hex(t.Chip));
        Set("Inset", Hex(t.Inset));
        Set("NavHover", Hex(t.NavHover));
        Set("Raised", Hex(t.Raised));
        Set("Accent", Accent);
        Set("AccentHover", Mix(Accent, t.Light ? Colors.Black : Colors.White, 0.18));
        // Alpha 51 is 20% of 255; the Box variants below use 38 and 30, which are about 15% and
        // 12%.
        Set("AccentSoft", Alpha(Accent, 51));
        // Accents brighter than 0.5 luminance get dark text on top; all others get white.
        Set("OnAccent", Luminance(Accent) > 0.5 ? Hex("#17120C") : Colors.White);
        Set("Good", Good); Set("Warn", Warn); Set("Bad", Bad); Set("Info", info);
        Set("WarnBox", Alpha(Warn, 38));
        Set("BadBox", Alpha(Bad, 38));
        Set("GoodBox", Alpha(Good, 30));
        Set("WarnSoft", Alpha(Warn, 51));
        Set("BadSoft", Alpha(Bad, 51));

        var navSel = new LinearGradientBrush(Alpha(Accent, 48), Hex(t.NavHover), new Point(0, 0), new Point(1, 0));
        // Moving the second stop to 0.6 makes the accent tint fade into NavHover over the first
        // 60% of the width.
        navSel.GradientStops[1].Offset = 0.6;
        navSel.Freeze();
        r["NavSel"] = navSel;

        var logo = new LinearGradientBrush(Mix(Accent, Colors.White, 0.18),
            Mix(Accent, Colors.Black, 0.16), new Point(0, 0), new Point(1, 1));
        logo.Freeze();
        r["Logo"] = logo;
    }

    /// <summary>Nível visual de uma temperatura: 0 normal, 1 atenção, 2 crítico.</summary>
    public static int TempLevel(double celsius) => celsius >= 85 ? 2 : celsius >= 75 ? 1 : 0;
}
