namespace Fenreria.Core;

/// <summary>Peça de hardware detectada.</summary>
public record PartInfo(string Kind, string Model, string Detail, string Brand = "", string Variant = "",
    string Mark = "", string Extra = "");
