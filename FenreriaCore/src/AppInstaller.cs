/*
 * Wraps the winget command line to check for, install and uninstall the packages in a fixed
 * catalog. Every public operation except Available first checks the id with SafeId, then runs
 * winget through Winget, which appends the agreement and non-interactive flags and returns the
 * exit code and text output. Install and Uninstall turn the exit code into an (ok, message) pair
 * with Portuguese text for display, while the other checks only report whether the code was zero.
 * The winget path is resolved once, when the class is first used.
 */
using System.Text.RegularExpressions;

namespace Fenreria.Core;

/// <summary>
/// Instala aplicativos do catálogo do winget.
/// </summary>
public static class AppInstaller
{
    /// <summary>
    /// Each Id here is also the key InstalledPrograms uses for detection, and Detect builds a
    /// dictionary from these Ids, so a duplicate Id would make it throw.
    /// </summary>
    public static readonly IReadOnlyList<StoreApp> Catalog = new[]
    {
        new StoreApp("Valve.Steam", "Steam", "Lojas de jogos", "A maior loja de jogos para PC.", Essential: true),
        new StoreApp("EpicGames.EpicGamesLauncher", "Epic Games", "Lojas de jogos", "Fortnite, Rocket League e jogos grátis semanais."),
        new StoreApp("ElectronicArts.EADesktop", "EA app", "Lojas de jogos", "EA FC, Battlefield, Apex Legends."),
        new StoreApp("Ubisoft.Connect", "Ubisoft Connect", "Lojas de jogos", "Rainbow Six, Assassin's Creed."),
        new StoreApp("GOG.Galaxy", "GOG Galaxy", "Lojas de jogos", "Jogos sem DRM e biblioteca unificada."),
        new StoreApp("Discord.Discord", "Discord", "Comunicação e captura", "Voz e chat para jogar em grupo.", Essential: true),
        new StoreApp("OBSProject.OBSStudio", "OBS Studio", "Comunicação e captura", "Gravação e transmissão ao vivo."),
        new StoreApp("Spotify.Spotify", "Spotify", "Comunicação e captura", "Música."),
        new StoreApp("Guru3D.Afterburner", "MSI Afterburner", "Hardware", "Curva de ventoinha, monitoramento e overclock da placa de vídeo."),
        new StoreApp("REALiX.HWiNFO", "HWiNFO", "Hardware", "Todos os sensores do PC: temperaturas, tensões e ventoinhas."),
        new StoreApp("CPUID.CPU-Z", "CPU-Z", "Hardware", "Detalhes de processador, placa-mãe e memória."),
        new StoreApp("CrystalDewWorld.CrystalDiskInfo", "CrystalDiskInfo", "Hardware", "Saúde de SSDs e HDs."),
        new StoreApp("Microsoft.VCRedist.2015+.x64", "Visual C++ 2015-2022", "Componentes para jogos", "Exigido por quase todo jogo. Resolve erros de DLL ausente.", Essential: true),
        new StoreApp("Microsoft.DirectX", "DirectX (jun. 2010)", "Componentes para jogos", "Bibliotecas antigas do DirectX que jogos mais velhos pedem.", Essential: true),
        new StoreApp("7zip.7zip", "7-Zip", "Utilitários", "Abre e cria .zip, .rar e .7z.", Essential: true),
        new StoreApp("VideoLAN.VLC", "VLC", "Utilitários", "Toca qualquer formato de vídeo."),
        new StoreApp("Notepad++.Notepad++", "Notepad++", "Utilitários", "Editor para arquivos de configuração de jogos."),
        new StoreApp("Microsoft.PowerToys", "PowerToys", "Utilitários", "Ferramentas extras da Microsoft para o Windows."),
        new StoreApp("voidtools.Everything", "Everything", "Utilitários", "Busca de arquivos instantânea."),
        new StoreApp("Google.Chrome", "Google Chrome", "Navegadores", "Navegador do Google."),
        new StoreApp("Mozilla.Firefox", "Firefox", "Navegadores", "Navegador da Mozilla."),
        new StoreApp("Brave.Brave", "Brave", "Navegadores", "Navegador com bloqueio de anúncios."),
    };

    // winget.exe é um alias de execução de app (App Execution Alias), não fica no PATH dos prompts abertos antes da instalação.
    static readonly string Exe = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "WindowsApps", "winget.exe"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe")
        : "winget.exe";

    /// <summary>
    /// Every call through this helper gets both flags, so winget never stops to wait for input;
    /// Available skips the helper and runs the executable directly.
    /// </summary>
    static (int Code, string Output) Winget(string args, int timeoutMs)
        => Proc.Run(Exe, args + " --accept-source-agreements --disable-interactivity", timeoutMs);

    // só ids com caracteres de pacote do winget vão para a linha de comando
    static bool SafeId(string id) => !string.IsNullOrEmpty(id) && Regex.IsMatch(id, @"^[A-Za-z0-9._+\-]+$");

    /// <summary>
    /// Probes with --version under a 15-second limit and treats any nonzero exit code as
    /// unavailable.
    /// </summary>
    public static bool Available => Proc.Run(Exe, "--version", 15000).code == 0;

    /// <summary>Confere se o aplicativo aparece na lista de "instalados" do winget.</summary>
    public static bool IsInstalled(string id) => SafeId(id) && Winget($"list --id \"{id}\" --exact", 60000).Code == 0;

    public static bool Exists(string id)
    {
        // The allowed characters still accept ids such as Microsoft.VCRedist.2015+.x64, but a
        // quote or a space is refused, so an id cannot break out of its quoted argument.
        if (!SafeId(id)) return false;
        // Makes up to three show attempts and sleeps after every failure, including the last, so
        // an unknown id costs three winget runs plus 4.5 seconds before false is returned.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (Winget($"show --id \"{id}\" --exact --source winget", 60000).Code == 0) return true;
            Thread.Sleep(1500);                                    // winget source update/índice ocupado
        }
        return false;
    }

    /// <summary>Instala o aplicativo. Retorna (ok, mensagem).</summary>
    public static (bool Ok, string Message) Install(string id)
    {
        if (!SafeId(id)) return (false, "Id de pacote inválido.");
        // Allows up to 15 minutes, because the package's own installer runs inside this call; the
        // search is limited to the winget source and the exact id.
        var (code, output) = Winget($"install --id \"{id}\" --exact --source winget --silent --accept-package-agreements", 900_000);
        if (code == 0) return (true, "Instalado.");
        if (code == -1978335189) return (true, "Já estava instalado.");            // APPINSTALLER_CLI_ERROR_UPDATE_NOT_APPLICABLE
        // For the failure text, takes the last trimmed line that is longer than three characters
        // and does not start with '-' or '\'. Output ending in "Installer failed" followed by a
        // lone "-" line gives a message ending in "Installer failed"; empty output gives an empty
        // tail.
        var last = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 3 && !l.StartsWith('-') && !l.StartsWith('\\')) ?? "";
        return (false, $"O winget não instalou (código {code}). {last}");
    }

    public static (bool Ok, string Message) Uninstall(string id)
    {
        if (!SafeId(id)) return (false, "Id de pacote inválido.");
        // Waits up to ten minutes; unlike Install, no source is named and the output text is not
        // added to the failure message.
        var (code, _) = Winget($"uninstall --id \"{id}\" --exact --silent", 600_000);
        return code == 0 ? (true, "Desinstalado.") : (false, $"O winget não desinstalou (código {code}).");
    }
}
