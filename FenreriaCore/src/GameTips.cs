/*
 * Maps a game's name to a fixed, ordered list of video settings, each with a reason. For walks the
 * read-only Data table from top to bottom and returns the tips of the first row whose marks appear
 * in the name, or an empty list when none do. Nothing is measured or stored, so the same name
 * always gives the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenreria.Core;

/// <summary>
/// Configurações de vídeo que mais ajudam a acompanhar o jogo, na ordem de importância, com o motivo.
/// É orientação fixa por jogo, não medição.
/// </summary>
public static class GameTips
{
    /// <summary>
    /// Each mark is searched for as a case-insensitive substring of gameName, so gameName must not
    /// be null, and an empty name matches nothing and yields the empty list. Partial and decorated
    /// names still match: "Call of Duty: Warzone" hits the "Call of Duty" mark, and "cs2.exe" hits
    /// "CS2" because the comparison is OrdinalIgnoreCase.
    /// </summary>
    public static IReadOnlyList<GameTip> For(string gameName)
    {
        // Rows are tried in table order and the first hit returns at once, so a name that contains
        // marks from two rows gets the earlier row's tips, and moving a row changes which list
        // wins. The array held in Data is returned as is, so every caller receives the same
        // instance.
        foreach (var (marks, tips) in Data)
            if (marks.Any(m => gameName.Contains(m, StringComparison.OrdinalIgnoreCase)))
                return tips;
        // Array.Empty is a shared zero-length array, so callers can always enumerate the result
        // without checking for null.
        return Array.Empty<GameTip>();
    }

    /// <summary>
    /// Each row pairs one or more marks, which are alternate spellings of one game such as "Grand
    /// Theft Auto V", "GTA V" and "GTAV", with that game's tips in order of importance, most
    /// important first. Each GameTip is built from three strings that read as the setting, the
    /// suggested value and the reason. Adding a game only needs a new row, and because the first
    /// match wins, a row with a more specific mark has to sit above any row whose mark its names
    /// also contain.
    /// </summary>
    static readonly (string[] marks, GameTip[] tips)[] Data =
    {
        (new[] { "PUBG" }, new[] {
            new GameTip("Modo de exibição", "Tela cheia", "Menor atraso de entrada que janela sem bordas."),
            new GameTip("Escala de renderização", "100", "Abaixo disso a imagem embaça e fica mais difícil ver inimigos longe."),
            new GameTip("Anti-aliasing e Texturas", "Médio ou Alto, conforme a VRAM", "Afetam nitidez, não a jogabilidade. Com 8 GB de VRAM, Alto cabe."),
            new GameTip("Sombras, Efeitos, Folhagem e Pós-processamento", "Muito baixo", "Tiram quadros e escondem inimigos no mato e na fumaça."),
            new GameTip("Distância de visão", "Baixo", "Só muda objetos do cenário; jogadores aparecem na mesma distância."),
            new GameTip("V-Sync e Desfoque de movimento", "Desligado", "V-Sync adiciona atraso; o desfoque atrapalha a mira."),
        }),
        (new[] { "Counter-Strike 2", "CS2" }, new[] {
            new GameTip("Modo de exibição", "Tela cheia", "Menor atraso de entrada."),
            new GameTip("NVIDIA Reflex", "Ativado + Boost", "Reduz a latência do sistema. Vale mais que a fila de 1 quadro do driver."),
            new GameTip("Sombras globais", "Alto", "Único item gráfico que dá vantagem: mostra a sombra do inimigo antes dele aparecer."),
            new GameTip("Detalhe de modelos, texturas e shaders", "Baixo", "Mais quadros sem perder informação."),
            new GameTip("Anti-aliasing (MSAA)", "2x ou 4x", "Abaixo disso as bordas tremem e atrapalham em distância."),
            new GameTip("V-Sync", "Desligado", "Adiciona atraso."),
        }),
        (new[] { "VALORANT" }, new[] {
            new GameTip("Modo de exibição", "Tela cheia", "Menor atraso de entrada."),
            new GameTip("NVIDIA Reflex", "Ativado + Boost", "Reduz a latência do sistema."),
            new GameTip("Qualidade de material, textura, detalhe e interface", "Baixo", "O jogo depende mais do processador; isso libera quadros."),
            new GameTip("Limitar FPS", "Desligado em partida", "O jogo roda melhor com o processador livre. Limite só no menu, para não esquentar."),
            new GameTip("V-Sync", "Desligado", "Adiciona atraso."),
        }),
        (new[] { "Fortnite" }, new[] {
            new GameTip("Modo de renderização", "Performance (ou DirectX 12 em placa RTX)", "O modo Performance é o que mais dá quadros em PC modesto."),
            new GameTip("Distância de visão", "Épico ou Alto", "Mostra construções e jogadores de longe, com custo baixo."),
            new GameTip("Sombras, Reflexos e Efeitos", "Desligado ou Baixo", "Maior custo de quadros, sem vantagem."),
            new GameTip("NVIDIA Reflex", "Ativado + Boost", "Reduz a latência do sistema."),
            new GameTip("V-Sync e Desfoque de movimento", "Desligado", "V-Sync adiciona atraso; o desfoque atrapalha a mira."),
        }),
        (new[] { "League of Legends" }, new[] {
            new GameTip("Modo de janela", "Tela cheia", "Menor atraso de entrada."),
            new GameTip("Sombras", "Desligado", "É o item que mais custa quadros em luta de equipe."),
            new GameTip("Qualidade de personagem e de efeitos", "Médio", "Mantém as habilidades legíveis."),
            new GameTip("Limite de quadros", "Igual ou acima da taxa do monitor", "Sem limite, o processador esquenta sem ganho visível."),
            new GameTip("Aguardar sincronização vertical", "Desligado", "Adiciona atraso."),
        }),
        (new[] { "Call of Duty", "Warzone" }, new[] {
            new GameTip("Modo de exibição", "Tela cheia exclusiva", "Menor atraso de entrada."),
            new GameTip("NVIDIA Reflex", "Ativado + Boost", "Reduz a latência do sistema."),
            new GameTip("Escala de VRAM", "70 a 80%", "No máximo o jogo passa da VRAM e trava ao virar a câmera."),
            new GameTip("Resolução de textura", "Normal ou Baixa com 8 GB de VRAM", "Evita estouro de memória de vídeo."),
            new GameTip("Sombras, Oclusão de ambiente e Reflexos", "Baixo ou desligado", "Maior custo de quadros."),
            new GameTip("Streaming de texturas sob demanda", "Desligado ou Mínimo", "Usa a internet durante a partida e pode causar travadas."),
        }),
        (new[] { "Apex Legends" }, new[] {
            new GameTip("Modo de exibição", "Tela cheia", "Menor atraso de entrada."),
            new GameTip("NVIDIA Reflex", "Ativado + Boost", "Reduz a latência do sistema."),
            new GameTip("Orçamento de streaming de textura", "Conforme a VRAM, um nível abaixo do máximo", "No limite da VRAM o jogo trava."),
            new GameTip("Sombras, Oclusão de ambiente e Iluminação volumétrica", "Desligado ou Baixo", "Maior custo de quadros."),
            new GameTip("Detalhe de modelo", "Alto", "Custo baixo e ajuda a ver inimigos longe."),
            new GameTip("V-Sync", "Desativado", "Adiciona atraso."),
        }),
        (new[] { "Grand Theft Auto V", "GTA V", "GTAV" }, new[] {
            new GameTip("Qualidade da grama", "Normal", "É o item mais pesado do jogo; acima disso custa muitos quadros no campo."),
            new GameTip("MSAA", "Desligado, com FXAA ligado", "MSAA custa muito; FXAA suaviza quase de graça."),
            new GameTip("Sombras suaves e Qualidade das sombras", "Suave / Alto", "Acima disso o custo sobe sem diferença visível em movimento."),
            new GameTip("Escala de distância estendida (Avançado)", "Baixa", "Pesa muito no processador."),
            new GameTip("V-Sync", "Desligado", "Use o limite de quadros do driver se a tela rasgar."),
        }),
    };
}
