/*
 * Keeps a fixed catalog of Windows command lines as RepairTool records. A caller picks a record,
 * by Id through Find or straight from Catalog, and hands it to RunAsync. RunAsync starts the
 * record's File from the system folder with Args, hidden, decodes its output with an encoding
 * chosen per tool, and reports every non-empty line. It returns the exit code, or -2 when
 * cancelled. The cmd.exe entries chain steps with "&", so each step runs even when an earlier one
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenreria.Core;

/// <summary>
/// Catálogo fechado de ferramentas do Windows que a página de reparos executa. São todas ferramentas
/// do próprio sistema (limpam cache, reiniciam serviço); nenhuma instala nada.
/// </summary>
public sealed record RepairTool(string Id, string Title, string Description, string When, string File, string Args,
    bool NeedsAdmin, string Duration, bool Reboot = false, bool Unicode = false)
{
    /// <summary>
    /// Joins File and Args and trims the result, so WSReset.exe, whose Args is empty, gives
    /// "WSReset.exe" with no trailing space. RunAsync does not read this property; it passes File
    /// and Args separately.
    /// </summary>
    public string CommandLine => $"{File} {Args}".Trim();
}

public static class Repairs
{
    /// <summary>
    /// RunAsync resolves every File against this folder. The chkdsk entry takes the first two
    /// characters of its root to name the system drive: a root of "C:\" gives the arguments "C:
    /// /scan".
    /// </summary>
    static readonly string Sys32 = Environment.SystemDirectory;
    /// <summary>
    /// Used to build the SoftwareDistribution\Download path that wu_reset deletes.
    /// </summary>
    static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Ferramentas embutidas no Windows que o app executa a pedido. Os caminhos estão entre aspas
    /// porque podem trazer espaço.
    /// </summary>
    public static readonly IReadOnlyList<RepairTool> Catalog =
    [
        new("dns_flush", "Limpar o cache de DNS",
            "Apaga os endereços de sites que o Windows guardou.",
            "Site ou launcher que não abre, ou abre a versão antiga.",
            "ipconfig.exe", "/flushdns", true, "instantâneo"),
        new("dism_check", "Conferir a saúde do Windows",
            "Pergunta ao Windows se a imagem do sistema está marcada como corrompida. Só confere, não altera nada.",
            "Primeiro passo quando o Windows está estranho.",
            "DISM.exe", "/Online /Cleanup-Image /CheckHealth", true, "alguns segundos"),
        new("sfc", "Reparar arquivos do sistema (SFC)",
            "Confere todos os arquivos protegidos do Windows e troca os corrompidos por cópias boas.",
            "Erros de DLL, telas azuis, funções do Windows que pararam.",
            "sfc.exe", "/scannow", true, "5 a 15 minutos", Unicode: true),
        new("dism_restore", "Reparar a imagem do Windows (DISM)",
            "Baixa do Windows Update as partes que estiverem danificadas na imagem do sistema.",
            "Quando o SFC diz que não conseguiu reparar tudo. Rode o SFC de novo depois.",
            "DISM.exe", "/Online /Cleanup-Image /RestoreHealth", true, "5 a 20 minutos"),
        new("chkdsk", "Verificar o disco do sistema",
            "Procura erros no sistema de arquivos com o Windows em uso, sem reiniciar.",
            "Arquivos que somem ou corrompem, travadas ao abrir pastas.",
            "chkdsk.exe", Path.GetPathRoot(Sys32)![..2] + " /scan", true, "1 a 10 minutos"),
        new("wu_reset", "Destravar o Windows Update",
            "Para os serviços de atualização, apaga os downloads incompletos e liga os serviços de novo.",
            "Atualização que fica parada em 0% ou dá erro ao baixar.",
            "cmd.exe", "/c net stop wuauserv & net stop bits & rd /s /q \"" + Path.Combine(WinDir, "SoftwareDistribution", "Download") + "\" & net start bits & net start wuauserv",
            true, "menos de 1 minuto"),
        new("winsock", "Redefinir o Winsock",
            "Volta ao padrão a camada de rede do Windows que programas (VPN, antivírus) costumam alterar.",
            "Internet que conecta mas nada abre, principalmente depois de remover VPN ou antivírus.",
            "netsh.exe", "winsock reset", true, "instantâneo", Reboot: true),
        new("ip_reset", "Redefinir o TCP/IP",
            "Reescreve as configurações de rede do Windows para os valores de fábrica.",
            "Sem internet mesmo com o cabo ou o Wi-Fi conectados.",
            "netsh.exe", "int ip reset", true, "instantâneo", Reboot: true),
        new("explorer_restart", "Reiniciar o Explorador de Arquivos",
            "Fecha e abre de novo a barra de tarefas, o menu Iniciar e as janelas de pastas.",
            "Barra de tarefas travada, ícones sumidos, menu Iniciar que não abre.",
            "cmd.exe", "/c taskkill /f /im explorer.exe & start explorer.exe",
            false, "alguns segundos"),
        new("audio_restart", "Reiniciar o som do Windows",
            "Para e liga de novo os dois serviços de áudio. O som some por alguns segundos e volta.",
            "PC mudo, som que parou do nada, dispositivo de áudio que não aparece.",
            "cmd.exe", "/c net stop AudioEndpointBuilder /y & net start AudioEndpointBuilder & net start Audiosrv",
            true, "alguns segundos"),
        new("store_reset", "Limpar o cache da Microsoft Store",
            "Apaga os arquivos temporários da loja. Os apps instalados e a sua conta continuam como estão. A loja abre sozinha no fim.",
            "Loja que não abre, não baixa ou fica carregando.",
            "WSReset.exe", "", false, "até 1 minuto"),
        new("print_reset", "Destravar a fila da impressora",
            "Para o serviço de impressão, apaga os documentos presos na fila e liga o serviço de novo. O que estava na fila precisa ser enviado outra vez.",
            "Impressora que não imprime e documento que não sai da fila.",
            "cmd.exe", "/c net stop spooler /y & del /q /f \"" + Path.Combine(Sys32, "spool", "PRINTERS", "*.*") + "\" & net start spooler",
            true, "alguns segundos"),
        new("icon_cache", "Refazer o cache de ícones",
            "Fecha o Explorador, apaga o arquivo onde o Windows guarda os ícones e abre de novo. A barra de tarefas some por alguns segundos.",
            "Ícones em branco, trocados ou com a imagem errada.",
            "cmd.exe", "/c taskkill /f /im explorer.exe & del /a /q /f \"%localappdata%\\IconCache.db\" & del /a /q /f \"%localappdata%\\Microsoft\\Windows\\Explorer\\iconcache*\" & start explorer.exe",
            false, "alguns segundos"),
    ];

    /// <summary>
    /// Registers the legacy code pages, which .NET does not load by default, so the OEM page picked
    /// in RunAsync (850 on a pt-BR system) can be loaded instead of throwing and falling back to
    /// UTF-8.
    /// </summary>
    static Repairs() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Returns null for an unknown id. The ids in Catalog are distinct, so the first match is the
    /// only one.
    /// </summary>
    public static RepairTool Find(string id) => Catalog.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Executa, captura a saída linha a linha (sem NUL e sem espaços nas pontas) e devolve o código de saída.
    /// As linhas são reportadas na thread em que o processo as entrega.
    /// </summary>
    public static async Task<int> RunAsync(RepairTool tool, IProgress<string> output, CancellationToken ct)
    {
        Encoding enc;
        // sfc writes UTF-16 and is flagged Unicode; the other console tools write in the culture's
        // OEM code page. If that page cannot be loaded, UTF-8 is used.
        try { enc = tool.Unicode ? Encoding.Unicode : Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { enc = Encoding.UTF8; }
        // UseShellExecute must be false for the redirection below. The quoted paths inside the
        // cmd.exe Args keep folders with spaces intact.
        var psi = new ProcessStartInfo(Path.Combine(Sys32, tool.File), tool.Args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = enc, StandardErrorEncoding = enc,
        };
        // Removes NUL characters, which garbled UTF-16 output leaves behind, and trims. It drops
        // lines that end up empty, and also the null Data that marks the end of a stream. output
        // may be null.
        void Line(string? s) { if ((s = s?.Replace("\0", "").Trim()) is { Length: > 0 }) output?.Report(s); }
        using var p = new Process { StartInfo = psi };
        // stdout and stderr go to the same sink in arrival order, on thread-pool threads.
        p.OutputDataReceived += (_, e) => Line(e.Data);
        p.ErrorDataReceived += (_, e) => Line(e.Data);
        // Handlers are attached before Start, and the asynchronous reads can only begin after it.
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            // Waits for the process to exit; a cancelled ct throws OperationCanceledException.
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) also ends child processes, such as the net and taskkill commands that
            // cmd.exe has started. Errors, for example from a process that has already exited, are
            // ignored.
            try { p.Kill(true); } catch { }
            return -2; // cancelado
        }
        return p.ExitCode;
    }
}
