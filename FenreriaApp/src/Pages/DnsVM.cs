/*
 * Wraps one DnsStats for display: a negative AvgMs means no reply, Bar is AvgMs as a percent of
 * the worst server (at least 4), and the best row uses the Good brush.
 */
using Fenreria.Core;

namespace Fenreria.App.Pages;

public sealed class DnsVM(DnsStats s, double worst, bool best)
{
    public string Name => s.Name;
    public string Address => s.Address;
    public string Time => s.AvgMs < 0 ? "sem resposta" : s.AvgMs.ToString("0") + " ms";
    public double Bar => s.AvgMs < 0 || worst <= 0 ? 0 : Math.Max(4, 100.0 * s.AvgMs / worst);
    public Brush Brush => (Brush)System.Windows.Application.Current.Resources[best ? "Good" : "Accent"];
}
