/*
 * View model for one clip file, with title, details, thumbnail, duration and a trim range.
 * SetMedia loads the duration and resets the range to the whole clip. Start and End clamp against
 * each other to keep the cut at least one second long.
 */
using System.IO;
using System.Windows.Media;
using Fenreria.Core;

namespace Fenreria.App.Pages;

public sealed class ClipVM : Observable
{
    public ClipFile File { get; }
    public string Busy { get; private set; } = "";

    public ClipVM(ClipFile f)
        => File = f;

    public string Title => Path.GetFileNameWithoutExtension(File.Path);
    public ImageSource? Thumb { get; private set; }
    public double Seconds { get; private set; }

    public string Length => Seconds > 0 ? Clock(Seconds) : "";
    public string Detail
        => $"{File.Game}  ·  {File.Time:dd/MM HH:mm}  ·  {Cleaner.Size(File.Bytes)}";

    public void SetMedia(double seconds, ImageSource? thumb)
    {
        Seconds = seconds;
        Thumb = thumb;
        _start = 0;
        _end = Seconds;
        Raise();
    }

    // ---- corte ----
    public bool TrimOpen { get; private set; }
    double _start, _end;

    public double Start
    {
        get => _start;
        set
        {
            // For example, with _end at 30, setting Start to 40 gives 29, and -5 gives 0.
            _start = Math.Clamp(value, 0, Math.Max(0, _end - 1));
            Raise();
        }
    }

    public double End
    {
        get => _end;
        set
        {
            // For example, with _start at 10 and Seconds at 30, setting End to 5 gives 11, and 99
            // gives 30.
            _end = Math.Clamp(value, Math.Min(Seconds, _start + 1), Seconds);
            Raise();
        }
    }

    public string StartText => "Começa em " + Clock(_start);
    public string EndText => "Termina em " + Clock(_end) +
        "  ·  o corte fica com " + Clock(Math.Max(0, _end - _start));

    public void ToggleTrim()
    {
        // Trimming opens only for clips of at least 2 seconds; calling it while trimming is open
        // closes it.
        TrimOpen = !TrimOpen && Seconds >= 2;
        Raise();
    }

    public static string Clock(double seconds)
        => $"{((int)seconds) / 60}:{((int)seconds % 60):00}";

    public bool IsBusy => Busy.Length > 0;
    public void SetBusy(string text)
    {
        Busy = text;
        Raise();
    }
}
