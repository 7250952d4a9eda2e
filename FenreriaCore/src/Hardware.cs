using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// Peças do computador: processador, placa de vídeo, memória, disco, placa‑mãe e monitor,
/// lidas do WMI, do registro e do <see cref="SysInfo"/>. Nada é inventado: o que a máquina
/// não informa simplesmente não aparece.
/// </summary>
public static class Hardware
{
    private static List<PartInfo>? _cache;

    /// <summary>Peças da máquina, na ordem certa. Refresh=true ignora o cache.</summary>
    public static List<PartInfo> Parts(bool refresh = false)
    {
        // The same list instance is returned on every call until refresh is true, so a caller that
        // changes it also changes what later callers see.
        if (_cache is not null && !refresh) return _cache;
        var list = new List<PartInfo>();
        // Peça que falha ao ler fica de fora sem derrubar as outras.
        void Add(Func<PartInfo?> f) { try { var p = f(); if (p is not null) list.Add(p); } catch { } }
        // This order is the order of the list that is returned.
        Add(Cpu); Add(Gpu); Add(Ram); Add(Disk); Add(Board); Add(Monitor);
        return _cache = list;
    }

    /// <summary>Uma peça pelo id ("cpu", "gpu", "ram", "disk", "board", "monitor").</summary>
    public static PartInfo? Part(string kind) => Parts().FirstOrDefault(p => p.Kind == kind);

    // ---------- WMI ----------
    private static List<System.Management.ManagementBaseObject> Wmi(string scope, string query)
    {
        // Any WMI failure, such as a missing namespace or a denied query, gives an empty list.
        // Callers handle that the same way as "no such device".
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(scope, query);
            return s.Get().Cast<System.Management.ManagementBaseObject>().ToList();
        }
        catch { return new List<System.Management.ManagementBaseObject>(); }
    }
    /// <summary>
    /// Returns 0 for a null, missing or non-numeric property, so callers treat 0 as "unknown".
    /// </summary>
    private static long Num(System.Management.ManagementBaseObject o, string name)
    { try { return o[name] is null ? 0 : Convert.ToInt64(o[name]); } catch { return 0; } }
    /// <summary>
    /// Returns "" for a missing property. Callers test Length == 0 and never test for null.
    /// </summary>
    private static string Str(System.Management.ManagementBaseObject o, string name)
    { try { return o[name]?.ToString()?.Trim() ?? ""; } catch { return ""; } }

    // ---------- CPU ----------
    /// <summary>Nome do processador sem as firulas do Windows: copyright, velocidade do catálogo
    /// e segmento ("Processor", "CPU", núcleos, sufixos "with Radeon ...", "1st/2nd/3rd Gen").</summary>
    public static string CleanCpu(string name)
    {
        var c = name;
        c = Regex.Replace(c, @"\((R|TM|tm|r)\)", "");
        // Drops everything from " @" on, such as the rated clock speed at the end of the name.
        c = Regex.Replace(c, @"\s+@.*$", "", RegexOptions.None);
        c = Regex.Replace(c, @"\b\d+-Core Processor\b|\bProcessor\b|\bCPU\b|\bwith Radeon.*$|\bw/ Radeon.*$", "",
                          RegexOptions.IgnoreCase);
        // Runs after the other removals, so a leading "12th Gen " is taken off the cleaned name.
        c = Regex.Replace(c, @"^\d+(th|rd|nd|st) Gen\s+", "", RegexOptions.IgnoreCase);
        c = Regex.Replace(c, @"\s+", " ");
        return c.Trim();
    }
    /// <summary>Modelo curtinho: "i5-12400", "5600X", "i7-1260P", "Ultra 7 258V".</summary>
    public static string CpuMark(string clean)
    {
        // Only a model at the very end of the name counts: "Intel Core i5-12400" gives "i5-12400"
        // and "AMD Ryzen 5 5600X" gives "5600X". With no match, the last word is used.
        var m = Regex.Match(clean, @"(i[3579]-\w+|\d{4,5}\w*|Ultra \d \w+)\s*$");
        return m.Success ? m.Groups[1].Value : clean.Split(' ').LastOrDefault() ?? "";
    }

    private static PartInfo? Cpu()
    {
        // Nome do WMI; sem WMI, o nome que o SysInfo dá.
        var w = Wmi("root\\cimv2",
                    "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, SocketDesignation FROM Win32_Processor")
                .FirstOrDefault();
        // Without a WMI row, only the name comes from SysInfo, and cores, threads and socket are
        // left out.
        var clean = CleanCpu(w is not null ? Str(w, "Name") : SysInfo.Cpu());
        if (clean.Length == 0) return null;
        var brand = clean.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "amd"
                  : clean.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "intel" : "";
        var extra = new List<string>();
        string soquete = "";
        if (w is not null)
        {
            long nucleos = Num(w, "NumberOfCores"), threads = Num(w, "NumberOfLogicalProcessors");
            if (nucleos > 0) extra.Add(nucleos == 1 ? "1 núcleo" : $"{nucleos} núcleos");
            if (threads > 0) extra.Add($"{threads} threads");
            soquete = Str(w, "SocketDesignation");
            // Only socket names of a known shape are kept. Anything else is treated as filler
            // text.
            if (!Regex.IsMatch(soquete, @"^(AM\d\+?|LGA\s?\d+|FM\d\+?|sTR\w+|TR4)$", RegexOptions.IgnoreCase))
                soquete = ""; // placas erram ("Default string", O.E.M): melhor omitir
            if (soquete.Length > 0) extra.Add("soquete " + soquete);
        }
        return new PartInfo("cpu", clean, string.Join("  ·  ", extra), brand, "", CpuMark(clean), soquete);
    }

    // ---------- GPU ----------
    // Fabricantes de placa pelo código que cada um grava no subsistema PCI (SUBSYS_xxxx{código}).
    private static readonly Dictionary<string, string> BoardMakers = new(StringComparer.OrdinalIgnoreCase)
    {
        {"1043","ASUS"},{"1458","Gigabyte"},{"1462","MSI"},{"1569","Palit"},{"10B0","Gainward"},
        {"19DA","Zotac"},{"3842","EVGA"},{"196E","PNY"},{"1B4C","Galax"},{"7377","Colorful"},
        {"1ACC","Point of View"},{"10DE","NVIDIA"},{"1DA2","Sapphire"},{"148C","PowerColor"},
        {"1682","XFX"},{"1849","ASRock"},{"1002","AMD"},{"8086","Intel"},{"1787","HIS"},
        {"174B","Sapphire"},{"1EAE","XFX"},{"1B0A","Pegatron"},{"17AA","Lenovo"},{"1028","Dell"},
        {"103C","HP"},{"1025","Acer"},{"1D05","Tongfang"},{"1558","Clevo"},{"144D","Samsung"},
        {"1A58","Maxsun"},{"1F0A","Inno3D"},{"1BFD","Inno3D"}
    };

    /// <summary>Fabricante da placa pelo código de subsistema do PNPDeviceID; vazio se desconhecido.</summary>
    public static string BoardMaker(string pnpId)
    {
        // Takes the last four hex digits of SUBSYS, for example SUBSYS_87C11043 gives "1043",
        // which is ASUS in the table. Unknown codes give "".
        var m = Regex.Match(pnpId, @"SUBSYS_[0-9A-F]{4}([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return m.Success && BoardMakers.TryGetValue(m.Groups[1].Value, out var maker) ? maker : "";
    }

    /// <summary>Versão de driver do NVIDIA no formato que o site usa ("32.0.15.9603" → "596.03").</summary>
    public static string NvidiaDriver(string version)
    {
        // Anything not in a.b.c.d form is returned unchanged.
        var p = version.Split('.');
        if (p.Length != 4) return version;
        // "32.0.15.9603": "15" + "9603" gives "159603". The last five digits, "59603", are split
        // as "596.03". The fourth part is padded to four digits so a short build such as "603"
        // still lines up.
        var dig = p[2] + p[3].PadLeft(4, '0');
        if (dig.Length < 5) return version;
        dig = dig[^5..];
        return dig[..3] + "." + dig[3..];
    }

    public static string GpuMark(string name)
    {
        // "NVIDIA GeForce RTX 4070 Ti" gives "RTX 4070 Ti". Several suffixes in a row are kept, as
        // in "RX 7900 XTX".
        var m = Regex.Match(name, @"((RTX|GTX|GT|RX|Arc)\s*\w*\d+\w*(\s(Ti|SUPER|XT|XTX))*)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : name.Split(' ').LastOrDefault() ?? "";
    }

    private static PartInfo? Gpu()
    {
        var v = Wmi("root\\cimv2",
                    "SELECT Name, PNPDeviceID, DriverVersion FROM Win32_VideoController");
        // A placa procurada é a que o SysInfo aponta; a lista do WMI só serve para pegar os
        // dados dela (driver, código do subsistema).
        string wanted = SysInfo.Gpu();
        // Falls back to the first adapter when none matches SysInfo by name. The name shown is
        // then that adapter's name.
        var w = v.FirstOrDefault(x => Str(x, "Name") == wanted) ?? v.FirstOrDefault();
        string name = w is not null ? Str(w, "Name") : wanted; // fallback: nome do SysInfo, sem dado nenhum do WMI
        if (name.Length == 0) return null;
        string brand = name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ? "nvidia"
                    : name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "amd"
                    : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "intel" : "";
        var extra = new List<string>();
        double vram = VramGb(name);
        if (vram > 0) extra.Add($"{vram:0.#} GB");
        string maker = w is not null ? BoardMaker(Str(w, "PNPDeviceID")) : "";
        // The board maker is listed only when it differs from the chip brand, so a reference
        // NVIDIA card does not show "NVIDIA" twice.
        if (maker.Length > 0 && !maker.Equals(brand, StringComparison.OrdinalIgnoreCase))
            extra.Add(maker);
        string drv = w is not null ? Str(w, "DriverVersion") : "";
        if (drv.Length > 0) extra.Add("driver " + (brand == "nvidia" ? NvidiaDriver(drv) : drv));
        string mark = GpuMark(name);
        // GPU de topo (x080/x090, XT) fica com intensidade 3; as demais, 2.
        string tIntensidade = Regex.IsMatch(mark, @"\d0[89]0|\d[89]00|7900|9070") ? "3" : "2";
        return new PartInfo("gpu", name, string.Join("  ·  ", extra), brand, tIntensidade, mark, maker);
    }

    /// <summary>VRAM em GB.
    /// O Win32_VideoController.AdapterRAM do WMI é DWORD (trava em 4 GB). O valor de verdade fica
    /// no registro, na entrada de classe de vídeo cujo DriverDesc é o nome da placa:
    /// ...\Class\{display}\NNNN\HardwareInformation.qwMemorySize (QWORD, 64 bits).</summary>
    private static double VramGb(string name)
    {
        const string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\";
        // Only subkeys 0000 to 0007 are searched. An adapter registered under a higher index
        // reports 0 VRAM.
        for (int i = 0; i < 8; i++)
        {
            string key = cls + i.ToString("0000");
            if (Reg.Read(RegHive.HKLM, key, "DriverDesc") is not (true, _, string driverDesc)) continue;
            // The match needs the WMI name exactly, with no trimming or case folding.
            if (driverDesc != name) continue;
            if (Reg.Read(RegHive.HKLM, key, "HardwareInformation.qwMemorySize") is not (true, _, object mem)) continue;
            try
            {
                // The value can be stored as binary. A short byte array is padded with zero high
                // bytes before it is read as a little-endian Int64.
                long bytes = mem is byte[] b
                    ? BitConverter.ToInt64(b.Length < 8 ? b.Concat(new byte[8 - b.Length]).ToArray() : b, 0)
                    : Convert.ToInt64(mem);
                // Divides by 2^30, so 8589934592 bytes gives 8 GB.
                if (bytes > 0) return bytes / 1073741824.0;
            }
            catch { }
        }
        return 0;
    }

    // ---------- RAM ----------
    /// <summary>Nome do fabricante sem sufixo jurídico; vazio quando o campo traz só texto de
    /// preenchimento ("Unknown", "Default string", código hexadecimal).</summary>
    public static string CleanMaker(string s)
    {
        s = s.Trim();
        // Placeholder values give "", and Ram and Board then leave the maker out.
        if (s.Length == 0 ||
            Regex.IsMatch(s, @"^(unknown|undefined|none|n/?a|to be filled.*|default string|[0-9A-F]{4,}|0+)$", RegexOptions.IgnoreCase))
            return "";
        // tira o sufixo jurídico que o Windows acopla ao nome bruto do fabricante:
        // "Micron Technology Inc." vira "Micron", "SK Hynix Inc." → "SK Hynix",
        // "Kingston Technologies..." → "Kingston"
        s = Regex.Replace(s, @",?\s*(Co\.?,?\s*Ltd\.?|Inc\.?|Corporation|Corp\.?|Technology|Technologies|COMPUTER|International|Electronics|Semiconductor)\b\.?",
                          "", RegexOptions.IgnoreCase).Trim(' ', ',', '.');
        if (s.Equals("ASUSTeK", StringComparison.OrdinalIgnoreCase)) return "ASUS";
        if (s.StartsWith("Micro-Star", StringComparison.OrdinalIgnoreCase)) return "MSI";
        // All-caps names longer than four letters are title-cased, so "KINGSTON" gives "Kingston".
        // Short ones such as "MSI" stay as they are.
        if (s.Length > 4 && s == s.ToUpperInvariant())
            s = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        return s;
    }

    private static PartInfo? Ram()
    {
        var m = Wmi("root\\cimv2",
                    "SELECT Manufacturer, PartNumber, Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
        if (m.Count == 0) return null;
        // Maker and part number come from the first module only.
        string maker = CleanMaker(Str(m[0], "Manufacturer"));
        string part = Str(m[0], "PartNumber");
        if (Regex.IsMatch(part, @"^(unknown|undefined|none|0+)?$", RegexOptions.IgnoreCase)) part = "";
        // Win32_PhysicalMemory traz o tipo por slot; vale o maior (SMBIOSMemoryType 24 DDR3, 26 DDR4, 34/35 DDR5).
        long tipo = m.Max(x => Num(x, "SMBIOSMemoryType"));
        string typ = tipo switch { 24 => "DDR3", 26 => "DDR4", 34 or 35 => "DDR5", _ => "" };
        long mhz = m.Max(x => Num(x, "ConfiguredClockSpeed"));
        if (mhz == 0) mhz = m.Max(x => Num(x, "Speed")); // RAM soldada (laptop): o ConfiguredClockSpeed volta 0
        var sizes = m.Select(x => Num(x, "Capacity") / 1073741824.0).ToList();
        double total = sizes.Sum();
        // Equal sizes give "2 × 8 GB". Mixed sizes give "8 + 16 GB", in slot order.
        string quant = sizes.Distinct().Count() == 1
            ? $"{m.Count} × {sizes[0]:0.#} GB"
            : string.Join(" + ", sizes.Select(s => $"{s:0.#}")) + " GB";
        string name = (maker + " " + part).Trim();
        // With no maker or part number, the name is built from size and type instead, for example
        // "16 GB DDR4".
        if (name.Length == 0) name = $"{total:0.#} GB {typ}".Trim();
        var extra = new List<string> { quant };
        if (typ.Length > 0) extra.Add(typ);
        if (mhz > 0) extra.Add($"{mhz} MHz");
        // The module count is capped at 4.
        return new PartInfo("ram", name, string.Join("  ·  ", extra), "", Math.Min(m.Count, 4).ToString(), (typ + " " + (mhz > 0 ? mhz.ToString() : "")).Trim(), $"{total:0.#} GB");
    }

    // ---------- Disco ----------
    private static PartInfo? Disk()
    {
        string drive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\"; // disco do Windows
        var part = Wmi("root\\Microsoft\\Windows\\Storage",
                       $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{drive[0]}'").FirstOrDefault();
        string number = part is not null ? Num(part, "DiskNumber").ToString() : "0";
        var disks = Wmi("root\\Microsoft\\Windows\\Storage",
                        "SELECT DeviceId, FriendlyName, MediaType, BusType, Size FROM MSFT_PhysicalDisk");
        // Falls back to the first physical disk when no DeviceId matches the system disk number.
        var w = disks.FirstOrDefault(x => Str(x, "DeviceId") == number) ?? disks.FirstOrDefault();
        if (w is null) return null;
        long bus = Num(w, "BusType"), media = Num(w, "MediaType");
        // BusType 17 is NVMe and MediaType 3 is HDD. Every other disk counts as SSD, with BusType
        // 7 (USB) labelled separately.
        string tipo = bus == 17 ? "nvme" : media == 3 ? "hdd" : "ssd";
        string tLabel = tipo switch { "nvme" => "SSD NVMe", "hdd" => "HD mecânico", _ => bus == 7 ? "Disco USB" : "SSD SATA" };
        var extra = new List<string> { tLabel };
        long size = Num(w, "Size");
        if (size > 0) extra.Add(Capacity(size));
        // Counts every physical disk except the one described here.
        if (disks.Count > 1) extra.Add(disks.Count == 2 ? "mais 1 disco no PC" : $"mais {disks.Count - 1} discos no PC");
        string friendly = Str(w, "FriendlyName");
        return new PartInfo("disk", friendly.Length > 0 ? friendly : tLabel,
                            string.Join("  ·  ", extra), "",
                            tipo, tipo == "nvme" ? "NVMe" : tipo == "hdd" ? "HDD" : "SSD", "");
    }

    /// <summary>Capacidade como as lojas vendem: 512 GB, 1 TB, 2 TB (1000, não 1024).</summary>
    public static string Capacity(long bytes)
    {
        // Decimal units: 512e9 bytes gives "512 GB". At 950 GB and above it switches to TB with
        // one decimal only when the remainder is between 100 and 900. 1.5e12 gives "1.5 TB", while
        // 960e9 and 1e12 both give "1 TB".
        double gb = bytes / 1e9;
        return gb < 950 ? $"{Math.Round(gb):0} GB"
                        : $"{Math.Round(gb / 1000, gb % 1000 is > 100 and < 900 ? 1 : 0):0.#} TB";
    }

    // ---------- Placa-mãe ----------
    private static PartInfo? Board()
    {
        var w = Wmi("root\\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
        if (w is null) return null;
        string mf = CleanMaker(Str(w, "Manufacturer"));
        string prod = Str(w, "Product");
        if (Regex.IsMatch(prod, @"^(unknown|default string|to be filled.*|none)?$", RegexOptions.IgnoreCase))
            prod = "";
        string name = (mf + " " + prod).Trim();
        if (name.Length == 0) return null;
        var extra = new List<string>();
        var bios = Wmi("root\\cimv2", "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        string bv = "";
        if (bios is not null)
        {
            bv = Str(bios, "SMBIOSBIOSVersion");
            if (bv.Length > 0) extra.Add("BIOS " + bv);
            string rd = Str(bios, "ReleaseDate"); // 20201020000000.000000+000 → 10/2020
            // Uses the first six characters of the CIM datetime: "20201020000000.000000+000" gives
            // "de 10/2020".
            if (rd.Length >= 6 && int.TryParse(rd[..4], out int y) && int.TryParse(rd.Substring(4, 2), out int mo))
                extra.Add($"de {mo:00}/{y}");
        }
        // Chipset tirado do nome do modelo (B650, Z790, H610…).
        string chipset = Regex.Match(prod, @"\b([ABXZHQ]\d{3,4}[EM]?)\b").Groups[1].Value;
        return new PartInfo("board", name, string.Join(" ", extra), "", "", chipset, bv);
    }

    // ---------- Monitor ----------
    private static PartInfo? Monitor()
    {
        var displays = Displays.List();
        if (displays.Count == 0) return null;
        // Only the first display is described. Any others only add to the count.
        var d = displays[0];
        // Nome do EDID; sem ele, o WmiMonitorID; sem nenhum dos dois, o nome da tela, ou
        // "Monitor" quando esse nome é genérico ou é o da placa de vídeo.
        string name = Displays.EdidName(d.Device);
        if (name.Length == 0)
            foreach (var m in Wmi("root\\wmi", "SELECT UserFriendlyName FROM WmiMonitorID"))
            {
                try
                {
                    // UserFriendlyName is a zero-terminated array of UTF-16 code units, and
                    // everything after the first 0 is dropped.
                    if (m["UserFriendlyName"] is ushort[] f)
                        name = new string(f.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim();
                }
                catch { }
                // Stops at the first monitor that gives a non-empty name.
                if (name.Length > 0) break;
            }
        if (name.Length == 0)
            name = d.Name.Length == 0 || d.Name == SysInfo.Gpu()
                   || Regex.IsMatch(d.Name, "PnP|Generic|Genérico|NVIDIA|Radeon|Intel", RegexOptions.IgnoreCase)
                 ? "Monitor" : d.Name;
        var extra = new List<string> { $"{d.Width} × {d.Height}" };
        if (d.MaxHz > d.Hz) extra.Add($"aceita até {d.MaxHz} Hz");
        if (displays.Count > 1) extra.Add(displays.Count == 2 ? "mais 1 tela" : $"mais {displays.Count - 1} telas");
        // 3440 × 1440 has a ratio of about 2.39, so it counts as UltraWide before any height
        // check. Below 720 lines there is no label.
        string fmt = d.Width >= d.Height * 2.2 ? "UltraWide"
                   : d.Height >= 2160 ? "4K"
                   : d.Height >= 1440 ? "QHD"
                   : d.Height >= 1080 ? "Full HD"
                   : d.Height >= 720 ? "HD" : "";
        // "low" is set only when the display can run faster than its current rate.
        return new PartInfo("monitor", name, string.Join("  ·  ", extra), "", d.MaxHz > d.Hz ? "low" : "", fmt, $"{d.Hz} Hz");
    }
}
