namespace Fenreria.Core;

/// <summary>Um programa que abre junto com o Windows.</summary>
public sealed class StartupItem
{
    /// <summary>HKCU (usuário atual, sem admin) ou HKLM (máquina, precisa de admin).</summary>
    public RegHive Hive { get; init; }

    /// <summary>
    /// Name, Command, Source and ApprovedKey are filled by the code that reads the registry; empty
    /// string means not set.
    /// </summary>
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Source { get; init; } = "";
    /// <summary>
    /// An empty value here means no approval key was recorded for this item.
    /// </summary>
    public string ApprovedKey { get; init; } = "";

    /// <summary>Liga na inicialização do Windows.</summary>
    public bool Enabled { get; init; }

    /// <summary>Itens do HKLM: mudar esses precisa do chamador elevado.</summary>
    public bool NeedsAdmin => Hive == RegHive.HKLM;
}
