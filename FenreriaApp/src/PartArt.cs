/*
 * Draws a PC-component illustration in OnRender, picking a routine by Part.Kind or, when Part is
 * null, by the Kind property. Every routine draws in a fixed 160×110 coordinate space;
 * MeasureOverride and OnRender compute the same uniform scale, and OnRender centres the scaled
 * drawing. Colours come from frozen static brushes plus an accent derived from Part.Brand, the
 * "Accent" resource or a fixed fallback. Labels go through Text, which shrinks the font until it
 * fits a width. Board and CpuSocket also read other parts through Hardware.Part, so the board
 * reflects the detected CPU socket and RAM stick count.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App;

/// <summary>
/// Vector illustrations of PC components (CPU, GPU, RAM, disk, board, monitor),
/// drawn on a fixed 160×110 canvas and scaled uniformly into the available space.
/// </summary>
public sealed class PartArt : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to Part or Kind trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty PartProperty = DependencyProperty.Register(
        nameof(Part), typeof(PartInfo), typeof(PartArt),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(PartArt),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public PartInfo? Part { get => (PartInfo?)GetValue(PartProperty); set => SetValue(PartProperty, value); }
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Logical canvas size; every coordinate in the drawing routines assumes it.
    /// </summary>
    private const double W = 160, H = 110;

    /// <summary>
    /// Infinite space falls back to the native size. Example: available 320×110 gives s = min(2, 1)
    /// = 1, so the desired size is 160×110.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        double w = double.IsInfinity(available.Width) ? W : available.Width;
        double h = double.IsInfinity(available.Height) ? H : available.Height;
        double s = Math.Min(w / W, h / H);
        return new Size(W * s, H * s);
    }

    // Neutral "metal/plastic" palette; only the accent carries brand colour.
    private static readonly Brush Body = Grad("#353941", "#1F2227");
    private static readonly Brush BodyFlat = B("#2A2D33");
    private static readonly Brush Edge = B("#525862");
    private static readonly Brush Dark = B("#121417");
    private static readonly Brush Pcb = B("#181B20");
    private static readonly Brush Gold = Grad("#E7C876", "#B98F3A");
    private static readonly Brush Metal = Grad("#DDE1E7", "#A2A9B4");
    private static readonly Brush MetalEdge = B("#7D8490");
    private static readonly Brush Ink = B("#3D434D");
    private static readonly Brush Light = B("#D5DAE1");
    private static readonly Brush Slot = B("#3B4049");
    private static readonly Brush White = B("#FFFFFF");

    /// <summary>
    /// Opacity is set before Freeze because a frozen brush can no longer be changed; freezing also
    /// lets one static instance be shared.
    /// </summary>
    private static Brush B(string hex, double opacity = 1)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Opacity = opacity;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Default direction runs top to bottom; diagonal runs from the top-left to the bottom-right
    /// corner in relative coordinates.
    /// </summary>
    private static Brush Grad(string top, string bottom, bool diagonal = false)
    {
        var g = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom),
            new Point(0, 0), diagonal ? new Point(1, 1) : new Point(0, 1));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Round joins and caps soften the short strokes used for traces and stripes.
    /// </summary>
    private static Pen P(Brush b, double t = 1)
    {
        var p = new Pen(b, t) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Built on each call rather than cached, because the colour depends on the current Part.
    /// </summary>
    private Brush Accent(double opacity = 1)
    {
        var b = new SolidColorBrush(AccentColor());
        b.Opacity = opacity;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// align 0 centres the text on x, a negative value starts it at x, and a positive value ends it
    /// at x.
    /// </summary>
    private void Text(DrawingContext dc, string s, double x, double y, double size, Brush brush,
        double maxWidth, bool bold = true, int align = 0)
    {
        FormattedText Make(double sz) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.SemiBold, FontStretches.Normal),
            sz, brush, _dip);
        if (string.IsNullOrWhiteSpace(s)) return;   // DrawText rejects empty text
        // Shrinks in 0.5 steps until the text fits or the size reaches 3.5, so very long text can
        // still overflow; for example, 9.5 that is too wide tries 9, then 8.5, and so on.
        var ft = Make(size);
        while (ft.Width > maxWidth && size > 3.5) ft = Make(size -= 0.5);
        double left = align == 0 ? x - ft.Width / 2 : align < 0 ? x : x - ft.Width;
        dc.DrawText(ft, new Point(left, y));
    }

    private static void Rect(DrawingContext dc, Brush fill, Pen? pen, double x, double y, double w, double h, double r = 0)
        => dc.DrawRoundedRectangle(fill, pen, new Rect(x, y, w, h), r, r);

    /// <summary>
    /// pixelsPerDip for FormattedText, refreshed at the start of each render before any Text call.
    /// </summary>
    private double _dip = 1;

    protected override void OnRender(DrawingContext dc)
    {
        // Zero size makes s zero, and zero divided by zero gives NaN; both cases draw nothing.
        double s = Math.Min(ActualWidth / W, ActualHeight / H);
        if (s <= 0 || double.IsNaN(s)) return;
        _dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Centres the scaled canvas: at 320×110, s = 1, so the x offset is (320 - 160) / 2 = 80.
        dc.PushTransform(new TranslateTransform((ActualWidth - W * s) / 2, (ActualHeight - H * s) / 2));
        dc.PushTransform(new ScaleTransform(s, s));
        // A kind that matches no case draws nothing, but the two pushed transforms are still
        // popped below.
        switch (Part?.Kind ?? Kind)
        {
            case "cpu": Cpu(dc); break;
            case "gpu": Gpu(dc); break;
            case "ram": Ram(dc); break;
            case "disk": Disk(dc); break;
            case "board": Board(dc); break;
            case "monitor": Monitor(dc); break;
        }
        dc.Pop();
        dc.Pop();
    }

    private void Cpu(DrawingContext dc)
    {
        // Any brand other than "intel", including none, gets the notched square lid.
        bool intel = Part?.Brand == "intel";
        Rect(dc, Grad("#2B5A45", "#1C3D2F"), P(B("#3A7359")), 34, 9, 92, 92, 5);
        dc.DrawGeometry(Gold, null, Geometry.Parse("M 38,97 L 48,97 L 38,87 Z"));

        Geometry lid;
        if (intel)
        {
            // The union of a tall and a wide rectangle forms a cross-shaped lid; the pads are
            // mirrored on the right through W - px - 2.4.
            lid = new CombinedGeometry(GeometryCombineMode.Union,
                new RectangleGeometry(new Rect(47, 19, 66, 72), 4, 4),
                new RectangleGeometry(new Rect(40, 36, 80, 38), 3, 3));
            foreach (double py in new double[] { 22, 82 })
            {
                // px takes 39 and 43, so each row has two pads per side, eight pads in all.
                for (double px = 39; px < 46; px += 4)
                {
                    Rect(dc, Gold, null, px, py, 2.4, 4);
                    Rect(dc, Gold, null, W - px - 2.4, py, 2.4, 4);
                }
            }
        }
        else
        {
            lid = new RectangleGeometry(new Rect(40, 15, 80, 80), 7, 7);
            // Cuts eight notches by repeatedly nesting Exclude geometries, drawing a pair of gold
            // contacts centred in each notch.
            foreach (double p in new double[] { 58, 92 })
            {
                foreach (Rect notch in new[] { new Rect(p, 13, 10, 9), new Rect(p, 88, 10, 9), new Rect(38, p - 3, 9, 10), new Rect(113, p - 3, 9, 10) })
                {
                    lid = new CombinedGeometry(GeometryCombineMode.Exclude, lid, new RectangleGeometry(notch, 2, 2));
                    Rect(dc, Gold, null, notch.X + notch.Width / 2 - 2.5, notch.Y + notch.Height / 2 - 1.5, 2, 3);
                    Rect(dc, Gold, null, notch.X + notch.Width / 2 + 0.5, notch.Y + notch.Height / 2 - 1.5, 2, 3);
                }
            }
        }
        dc.DrawGeometry(Grad("#E4E7EC", "#A9B0BA", true), P(MetalEdge, 0.8), lid);

        string model = Part?.Model ?? "";
        string mark = Part?.Mark ?? "";
        string brand = intel ? "intel" : Part?.Brand == "amd" ? "AMD" : "";
        string line = model;
        // The guard is needed because string.Replace throws on an empty search value. Example:
        // model "Intel ABC 12" with mark "12" becomes "ABC".
        if (mark.Length > 0) line = line.Replace(mark, "");
        line = line.Replace("AMD", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Intel", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpperInvariant();

        Text(dc, brand, 80, 29, 9.5, Ink, 50);
        Text(dc, line, 80, 43, 7.5, Ink, 56, bold: false);
        Text(dc, mark, 80, 54, 13, B("#2A2F37"), 58);
        // Accent underline beneath the mark.
        dc.DrawLine(P(Accent(), 1.6), new Point(66, 76), new Point(94, 76));
    }

    private void Gpu(DrawingContext dc)
    {
        // Bracket on the left with evenly spaced vent holes.
        Rect(dc, Metal, P(MetalEdge, 0.6), 6, 18, 7, 76, 1.5);
        for (double y = 26; y < 84; y += 9)
            Rect(dc, B("#6B727D"), null, 8, y, 3, 5, 1);

        Rect(dc, Pcb, null, 13, 38, 136, 50, 2);
        Rect(dc, Gold, null, 30, 87, 20, 6);
        Rect(dc, Gold, null, 53, 87, 52, 6);
        // Traces run every 3 units from 32; those at 50 and 53 fall inside the 50–53 gap between
        // the two gold pads and are skipped.
        for (double x = 32; x < 104; x += 3)
        {
            if (x < 49 || x > 53)
                dc.DrawLine(P(B("#8A6A26"), 0.5), new Point(x, 88), new Point(x, 93));
        }

        // The shroud is drawn after the PCB so it covers the board's upper part.
        Rect(dc, Body, P(Edge, 0.9), 14, 22, 138, 66, 8);
        dc.DrawGeometry(B("#17191D"), null, Geometry.Parse("M 14,38 L 152,38 L 152,80 Q 152,88 144,88 L 22,88 Q 14,88 14,80 Z"));
        Rect(dc, Accent(), null, 22, 28.5, 3, 5.5, 1);

        string name = (Part?.Model ?? "").Replace("NVIDIA ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("AMD ", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant();
        // Left-aligned just right of the accent tick drawn at x 22.
        Text(dc, name, 29, 26.5, 7.2, Light, 116, align: -1);

        // Variant "3" draws three fans of radius 20; anything else draws two fans of 22.5 with a
        // diagonal stripe between them.
        bool triple = Part?.Variant == "3";
        double[] fans = triple ? new double[] { 38, 83, 128 } : new double[] { 50, 116 };
        double radius = triple ? 20 : 22.5;
        foreach (double cx in fans)
            Fan(dc, cx, 63, radius);

        if (!triple)
        {
            dc.DrawLine(P(Accent(0.9), 1.6), new Point(79, 48), new Point(87, 78));
            dc.DrawLine(P(Slot, 1.2), new Point(83.5, 48), new Point(91.5, 78));
        }
    }

    /// <summary>
    /// The blade path is relative to the fan centre and scaled by r; nine copies rotated in 40°
    /// steps cover 360°.
    /// </summary>
    private void Fan(DrawingContext dc, double cx, double cy, double r)
    {
        dc.DrawEllipse(Dark, P(Edge, 0.9), new Point(cx, cy), r, r);
        // F keeps "." as the decimal separator in any culture, which the path mini-language
        // requires.
        var blade = Geometry.Parse(
            $"M 0,{F(-r * 0.24)} C {F(r * 0.34)},{F(-r * 0.5)} {F(r * 0.62)},{F(-r * 0.78)} {F(r * 0.3)},{F(-r * 0.92)} " +
            $"C {F(r * 0.05)},{F(-r * 0.86)} {F(-r * 0.1)},{F(-r * 0.6)} {F(-r * 0.14)},{F(-r * 0.22)} Z");
        for (int i = 0; i < 9; i++)
        {
            dc.PushTransform(new TranslateTransform(cx, cy));
            dc.PushTransform(new RotateTransform(i * 40));
            dc.DrawGeometry(B("#333841"), P(B("#474D57"), 0.4), blade);
            dc.Pop();
            dc.Pop();
        }
        dc.DrawEllipse(BodyFlat, P(Edge, 0.6), new Point(cx, cy), r * 0.3, r * 0.3);
        dc.DrawEllipse(null, P(Accent(0.95)), new Point(cx, cy), r * 0.17, r * 0.17);
    }

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private void Ram(DrawingContext dc)
    {
        // Variant is a stick count; if it is missing or unparsable the count is 2. Two or more
        // draw sticks at y 12 and 61; a count of 1, 0 or a negative draws one stick centred at 36.
        int sticks = int.TryParse(Part?.Variant, out int n) ? n : 2;
        if (sticks >= 2)
        {
            Stick(dc, 12);
            Stick(dc, 61);
            return;
        }
        Stick(dc, 36);
    }

    /// <summary>
    /// y is the stick's top edge; the contact traces step 2.6 from 18 and skip the 78.5–83.5 gap
    /// between the pads.
    /// </summary>
    private void Stick(DrawingContext dc, double y)
    {
        Rect(dc, Pcb, null, 11, y + 14, 138, 22, 1);
        Rect(dc, Gold, null, 16, y + 31, 63, 6);
        Rect(dc, Gold, null, 83, y + 31, 61, 6);
        for (double x = 18; x < 143; x += 2.6)
        {
            if (x < 78.5 || x > 83.5)
                dc.DrawLine(P(B("#8A6A26"), 0.45), new Point(x, y + 32), new Point(x, y + 37));
        }

        Color accent = AccentColor();
        // Angle 0 makes a horizontal fade from the accent colour to translucent white for the top
        // glow strip.
        var glow = new LinearGradientBrush(Color.FromArgb(235, accent.R, accent.G, accent.B),
            Color.FromArgb(120, 255, 255, 255), 0);
        Rect(dc, glow, null, 14, y, 132, 7, 3);

        dc.DrawGeometry(Body, P(Edge, 0.8), Geometry.Parse(
            $"M 10,{F(y + 8)} L 20,{F(y + 4)} L 140,{F(y + 4)} L 150,{F(y + 8)} L 150,{F(y + 30)} L 10,{F(y + 30)} Z"));
        dc.DrawLine(P(Accent(0.9), 1.4), new Point(104, y + 27), new Point(116, y + 7));
        dc.DrawLine(P(Slot, 1.4), new Point(110, y + 27), new Point(122, y + 7));
        dc.DrawLine(P(Slot, 1.4), new Point(116, y + 27), new Point(128, y + 7));
        Text(dc, Part?.Mark ?? "", 18, y + 10.5, 9, Light, 80, align: -1);
    }

    private void Disk(DrawingContext dc)
    {
        string model = Part?.Model ?? "";
        // "hdd" and "nvme" have their own shapes; every other Variant, including null, is drawn as
        // a SATA SSD.
        switch (Part?.Variant)
        {
            case "hdd":
                Rect(dc, Metal, P(MetalEdge, 0.8), 34, 8, 92, 94, 5);
                dc.DrawEllipse(Grad("#F1F3F6", "#BCC2CB", true), P(MetalEdge, 0.7), new Point(76, 46), 32, 32);
                dc.DrawEllipse(null, P(B("#A2A9B4"), 0.5), new Point(76, 46), 22, 22);
                dc.DrawEllipse(Metal, P(MetalEdge, 0.7), new Point(76, 46), 8, 8);
                dc.DrawLine(P(B("#5B626D"), 4.5), new Point(113, 88), new Point(88, 58));
                dc.DrawEllipse(B("#5B626D"), null, new Point(113, 88), 6, 6);
                Rect(dc, White, null, 40, 84, 54, 13, 2);
                Text(dc, model, 67, 86.5, 6, Ink, 50);
                return;

            case "nvme":
                Rect(dc, Gold, null, 5, 41, 9, 28, 1);
                Rect(dc, Pcb, null, 9, 51, 6, 4);
                for (double y = 43; y < 68; y += 2.6)
                    dc.DrawLine(P(B("#8A6A26"), 0.45), new Point(5, y), new Point(13, y));
                // The arc cuts a half-round notch in the right edge, where the screw at (154, 55)
                // is drawn.
                dc.DrawGeometry(Grad("#22262C", "#15171B"), P(Edge, 0.8), Geometry.Parse(
                    "M 13,36 L 150,36 Q 153,36 153,39 L 153,49 A 6,6 0 0 0 153,61 L 153,71 Q 153,74 150,74 L 13,74 Z"));
                Rect(dc, Grad("#F4F5F7", "#D9DDE3"), null, 22, 40, 96, 30, 2.5);
                Rect(dc, Accent(), null, 22, 40, 4, 30, 1.5);
                Text(dc, model, 31, 43, 8.5, B("#22262C"), 82, align: -1);
                Text(dc, "SSD  M.2  NVMe", 31, 57, 6, Ink, 82, bold: false, align: -1);
                Rect(dc, Dark, P(Slot, 0.6), 124, 43, 20, 24, 1.5);
                dc.DrawEllipse(Metal, P(MetalEdge, 0.6), new Point(154, 55), 4.2, 4.2);
                return;

            default:
                Rect(dc, Body, P(Edge, 0.9), 32, 10, 96, 86, 7);
                Rect(dc, Grad("#F4F5F7", "#D9DDE3"), null, 42, 22, 76, 44, 3);
                Rect(dc, Accent(), null, 42, 22, 76, 5, 2);
                Text(dc, model, 80, 33, 8, B("#22262C"), 68);
                Text(dc, "SSD  SATA", 80, 49, 6.5, Ink, 68, bold: false);
                Rect(dc, Gold, null, 44, 94, 30, 5);
                Rect(dc, Gold, null, 80, 94, 14, 5);
                return;
        }
    }

    private void Board(DrawingContext dc)
    {
        Rect(dc, Grad("#22262C", "#15171B", true), P(Edge, 0.9), 26, 5, 108, 100, 4);
        Rect(dc, Body, P(Edge, 0.6), 29, 8, 17, 46, 2.5);
        Rect(dc, Accent(), null, 31, 46, 13, 2, 1);
        Rect(dc, Body, P(Edge, 0.6), 49, 8, 40, 9, 2.5);
        Rect(dc, B("#2B2F36"), P(B("#A2A9B4"), 1.2), 52, 21, 32, 32, 2);
        Rect(dc, Metal, null, 58, 27, 20, 20, 1.5);
        // Socket text comes from the detected CPU, not from this Part.
        Text(dc, CpuSocket(), 68, 33, 5.2, Ink, 18);

        // Uses the same parse and default of 2 as Ram, but reads the RAM part. Filled slots: 1
        // stick gives slot 1; 2 give 1 and 3; 3 give 0, 1 and 3; 4 or more fill all slots; 0 or
        // fewer fill none.
        int sticks = int.TryParse(Hardware.Part("ram")?.Variant, out int n) ? n : 2;
        double slotX = 93;
        for (int i = 0; i < 4; i++)
        {
            bool filled = sticks >= 4
                || ((sticks == 2 || sticks == 3) && i % 2 == 1)
                || (sticks == 1 && i == 1)
                || (sticks == 3 && i == 0);
            Rect(dc, filled ? Accent(0.9) : Slot, null, slotX + i * 5.2, 12, 3, 46, 1);
        }

        Rect(dc, Light, null, 119, 22, 5, 26, 1);
        Rect(dc, Body, P(Edge, 0.6), 50, 59, 50, 7, 2);
        Rect(dc, Metal, null, 32, 71, 70, 4.5, 1);
        Rect(dc, Slot, null, 32, 81, 70, 4, 1);
        Rect(dc, Slot, null, 32, 90, 40, 4, 1);
        Rect(dc, Body, P(Edge, 0.6), 106, 64, 24, 24, 3);
        Rect(dc, Accent(), null, 106, 64, 24, 2.5, 1.2);
        Text(dc, Part?.Mark ?? "", 118, 72, 6.5, Light, 21);
        dc.DrawEllipse(Metal, P(MetalEdge, 0.5), new Point(84, 95), 4.5, 4.5);
        for (double y = 92; y < 100; y += 5)
            Rect(dc, Slot, null, 124, y, 7, 3.4, 0.6);
    }

    private static string CpuSocket()
    {
        // An empty or missing socket returns "" so Text draws nothing; "LGA 1234" becomes "1234".
        string? socket = Hardware.Part("cpu")?.Extra;
        if (socket == null || socket.Length <= 0) return "";
        return socket.Replace("LGA", "").Trim();
    }

    private void Monitor(DrawingContext dc)
    {
        Rect(dc, B("#3B4049"), null, 74, 78, 12, 15);
        Rect(dc, Grad("#59606B", "#3B4049"), null, 50, 92, 60, 6, 3);
        Rect(dc, Dark, P(Edge, 0.9), 19, 8, 122, 73, 4);

        Color accent = AccentColor();
        // Each accent channel is scaled to 75%, fading to near-black; the end point's y of 1.15
        // stretches the gradient beyond the box.
        var screen = new LinearGradientBrush(
            Color.FromRgb((byte)(accent.R * 0.75), (byte)(accent.G * 0.75), (byte)(accent.B * 0.75)),
            Color.FromRgb(19, 21, 26), new Point(0, 0), new Point(1, 1.15));
        Rect(dc, screen, null, 22.5, 11.5, 115, 63, 2);
        // Faint white wedge drawn over the screen as a reflection.
        dc.DrawGeometry(B("#FFFFFF", 0.07), null, Geometry.Parse("M 22.5,11.5 L 86,11.5 L 46,74.5 L 22.5,74.5 Z"));

        // Extra is drawn large at the top and Mark smaller beneath it.
        Text(dc, Part?.Extra ?? "", 80, 26, 19, White, 100);
        Text(dc, Part?.Mark ?? "", 80, 53, 8, B("#FFFFFF", 0.8), 100, bold: false);
    }

    /// <summary>
    /// Order: a known brand maps to a fixed colour, then an "Accent" resource if it resolves to a
    /// SolidColorBrush, then a fixed fallback colour.
    /// </summary>
    private Color AccentColor()
    {
        string brand = Part?.Brand ?? "";
        if (brand == "amd") return Color.FromRgb(0xED, 0x1C, 0x24);
        if (brand == "intel") return Color.FromRgb(0x1A, 0x8C, 0xE0);
        if (brand == "nvidia") return Color.FromRgb(0x76, 0xB9, 0x00);
        if (TryFindResource("Accent") is SolidColorBrush ab) return ab.Color;
        return Color.FromRgb(0xFF, 0x7A, 0x1A);
    }
}
