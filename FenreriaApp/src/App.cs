namespace Fenreria.App;

// Contrato das páginas do app: cada página pode reagir quando o usuário a abre.
public interface IPage
{
    void OnShow();
}

// Quais peças mostrar no overlay.
[Flags]
public enum OverlayItem
{
    Fps = 1,
    Frametime = 2,
    Low1 = 4,
    Graph = 8,
    Cpu = 16,
    Gpu = 32,
    GpuTemp = 64,
    Vram = 128,
    Ram = 256,
    Clock = 512,
    CpuTemp = 1024,
}

// Como o overlay aparece.
public enum OverlayLook
{
    Flat,
    Glass,
    Neon,
}
