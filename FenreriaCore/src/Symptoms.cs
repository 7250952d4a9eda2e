/*
 * Lists the problems the user can pick and links each one to repair tools by id. A Symptom keeps
 * its repairs as ids in Steps, and Tools resolves them through Repairs.Find each time it is read,
 * dropping any result that is not a RepairTool, null included. An unknown id therefore disappears
 * instead of failing. Reboot and NeedsAdmin are worked out again from those tools on each access,
 * so they only follow the ids that resolve.
 */
namespace Fenreria.Core;

/// <summary>Um sintoma que o usuário reconhece, com os consertos que o resolvem.</summary>
public sealed record Symptom(string Id, string Title, string Text, string Glyph, string[] Steps,
                             string Duration, string IfNot)
{
    /// <summary>Consertos conhecidos entre os passos.</summary>
    public IEnumerable<RepairTool> Tools => Steps.Select(Repairs.Find).OfType<RepairTool>();

    /// <summary>Algum conserto pede reinício.</summary>
    public bool Reboot => Tools.Any(t => t.Reboot);

    /// <summary>Algum conserto precisa de Administrador.</summary>
    public bool NeedsAdmin => Tools.Any(t => t.NeedsAdmin);
}

/// <summary>Lista de sintomas mostrada ao usuário.</summary>
public static class Symptoms
{
    /// <summary>
    /// Each entry gives, in order: id, title, what the fix does, glyph, repair ids, time text, and
    /// the advice for when the fix does not help. The repair ids must match Repairs ids exactly,
    /// because a misspelled one silently leaves that repair out of Tools, Reboot and NeedsAdmin.
    /// For example, "net" only asks for a reboot if one of its three repairs resolves with Reboot
    /// set.
    /// </summary>
    public static readonly IReadOnlyList<Symptom> All =
    [
        new("net", "Sem internet ou sites não abrem",
            "Limpa os endereços guardados e volta a rede do Windows ao padrão.", "\uE774",
            ["dns_flush", "winsock", "ip_reset"], "menos de 1 minuto",
            "Reinicie o roteador. Se outros aparelhos da casa também estão sem internet, o problema é do provedor."),
        new("windows", "Windows com erros, travando ou tela azul",
            "Conserta os arquivos do próprio Windows que estiverem danificados.", "\uE7BA",
            ["dism_restore", "sfc"], "10 a 35 minutos",
            "Veja o Check-up: memória, disco e temperatura também causam tela azul."),
        new("update", "Windows Update travado ou com erro",
            "Apaga os downloads incompletos e liga a atualização de novo.", "\uE895",
            ["wu_reset"], "menos de 1 minuto",
            "Rode \"Windows com erros\" e tente atualizar outra vez."),
        new("sound", "PC sem som",
            "Reinicia o som do Windows.", "\uE767",
            ["audio_restart"], "alguns segundos",
            "Confira se a saída de som certa está escolhida no ícone de volume e se o cabo está no lugar."),
        new("store", "Microsoft Store não abre ou não baixa",
            "Limpa os arquivos temporários da loja.", "\uE719",
            ["store_reset"], "até 1 minuto",
            "Confira a data e a hora do PC: com o relógio errado a loja não conecta."),
        new("taskbar", "Barra de tarefas ou menu Iniciar travados",
            "Fecha e abre de novo a barra, o menu e as pastas.", "\uE90E",
            ["explorer_restart"], "alguns segundos",
            "Reinicie o PC. Se voltar sempre, rode \"Windows com erros\"."),
        new("printer", "Impressora não imprime",
            "Apaga os documentos presos na fila e reinicia a impressão.", "\uE749",
            ["print_reset"], "alguns segundos",
            "Desligue a impressora por 10 segundos e ligue de novo. Confira o cabo ou o Wi-Fi dela."),
        new("disk", "Arquivos somem ou pastas demoram a abrir",
            "Procura erros no disco do sistema, sem reiniciar.", "\uEDA2",
            ["chkdsk"], "1 a 10 minutos",
            "Veja a saúde do disco no Check-up e faça cópia dos arquivos importantes."),
        new("icons", "Ícones em branco ou trocados",
            "Refaz o arquivo onde o Windows guarda os ícones.", "\uE8B9",
            ["icon_cache"], "alguns segundos",
            "Reinicie o PC."),
    ];
}
