using LibreHardwareMonitor.Hardware;

namespace Fenreria.Core;

/// <summary>Leitura da temperatura do CPU e da GPU via LibreHardwareMonitor.
/// O Windows não expõe temperatura de CPU sem driver, por isso este componente precisa do driver assinado;
/// sem ele nenhuma leitura é possível e o teste simplesmente não aparece em vez de mostrar zero.
/// Tudo roda dentro do processo do app, sem programa à parte e sem janela extra.</summary>
public static class CpuSensor
{
    /// <summary>Pacote de driver que o LibreHardwareMonitor usa para ler os sensores.</summary>
    public const string DriverPackage = "namazso.PawnIO";

    private static readonly object Gate = new();
    /// <summary>
    /// Tried in this order against the CPU sensor names; the first exact, case-insensitive match
    /// wins, and only when none match is the highest CPU reading used.
    /// </summary>
    private static readonly string[] Preferred ={ "Core (Tctl/Tdie)", "CPU Package", "Core Max", "Core Average" };
    private static Computer? _pc;

    /// <summary>Nome do sensor em uso, para o rodapé do relatório ficar honesto.</summary>
    public static string SensorName
    {
        get;
        private set;

    } = "";

    /// <summary>Driver instalado no Windows: conferência leve pela chave do serviço.</summary>
    public static bool DriverInstalled => Reg.KeyExists(RegHive.HKLM, @"SYSTEM\CurrentControlSet\Services\PawnIO");

    /// <summary>Sensores ativos.</summary>
    public static bool Running => _pc is not null;

    /// <summary>Liga a leitura de temperatura e confere que ela retorna um número.
    /// Falso quando o driver não está instalado ou a leitura falha: o chamador decide o que fazer.</summary>
    public static bool Start()
    {
        lock (Gate)
        {
            // Calling again while sensors are already open returns true without reopening the
            // driver, so repeated starts are harmless.
            if (_pc is not null)
            {
                return true;
            }
            if (!DriverInstalled)
            {
                return false;
            }
            try
            {
                Computer pc = new()

                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true
                };
                // Assigned before Open, so that StopLocked closes a half-opened Computer when Open
                // throws, and before the probe reads because ReadLocked and ReadGpuLocked return
                // null while _pc is null.
                _pc = pc;
                pc.Open();
                // confere que a leitura de fato retorna um número: driver instalado mas bloqueado falha aqui, não depois
                if (ReadLocked() is null && ReadGpuLocked() is null)
                {
                    StopLocked();
                    return false;
                }
                return true;
            }
            catch
            { // aplicativo de segurança bloqueou ou driver sem carregar: o teste simplesmente não aparece
                // Close may throw on a half-opened Computer; StopLocked swallows that and still
                // clears _pc, so a later Start can try again.
                StopLocked();
                return false;
            }
        }
    }

    /// <summary>Leitura atual em °C: o primeiro sensor preferido encontrado ou, sem ele, o maior valor entre
    /// os sensores de temperatura de CPU. Null se os sensores não estiverem rodando.</summary>
    public static double? Read()
    {
        lock (Gate)
        {
            return ReadLocked();
        }
    }

    /// <summary>
    /// Caller must hold Gate: hw.Update and the SensorName write are not guarded here.
    /// </summary>
    private static double? ReadLocked()
    {
        if (_pc is null)
        {
            return null;
        }
        try
        {
            List<(string Name, double Value)> temps = new();
            foreach (IHardware hw in _pc.Hardware)
            {
                if (hw.HardwareType != HardwareType.Cpu)
                {
                    continue;
                }
                hw.Update();
                foreach (ISensor s in hw.Sensors)
                {
                    // Values at or below 0 or at or above 130 °C are dropped as implausible, and
                    // names containing "Distance" are excluded, so they never reach the maximum
                    // fallback.
                    if (s.SensorType == SensorType.Temperature && s.Value is float v
                        && v > 0 && v < 130 && !s.Name.Contains("Distance", StringComparison.OrdinalIgnoreCase))
                    {
                        temps.Add((s.Name, v));
                    }
                }
            }
            if (temps.Count == 0)
            {
                return null;
            }
            foreach (string name in Preferred)
            {
                (string Name, double) pick = temps.FirstOrDefault(t => t.Item1.Equals(name, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault on a list of tuples returns a tuple with a null Name when nothing
                // matches, so a null Name means no match.
                if (pick.Name is not null)
                {
                    SensorName = pick.Name;
                    return pick.Item2;
                }
            }
            (string, double) max = temps.MaxBy(t => t.Item2);
            SensorName = max.Item1;
            return max.Item2;
        }
        catch
        { // aplicativo de segurança entrou no meio da leitura: sem número, nada de inventar
            return null;
        }
    }

    /// <summary>Temperatura do núcleo da GPU em °C: o mesmo tipo de leitura do CPU, via LibreHardwareMonitor (já carregado).
    /// Null se não houver GPU com sensor.</summary>
    public static double? ReadGpu()
    {
        lock (Gate)
        {
            return ReadGpuLocked();
        }
    }

    private static double? ReadGpuLocked()
    {
        if (_pc is null)
        {
            return null;
        }
        try
        {
            List<(string Name, double Value)> temps = new();
            foreach (IHardware hw in _pc.Hardware)
            {
                if (hw.HardwareType is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
                {
                    continue;
                }
                hw.Update();
                foreach (ISensor s in hw.Sensors)
                {
                    // Same 0 to 130 °C window as the CPU read, but without the "Distance" filter.
                    if (s.SensorType == SensorType.Temperature && s.Value is float v && v > 0 && v < 130)
                    {
                        temps.Add((s.Name, v));
                    }
                }
            }
            if (temps.Count == 0)
            {
                return null;
            }
            (string Name, double) pick = temps.FirstOrDefault(t => t.Item1.Equals("GPU Core", StringComparison.OrdinalIgnoreCase));
            // "GPU Core" takes priority; otherwise the hottest GPU sensor across all cards is
            // returned.
            return pick.Name is not null ? pick.Item2 : temps.Max(t => t.Item2);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Encerra a leitura e fecha o acesso ao driver.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            StopLocked();
        }
    }
    private static void StopLocked()
    {
        // Close errors are ignored so that _pc and SensorName are always reset.
        try { _pc?.Close(); } catch { }
        _pc = null;
        SensorName = "";
    }
}
