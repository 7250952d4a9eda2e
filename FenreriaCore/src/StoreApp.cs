namespace Fenreria.Core;

/// <summary>Aplicativo que o programa instala pelo catálogo do winget (id do Windows Package Manager).</summary>
public sealed record StoreApp(string Id, string Title, string Group, string Description, bool Essential = false);
