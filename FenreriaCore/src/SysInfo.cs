using System.Linq;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>Identificação de hardware e Windows para o preenchimento da evidência: lida do registro, sem WMI.</summary>
public static class SysInfo
{
    public static string Cpu()
    {
        // Reads only the first processor subkey; every logical core reports the same name string,
        // so one is enough. Falls back to a generic label when the value is missing.
        var (ok, _, v) = Reg.Read(RegHive.HKLM, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        return ok ? v.ToString()!.Trim() : "Processador";
    }

    public static string Gpu()
    {
        // Os adaptadores ficam em subchaves numeradas da classe de vídeo. Em notebook híbrido há mais de uma,
        // e a integrada costuma vir antes da placa dedicada; por isso a dedicada tem preferência.
        var nomes = new System.Collections.Generic.List<string>();
        // Scans only subkeys 0000 to 0007 of the display adapter class; a machine with an adapter
        // registered beyond index 7 will not have it listed.
        for (int i = 0; i < 8; i++)
        {
            var (ok, _, v) = Reg.Read(RegHive.HKLM,
                $@"SYSTEM\CurrentControlSet\Control\Class\{{4d36e968-e325-11ce-bfc1-08002be10318}}\{i:0000}", "DriverDesc");
            // Skips the Windows basic display driver and duplicate descriptions, which appear when
            // the same card has more than one registered instance.
            if (ok && v is string n && !n.Contains("Basic", System.StringComparison.OrdinalIgnoreCase)
                   && !nomes.Contains(n))
                nomes.Add(n);
        }
        // A discrete-looking name wins even if it was found later; otherwise the first adapter
        // found is used, and the label only appears when no adapter was read at all.
        return nomes.FirstOrDefault(n => n.Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase)
                                      || n.Contains("Radeon RX", System.StringComparison.OrdinalIgnoreCase)
                                      || n.Contains("Arc", System.StringComparison.OrdinalIgnoreCase))
            ?? nomes.FirstOrDefault() ?? "Placa de vídeo";
    }

    public static string Windows()
    {
        static string Get(string n) { var (ok, _, v) = Reg.Read(RegHive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", n); return ok ? v.ToString()! : ""; }
        // A missing or non-numeric build becomes 0, which keeps the name unchanged and shows
        // "build 0".
        var build = int.TryParse(Get("CurrentBuild"), out var b) ? b : 0;
        var nome = Get("ProductName"); // o Windows 11 ainda traz o nome antigo; a partir do build 22000 é o 11
        if (build >= 22000) nome = nome.Replace("Windows 10", "Windows 11");
        // When DisplayVersion is absent the template leaves a double space, which this collapses,
        // e.g. "Windows 11 Pro  (build 22631)" becomes "Windows 11 Pro (build 22631)".
        return $"{nome} {Get("DisplayVersion")} (build {build})".Replace("  ", " ");
    }

    /// <summary>
    /// Divides by 2^30 and rounds to whole units, e.g. 17 001 000 000 bytes gives "16 GB".
    /// </summary>
    public static string Ram() => (Sys.Memory().total / 1073741824.0).ToString("0") + " GB";
}
