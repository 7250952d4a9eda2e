namespace Fenreria.Core;

/// <summary>Um kit pronto da tela Otimizações: nome, para quem é e os ajustes do catálogo que ele liga.</summary>
public sealed record Profile(string Id, string Name, string Description, IReadOnlyList<string> Ids);

/// <summary>
/// The four kits shown on the Tweaks page and used by the first-run wizard, built from the
/// built-in catalog's groups and Recommended flags. Not the same thing as <see cref="UseProfiles"/>.
/// </summary>
public static class Profiles
{
    public static readonly IReadOnlyList<Profile> All = new[]
    {
        new Profile("equilibrado", "Equilibrado",
            "Só o que o app recomenda para qualquer PC: mais fluidez e menos propaganda, sem mudar a aparência do Windows.",
            Ids(t => t.Recommended)),
        new Profile("competitivo", "Competitivo",
            "Todos os ajustes de jogos e desempenho, menos os avançados: mais FPS e resposta, com o Windows mais simples.",
            Ids(t => (t.Group == Catalog.Jogos || t.Group == Catalog.Desempenho) && t.Risk != Risk.Avancado)),
        new Profile("privacidade", "Privacidade",
            "Desliga telemetria, propagandas, sugestões e o rastreamento do que você faz no PC.",
            Ids(t => t.Group == Catalog.Privacidade)),
        new Profile("sem_ia", "Sem IA",
            "Desliga o Copilot, o Recall e a IA do Paint, do Bloco de Notas e do Edge.",
            Ids(t => t.Group == Catalog.IA)),
    };

    static string[] Ids(Func<Tweak, bool> pick) => Catalog.BuiltIn.Where(pick).Select(t => t.Id).ToArray();
}
