using System.Text;

namespace Fenreria.Core;

/// <summary>Um app do catálogo, e o que ele é de fato na loja.</summary>
/// <param name="Package">Nome do pacote (ex.: Microsoft.BingNews).</param>
/// <param name="Title">O que aparece no menu Iniciar.</param>
/// <param name="Description">O que acontece se você remover.</param>
/// <param name="Recommended">Marcado por padrão na lista.</param>
public sealed record BloatApp(string Package, string Title, string Description, bool Recommended);

/// <summary>Instalação de um app na máquina, com o caminho onde o Windows guarda a receita de cada um.</summary>
/// <param name="Name">Nome do pacote.</param>
/// <param name="FullName">Nome completo com versão e arquitetura.</param>
/// <param name="Location">Pasta onde o app está instalado.</param>
public sealed record InstalledAppx(string Name, string FullName, string Location)
{
    /// <summary>Receita que o Windows usa para registrar o app de novo.</summary>
    public string Manifest => Path.Combine(Location, "AppxManifest.xml");
}

/// <summary>O que guardamos de cada app para poder restaurá-lo depois.</summary>
public sealed class AppxSnap
{
    /// <summary>Nome do pacote.</summary>
    public string Name { get; set; } = "";
    /// <summary>Nome completo com versão.</summary>
    public string FullName { get; set; } = "";
    /// <summary>Caminho da receita usada para registrar o app de novo.</summary>
    public string Manifest { get; set; } = "";
}

/// <summary>Retirada de programas que vêm com o Windows e a Microsoft Store.</summary>
public static class Debloat
{
    /// <summary>
    /// The default timeout of 120000 ms is two minutes per PowerShell call.
    /// </summary>
    private static (int Code, string Output) Ps(string script, int timeoutMs = 120000)
    {
        // EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. Passing the
        // script this way avoids quoting it on the command line. Silencing progress keeps progress
        // bars out of the captured output.
        string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ProgressPreference='SilentlyContinue'; " + script));
        return Proc.Run("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc, timeoutMs);
    }

    /// <summary>O que está instalado para o usuário de agora.</summary>
    public static List<InstalledAppx> Installed()
    {
        var (code, json) = Ps("@(Get-AppxPackage | Select-Object Name,PackageFullName,InstallLocation) | ConvertTo-Json -Compress");
        var list = new List<InstalledAppx>();
        // A failed PowerShell run returns the same empty list as a machine with no apps, so
        // callers cannot tell the two apart.
        if (code != 0) return list;
        // Only the text from the first '[' to the last ']' is parsed, so anything PowerShell
        // prints around the JSON is dropped. With no bracket pair the result is an empty list.
        var start = json.IndexOf('['); var end = json.LastIndexOf(']');
        if (start < 0 || end <= start) return list;
        // Any parse error is swallowed and the method returns what it has, usually an empty list.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json[start..(end + 1)]);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // A missing, null or non-string property reads as "". Entries without a Name are
                // skipped.
                string Get(string n) => el.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
                if (Get("Name").Length > 0)
                    list.Add(new InstalledAppx(Get("Name"), Get("PackageFullName"), Get("InstallLocation")));
            }
        }
        catch { }
        return list;
    }

    /// <summary>Catálogo de apps que vêm com o Windows e podem ser removidos.</summary>
    public static readonly IReadOnlyList<BloatApp> Catalog = new[]
    {
        new BloatApp("Microsoft.BingNews", "Notícias", "Feed de notícias da Microsoft.", true),
        new BloatApp("Microsoft.BingSearch", "Pesquisa do Bing", "Atalho de pesquisa na web do Bing.", true),
        new BloatApp("Microsoft.GetHelp", "Obter Ajuda", "Assistente de suporte da Microsoft.", true),
        new BloatApp("Microsoft.Getstarted", "Dicas", "Tutoriais de apresentação do Windows.", true),
        new BloatApp("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", "Jogos de paciência com anúncios.", true),
        new BloatApp("Microsoft.WindowsFeedbackHub", "Hub de Feedback", "Envio de opiniões para a Microsoft.", true),
        new BloatApp("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (atalho)", "Vitrine do Microsoft 365. Não é o Word nem o Excel instalados.", true),
        new BloatApp("Clipchamp.Clipchamp", "Clipchamp", "Editor de vídeo online da Microsoft.", true),
        new BloatApp("Microsoft.PowerAutomateDesktop", "Power Automate", "Automação de tarefas voltada a empresas.", true),
        new BloatApp("Microsoft.Windows.DevHome", "Dev Home", "Painel para desenvolvedores.", true),
        new BloatApp("Microsoft.OutlookForWindows", "Novo Outlook", "Cliente de e-mail novo da Microsoft. Mantenha se você usa.", true),
        new BloatApp("MSTeams", "Microsoft Teams", "Chat e reuniões. Mantenha se você usa no trabalho ou na escola.", true),
        new BloatApp("Microsoft.Copilot", "Copilot", "Assistente de IA da Microsoft.", true),
        new BloatApp("Microsoft.549981C3F5F10", "Cortana", "Assistente de voz antigo, já descontinuado.", true),
        new BloatApp("Microsoft.People", "Pessoas", "Agenda de contatos.", true),
        new BloatApp("Microsoft.WindowsMaps", "Mapas", "App de mapas, já descontinuado.", true),
        new BloatApp("Microsoft.ZuneVideo", "Filmes e TV", "Player e loja de filmes.", true),
        new BloatApp("Microsoft.MixedReality.Portal", "Portal de Realidade Misturada", "Para óculos de realidade virtual da linha Windows Mixed Reality.", true),
        new BloatApp("Microsoft.Todos", "Microsoft To Do", "Lista de tarefas. Mantenha se você usa.", false),
        new BloatApp("Microsoft.BingWeather", "Clima", "Previsão do tempo.", false),
        new BloatApp("Microsoft.MicrosoftStickyNotes", "Notas Autoadesivas", "Lembretes na área de trabalho.", false),
        new BloatApp("Microsoft.WindowsSoundRecorder", "Gravador de Som", "Gravador de voz simples.", false),
        new BloatApp("Microsoft.WindowsAlarms", "Relógio", "Alarmes, cronômetro e sessões de foco.", false),
        new BloatApp("Microsoft.WindowsCamera", "Câmera", "App da webcam. Outros programas continuam usando a câmera normalmente.", false),
        new BloatApp("Microsoft.YourPhone", "Vincular ao Celular", "Mostra notificações e fotos do celular no PC.", false),
        new BloatApp("Microsoft.ZuneMusic", "Media Player", "Player de música e vídeo do Windows.", false),
        new BloatApp("MicrosoftCorporationII.QuickAssist", "Assistência Rápida", "Acesso remoto para dar ou receber ajuda.", false),
        new BloatApp("MicrosoftWindows.CrossDevice", "Experiências entre dispositivos", "Integração do Explorer com o celular.", false),
    };

    /// <summary>Apps do catálogo que estão instalados de fato nesta máquina.</summary>
    public static List<(BloatApp App, InstalledAppx Installed, bool HasManifest)> Present()
    {
        var inst = Installed();
        var list = new List<(BloatApp, InstalledAppx, bool)>();
        foreach (var app in Catalog)
        {
            // The match ignores case and takes only the first install with that name. Results
            // follow Catalog order, not install order.
            var hit = inst.FirstOrDefault(i => i.Name.Equals(app.Package, StringComparison.OrdinalIgnoreCase));
            // HasManifest reflects the moment of listing. Restore checks the file again before
            // using it.
            if (hit != null) list.Add((app, hit, File.Exists(hit.Manifest)));
        }
        return list;
    }

    /// <summary>Tira um app. O Windows recusa apps que o sistema bloqueia, e é melhor deixar ele dizer isso.</summary>
    public static (bool Ok, string Msg) Remove(InstalledAppx app)
    {
        // Doubling each single quote keeps a quote in the name from closing the PowerShell
        // literal. -ErrorAction Stop turns a refusal into a terminating error, so it shows up as
        // the nonzero exit code checked below.
        var (code, output) = Ps("Remove-AppxPackage -Package '" + app.FullName.Replace("'", "''") + "' -ErrorAction Stop");
        if (code != 0) return (false, "O Windows não removeu o app: " + Short(output));
        return (true, "Removido.");
    }

    /// <summary>Volta um app usando a receita que o Windows guardou na instalação.</summary>
    public static (bool Ok, string Msg) Restore(AppxSnap snap)
    {
        // Without the manifest file there is nothing to re-register, so PowerShell is not started
        // at all.
        if (!File.Exists(snap.Manifest))
            return (false, "O Windows não guardou a cópia de " + snap.Name + ". Reinstale pela Microsoft Store.");
        // -Register reuses the files already in the install folder instead of downloading the app.
        // The folder must still exist.
        var (code, output) = Ps("Add-AppxPackage -Register '" + snap.Manifest.Replace("'", "''") +
            "' -DisableDevelopmentMode -ErrorAction Stop");
        if (code != 0) return (false, "O Windows não restaurou o app: " + Short(output));
        return (true, "Restaurado.");
    }

    private static string Short(string s)
    {
        // Line breaks are flattened so the Windows error fits on one message line.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // Output is capped at 240 characters. For example, a 500-character error shows its first
        // 240 followed by "…".
        return s.Length > 240 ? s[..240] + "…" : s;
    }
}
