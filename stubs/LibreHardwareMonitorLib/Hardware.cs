// STAND-IN for LibreHardwareMonitorLib (not served by any registry here). It has only the members
// Fenreria.Core.CpuSensor calls. It has no sensor driver, so an opened Computer lists no hardware
// and CpuSensor.Start() reports false: the temperature test simply does not appear.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    void Update();
}

/// <summary>The machine's hardware as the sensor library sees it; without a driver, none.</summary>
public sealed class Computer
{
    readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}
