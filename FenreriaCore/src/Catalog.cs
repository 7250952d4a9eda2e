/*
 * Holds the program's list of Windows adjustments as data rows. Each Tweak carries its Portuguese
 * display text, a recommended flag, a risk level, a reboot flag and an ordered list of operations:
 * registry writes built by D and S, service changes as SvcOp, and a power plan as PowerOp. All
 * returns either the embedded BuiltIn list or a list read from a JSON file by LoadOverride, which
 * swaps it in only after every check passes. Find and any other caller of All read the same static
 * field, so which list they see depends on whether LoadOverride has succeeded before them. The
 * Microsoft.Win32 import supplies RegistryValueKind, which D and S use to tag each value as DWORD
 * or string.
 */
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// Every member is static, so the catalog is shared by the whole process and needs no instance.
/// BuiltIn is filled by a static initializer that runs every T, D and S call and builds each
/// operation object when the type is first used. An exception thrown while building any row would
/// surface as a type initialization failure on that first access, not at the row itself. The const
/// fields, such as the group labels and key paths, are compile-time values, so the row expressions
/// can use them regardless of declaration order.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// IA holds a display label with spaces, while the other constants match their own names.
    /// Tweaks are grouped by comparing these strings, not the constant names.
    /// </summary>
    public const string Jogos = "Jogos", Desempenho = "Desempenho", Privacidade = "Privacidade",
        IA = "IA do Windows", Interface = "Interface";
    /// <summary>
    /// This array sets the order in which the groups are listed. The group strings are shown to the
    /// user in Portuguese and are also what each tweak's Group must equal exactly.
    /// </summary>
    public static readonly string[] Groups = { Jogos, Desempenho, Privacidade, IA, Interface };

    /// <summary>
    /// These short aliases keep each catalog row on one line. CU writes under the current user, and
    /// LM writes under the whole machine.
    /// </summary>
    const RegHive CU = RegHive.HKCU, LM = RegHive.HKLM;
    /// <summary>
    /// Subkey path shared by the Privacidade rows for Start suggestions, silently installed apps,
    /// tips, lock screen tips and Settings suggestions. Every row that uses it pairs it with CU, so
    /// these values are written per user. The path has no hive prefix and no leading backslash
    /// because the hive comes separately from each RegOp's first argument. Changing this one string
    /// moves every value name that uses it at once.
    /// </summary>
    const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// The most reused path in the catalog, always paired with CU. It is shared by Explorer and
    /// taskbar rows such as file extensions, hidden files, compact mode, shaking, Snap suggestions,
    /// the Task View and Copilot buttons, the clock seconds and app launch tracking. The end_task
    /// row writes under a subkey of this path but spells the full path out instead of building it
    /// from Adv, so editing this constant does not move that row.
    /// </summary>
    const string Adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    /// <summary>
    /// Always paired with LM, so writing under it needs rights to the whole machine. The
    /// system_responsiveness and network_throttling rows use it as is, and mmcss_games appends a
    /// child path that starts with a backslash, because this constant has no trailing separator.
    /// Its uppercase SOFTWARE differs from the Software spelling in the CU rows. Registry key names
    /// are not case-sensitive, so the casing does not change which key is opened.
    /// </summary>
    const string MmProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    const string PolWin = @"SOFTWARE\Policies\Microsoft\Windows";

    /// <summary>
    /// Builds a DWORD operation with the value to write when the tweak is turned on and the value
    /// to restore when it is turned off. A null off means the revert has no value to write back for
    /// that entry, which is how the policy keys that have no default are described here.
    /// </summary>
    static RegOp D(RegHive h, string path, string name, int on, int? off) =>
        new(h, path, name, RegistryValueKind.DWord, on, off);

    /// <summary>
    /// This is the REG_SZ counterpart of D. Here off is a plain string, and null again means there
    /// is no value to restore.
    /// </summary>
    static RegOp S(RegHive h, string path, string name, string on, string off) =>
        new(h, path, name, RegistryValueKind.String, on, off);

    /// <summary>
    /// Maps the positional arguments onto a Tweak in the same order as the parameters. Extra flags
    /// such as DesktopOnly and MinBuild are not parameters, so entries add them afterwards with a
    /// with expression.
    /// </summary>
    static Tweak T(string id, string group, string title, string summary, string gain, string cost,
        bool rec, Risk risk, bool reboot, params Op[] ops) => new()
    {
        Id = id, Group = group, Title = title, Summary = summary, Gain = gain, Cost = cost,
        Recommended = rec, Risk = risk, Reboot = reboot, Ops = ops
    };

    /// <summary>
    /// Each entry lists its operations in the order they appear in the row. The id is the key that
    /// Find and the uniqueness check in LoadOverride rely on, so renaming an id counts as a
    /// different tweak.
    /// </summary>
    public static readonly IReadOnlyList<Tweak> BuiltIn = new[]
    {
        // ---------- JOGOS ----------
        T("game_mode", Jogos, "Modo de Jogo do Windows",
            "Deixa o Windows priorizar o jogo e segurar atualizações e notificações enquanto você joga.",
            "Menos interrupções do Windows Update e de tarefas de fundo durante a partida.",
            "Nada relevante. É o padrão recomendado pela Microsoft.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0),
            D(CU, @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1, 0)),

        T("game_dvr_off", Jogos, "Desligar a gravação em segundo plano da Xbox Game Bar",
            "Para a captura contínua que o Windows faz por baixo dos panos em jogos.",
            "Libera CPU, GPU e disco que eram usados para gravar o tempo todo.",
            "O atalho Win+Alt+G (gravar os últimos segundos) deixa de funcionar. Quem grava por OBS, NVIDIA App ou Adrenalin não perde nada.",
            true, Risk.Seguro, false,
            D(CU, @"System\GameConfigStore", "GameDVR_Enabled", 0, 1),
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, 1)),

        T("hags", Jogos, "Agendamento de GPU acelerado por hardware",
            "A placa de vídeo passa a organizar a própria fila de quadros.",
            "Menor latência e requisito para o Frame Generation do DLSS 3/4 e do FSR.",
            "Em placas antigas (GTX 900 ou anteriores) pode não fazer diferença. Se notar travadas em algum jogo, desligue.",
            true, Risk.Seguro, true,
            D(LM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1)),

        T("mmcss_games", Jogos, "Prioridade alta para jogos no agendador multimídia",
            "Ajusta o perfil \"Games\" do Windows para dar mais prioridade de CPU e GPU ao jogo.",
            "Jogo com preferência sobre programas de fundo: menos quedas bruscas de FPS.",
            "Programas pesados abertos junto com o jogo podem ficar mais lentos.",
            true, Risk.Seguro, true,
            D(LM, MmProfile + @"\Tasks\Games", "GPU Priority", 8, 8),
            D(LM, MmProfile + @"\Tasks\Games", "Priority", 6, 2),
            S(LM, MmProfile + @"\Tasks\Games", "Scheduling Category", "High", "Medium"),
            S(LM, MmProfile + @"\Tasks\Games", "SFIO Priority", "High", "Normal")),

        T("system_responsiveness", Jogos, "Menos CPU reservada para tarefas de fundo",
            "Reduz de 20% para 10% a fatia de processador que o Windows guarda para tarefas de baixa prioridade.",
            "Mais processador disponível para o jogo e para o áudio.",
            "Tarefas de fundo (downloads, antivírus) rodam um pouco mais devagar enquanto há multimídia aberta.",
            true, Risk.Seguro, true,
            D(LM, MmProfile, "SystemResponsiveness", 10, 20)),

        T("network_throttling", Jogos, "Sem limite de pacotes de rede durante multimídia",
            "Remove o limitador que o Windows aplica ao tráfego de rede quando há áudio ou vídeo tocando.",
            "Evita picos de ping quando o jogo e o Discord disputam a rede.",
            "Em PCs muito fracos, a rede pode tirar um pouco de CPU do áudio.",
            true, Risk.Seguro, true,
            D(LM, MmProfile, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), 10)),

        T("mouse_accel", Jogos, "Mouse sem aceleração (mira 1:1)",
            "Desliga a opção \"Aprimorar precisão do ponteiro\".",
            "O cursor anda sempre a mesma distância para o mesmo movimento da mão. Essencial para treinar mira.",
            "Quem está acostumado com a aceleração vai estranhar nos primeiros dias.",
            true, Risk.Seguro, false,
            S(CU, @"Control Panel\Mouse", "MouseSpeed", "0", "1"),
            S(CU, @"Control Panel\Mouse", "MouseThreshold1", "0", "6"),
            S(CU, @"Control Panel\Mouse", "MouseThreshold2", "0", "10")),

        T("sticky_keys", Jogos, "Sem atalhos de acessibilidade no meio do jogo",
            "Apertar Shift 5 vezes ou segurar Shift não abre mais janelas de Teclas de Aderência e de Filtro.",
            "Acaba com o jogo minimizando sozinho quando você aperta Shift várias vezes.",
            "Quem usa esses recursos de acessibilidade precisa ligá-los pelas Configurações.",
            true, Risk.Seguro, false,
            S(CU, @"Control Panel\Accessibility\StickyKeys", "Flags", "506", "510") with { AlsoOn = new[] { "0" } },
            S(CU, @"Control Panel\Accessibility\ToggleKeys", "Flags", "58", "62") with { AlsoOn = new[] { "0" } },
            S(CU, @"Control Panel\Accessibility\Keyboard Response", "Flags", "122", "126") with { AlsoOn = new[] { "0" } }),

        T("lang_hotkey", Jogos, "Alt+Shift não troca o idioma do teclado",
            "Desliga os atalhos Alt+Shift e Ctrl+Shift de troca de idioma e layout.",
            "O teclado não muda de layout sozinho no meio da partida.",
            "Quem usa dois idiomas troca pelo Win+Espaço.",
            true, Risk.Seguro, false,
            S(CU, @"Keyboard Layout\Toggle", "Hotkey", "3", null),
            S(CU, @"Keyboard Layout\Toggle", "Language Hotkey", "3", null),
            S(CU, @"Keyboard Layout\Toggle", "Layout Hotkey", "3", null)),

        T("narrator_hotkey", Jogos, "Sem atalho do Narrador (Ctrl+Win+Enter)",
            "O Narrador deixa de abrir por atalho de teclado.",
            "Evita o leitor de tela abrindo por engano durante o jogo.",
            "O Narrador continua disponível pelas Configurações.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Narrator\NoRoam", "WinEnterLaunchEnabled", 0, 1)),

        T("dynamic_lighting", Jogos, "Desligar a Iluminação Dinâmica do Windows",
            "O Windows para de controlar o RGB dos periféricos.",
            "Evita conflito com iCUE, Armoury Crate, G HUB e similares, e um processo a menos em segundo plano.",
            "Se você controla o RGB pelas Configurações do Windows, ele para de funcionar.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Lighting", "AmbientLightingEnabled", 0, 1)),

        T("gamebar_controller", Jogos, "Game Bar não abre pelo botão do controle",
            "O botão Xbox do controle deixa de abrir a Xbox Game Bar por cima do jogo.",
            "Fim da Game Bar abrindo sem querer no meio da partida.",
            "Para abrir a Game Bar, use Win+G.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", 0, 1)),

        T("key_repeat", Jogos, "Repetição de tecla mais rápida",
            "Diminui a espera antes de uma tecla segurada começar a repetir e usa a repetição máxima.",
            "Movimentos e comandos repetidos respondem antes.",
            "Ao digitar, segurar uma tecla repete mais cedo. Vale depois de sair e entrar na conta.",
            false, Risk.Seguro, false,
            S(CU, @"Control Panel\Keyboard", "KeyboardDelay", "0", "1"),
            S(CU, @"Control Panel\Keyboard", "KeyboardSpeed", "31", "31")),

        // ---------- DESEMPENHO ----------
        T("power_plan", Desempenho, "Plano de energia de desempenho máximo",
            "Cria e ativa o plano \"OverFPS\", baseado no Desempenho Máximo do Windows.",
            "Processador sempre pronto: sem núcleos estacionados e sem atraso para subir a frequência.",
            "Mais consumo de energia e calor. Não use em notebook na bateria.",
            true, Risk.Seguro, false,
            new PowerOp()) with { DesktopOnly = true },

        T("power_throttling_off", Desempenho, "Desligar a limitação de energia de programas em segundo plano",
            "O Windows deixa de reduzir a velocidade de programas que estão atrás do jogo (Power Throttling).",
            "Discord, OBS e navegador em segundo plano não engasgam enquanto você joga.",
            "Programas de fundo gastam mais energia. Em notebook, a bateria dura menos.",
            false, Risk.Moderado, true,
            D(LM, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, null)) with { DesktopOnly = true },

        T("animations_off", Desempenho, "Sem animações de janelas e da barra de tarefas",
            "Janelas minimizam e abrem na hora, sem o efeito de deslizar.",
            "Sensação de sistema mais rápido e menos trabalho para vídeo integrado.",
            "O visual fica mais seco. Vale depois de sair e entrar na conta.",
            false, Risk.Seguro, false,
            S(CU, @"Control Panel\Desktop\WindowMetrics", "MinAnimate", "0", "1"),
            D(CU, Adv, "TaskbarAnimations", 0, 1)),

        T("search_index_off", Desempenho, "Desligar a indexação de pesquisa",
            "Para o serviço Windows Search, que fica lendo o disco para montar o índice.",
            "Menos uso de disco e processador em segundo plano, principalmente em HD mecânico.",
            "A pesquisa de arquivos no Explorer e no Outlook fica bem mais lenta. A busca de programas no Iniciar continua.",
            false, Risk.Avancado, false,
            new SvcOp("WSearch", 4, 2)),

        T("fast_shutdown", Desempenho, "Desligar mais rápido",
            "O Windows fecha sozinho os programas que não respondem ao desligar, sem ficar esperando.",
            "Desligar e reiniciar sem a tela \"este app está impedindo o desligamento\".",
            "Um programa com trabalho não salvo é fechado sem perguntar.",
            false, Risk.Moderado, false,
            S(CU, @"Control Panel\Desktop", "AutoEndTasks", "1", null)),

        T("win32_priority", Desempenho, "Priorizar o programa em primeiro plano",
            "Ajusta a divisão de tempo do processador para favorecer a janela que você está usando.",
            "O jogo ou programa em foco responde mais rápido.",
            "Programas em segundo plano recebem fatias menores de processador.",
            true, Risk.Seguro, false,
            D(LM, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38, 2)),

        T("background_apps", Desempenho, "Bloquear apps da Store em segundo plano",
            "Apps da Microsoft Store deixam de rodar escondidos.",
            "Menos processos consumindo memória, processador e rede.",
            "Apps da Store (Mail, Calendário, WhatsApp da Store) só notificam quando estão abertos.",
            true, Risk.Moderado, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground", 2, null)),

        T("edge_preload", Desempenho, "Edge não fica carregado sem uso",
            "Desliga o início rápido e o modo em segundo plano do Microsoft Edge.",
            "Libera memória: o Edge só roda quando você abre.",
            "O Edge demora um segundo a mais para abrir pela primeira vez.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0, null)),

        T("startup_delay", Desempenho, "Programas de inicialização sem atraso",
            "Remove a espera que o Windows aplica antes de abrir os programas de inicialização.",
            "A área de trabalho fica pronta mais rápido depois do login.",
            "Em HDs mecânicos o login pode ficar mais pesado nos primeiros segundos.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", 0, null)),

        T("fast_startup_off", Desempenho, "Desligar a Inicialização Rápida",
            "O PC passa a desligar de verdade em vez de hibernar o núcleo do Windows.",
            "Cada boot começa limpo: resolve drivers travados, dual boot e problemas que só somem ao \"reiniciar\".",
            "O boot fica alguns segundos mais lento, principalmente em HD mecânico.",
            false, Risk.Seguro, false,
            D(LM, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 0, 1)),

        T("sysmain_off", Desempenho, "Desligar o SysMain (Superfetch)",
            "Para o serviço que pré-carrega programas na memória.",
            "Menos uso de disco e de memória em segundo plano em PCs com SSD.",
            "Evite em HD mecânico: os programas passam a abrir mais devagar.",
            false, Risk.Avancado, false,
            new SvcOp("SysMain", 4, 2)),

        T("menu_delay", Desempenho, "Menus sem atraso",
            "Os submenus abrem na hora, sem os 400 ms de espera padrão.",
            "Interface mais ágil.",
            "Nada relevante. Vale depois de sair e entrar na conta.",
            true, Risk.Seguro, false,
            S(CU, @"Control Panel\Desktop", "MenuShowDelay", "0", "400")),

        T("transparency_off", Desempenho, "Desligar a transparência",
            "Barra de tarefas, Iniciar e janelas ficam com fundo sólido.",
            "Alivia a GPU em PCs com vídeo integrado.",
            "O visual fica menos \"vidro\". Em placas dedicadas o ganho é mínimo.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0, 1)),

        // ---------- PRIVACIDADE ----------
        T("telemetry", Privacidade, "Telemetria no mínimo",
            "Limita os dados de diagnóstico enviados à Microsoft ao mínimo que a sua edição do Windows permite.",
            "Menos coleta de dados e menos atividade de rede e disco em segundo plano.",
            "Nas edições Home e Pro o Windows ainda envia o diagnóstico obrigatório.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0, null)),

        T("diagtrack_off", Privacidade, "Desligar o serviço de telemetria (DiagTrack)",
            "Para o serviço \"Experiências do Usuário Conectado e Telemetria\".",
            "Um serviço a menos coletando e enviando dados.",
            "O Hub de Feedback e alguns diagnósticos da Microsoft deixam de funcionar.",
            false, Risk.Moderado, false,
            new SvcOp("DiagTrack", 4, 2)),

        T("ad_id", Privacidade, "Desligar o ID de publicidade",
            "Apps deixam de usar um identificador seu para anúncios direcionados.",
            "Menos rastreamento entre aplicativos.",
            "Os anúncios continuam aparecendo, só deixam de ser personalizados.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1)),

        T("activity_history", Privacidade, "Desligar o histórico de atividades",
            "O Windows deixa de registrar e enviar o que você abre.",
            "Mais privacidade e menos sincronização com a nuvem.",
            "A linha do tempo entre dispositivos deixa de existir.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0, null)),

        T("bing_search", Privacidade, "Pesquisa do Iniciar só no PC",
            "O menu Iniciar para de mandar o que você digita para o Bing.",
            "A busca fica mais rápida e mostra só programas e arquivos do computador.",
            "Não dá mais para pesquisar na web direto pelo Iniciar.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1, null),
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, 1)),

        T("start_ads", Privacidade, "Sem sugestões e propagandas no Iniciar",
            "Remove apps sugeridos e recomendações pagas do menu Iniciar.",
            "Iniciar limpo, sem propaganda.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Cdm, "SystemPaneSuggestionsEnabled", 0, 1),
            D(CU, Cdm, "SubscribedContent-338388Enabled", 0, 1)),

        T("silent_apps", Privacidade, "Não instalar apps patrocinados sozinho",
            "O Windows deixa de baixar jogos e apps promocionais sem pedir.",
            "Sem Candy Crush e companhia aparecendo depois de uma atualização.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Cdm, "SilentInstalledAppsEnabled", 0, 1),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1, null)),

        T("tips", Privacidade, "Sem dicas e sugestões do Windows",
            "Desliga as notificações de \"dicas\" e a tela de boas-vindas depois de atualizações.",
            "Menos notificações inúteis.",
            "Você não é avisado de novidades do Windows.",
            true, Risk.Seguro, false,
            D(CU, Cdm, "SubscribedContent-338389Enabled", 0, 1),
            D(CU, Cdm, "SoftLandingEnabled", 0, 1),
            D(CU, Cdm, "SubscribedContent-310093Enabled", 0, 1)),

        T("lock_screen_tips", Privacidade, "Sem dicas e propagandas na tela de bloqueio",
            "Remove os textos e \"curiosidades\" da tela de bloqueio.",
            "Tela de bloqueio limpa.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Cdm, "RotatingLockScreenOverlayEnabled", 0, 1),
            D(CU, Cdm, "SubscribedContent-338387Enabled", 0, 1)),

        T("tailored", Privacidade, "Sem experiências personalizadas com seus dados",
            "A Microsoft deixa de usar seus dados de diagnóstico para dicas e anúncios sob medida.",
            "Menos uso dos seus dados.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1)),

        T("feedback", Privacidade, "Não pedir feedback",
            "O Windows para de perguntar \"o que você achou\".",
            "Sem pop-ups de pesquisa de opinião.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0, null)),

        T("error_reporting", Privacidade, "Desligar o envio de relatórios de erro",
            "Quando um programa trava, o Windows não envia o relatório para a Microsoft.",
            "Menos uso de rede e disco logo depois de um travamento.",
            "A Microsoft não recebe o diagnóstico, então não sugere solução automática.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 1, null)),

        T("typing_data", Privacidade, "Não enviar dados de digitação",
            "Desliga a coleta do que você digita e escreve à mão para \"melhorar o reconhecimento\".",
            "Mais privacidade.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Input\TIPC", "Enabled", 0, 1)),

        T("delivery_p2p", Privacidade, "Não enviar atualizações para outros PCs",
            "O seu PC deixa de distribuir atualizações do Windows para outros computadores pela internet.",
            "Sua banda de upload fica livre: menos pico de ping.",
            "Os downloads do Windows Update vêm só dos servidores da Microsoft.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0, null)),

        T("onedrive_ads", Privacidade, "Sem propagandas do OneDrive no Explorer",
            "Remove os avisos de provedores de sincronização no Explorador de Arquivos.",
            "Explorer sem banners.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Adv, "ShowSyncProviderNotifications", 0, 1)),

        T("ink_typing", Privacidade, "Não personalizar com o que você digita e escreve",
            "O Windows deixa de montar um dicionário pessoal com sua digitação, escrita à mão e contatos.",
            "Seus textos e contatos não alimentam a personalização do sistema.",
            "As sugestões de texto ficam menos adaptadas a você.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1, 0),
            D(CU, @"Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1, 0),
            D(CU, @"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", 0, 1)),

        T("finish_setup", Privacidade, "Sem a tela \"Vamos concluir a configuração do dispositivo\"",
            "O Windows para de interromper o login para oferecer OneDrive, Microsoft 365 e Edge.",
            "Login direto para a área de trabalho.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0, 1)),

        T("settings_suggestions", Privacidade, "Sem sugestões no app Configurações",
            "Remove as recomendações e ofertas que aparecem dentro das Configurações.",
            "Configurações sem propaganda.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Cdm, "SubscribedContent-338393Enabled", 0, 1),
            D(CU, Cdm, "SubscribedContent-353694Enabled", 0, 1),
            D(CU, Cdm, "SubscribedContent-353696Enabled", 0, 1)),

        T("app_launch_tracking", Privacidade, "Não rastrear os programas que você abre",
            "O Windows deixa de registrar quais programas você mais usa.",
            "Mais privacidade.",
            "A lista \"Mais usados\" do menu Iniciar deixa de ser atualizada.",
            false, Risk.Seguro, false,
            D(CU, Adv, "Start_TrackProgs", 0, 1)),

        T("clipboard_sync", Privacidade, "Não sincronizar a área de transferência entre aparelhos",
            "O que você copia não é enviado para a nuvem da Microsoft.",
            "Senhas e textos copiados ficam só neste PC.",
            "Copiar no PC e colar no celular (ou em outro PC) deixa de funcionar. O histórico local (Win+V) continua.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\System", "AllowCrossDeviceClipboard", 0, null)),

        T("location_off", Privacidade, "Desligar a localização para todos os programas",
            "Nenhum programa recebe a localização do PC.",
            "Mais privacidade.",
            "Clima, Mapas e \"Localizar meu dispositivo\" deixam de saber onde você está. O fuso horário automático pode parar.",
            false, Risk.Moderado, false,
            S(LM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location",
              "Value", "Deny", "Allow")),

        T("edge_telemetry", Privacidade, "Microsoft Edge sem telemetria e recomendações",
            "Desliga o envio de dados de uso, as recomendações e o assistente de compras do Edge.",
            "Edge mais limpo e menos conexões em segundo plano.",
            "O Edge passa a mostrar \"Gerenciado pela sua organização\" nas configurações. É só um aviso: quem gerencia é este ajuste.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "DiagnosticData", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "PersonalizationReportingEnabled", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "ShowRecommendationsEnabled", 0, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "EdgeShoppingAssistantEnabled", 0, null)),

        // ---------- IA DO WINDOWS ----------
        T("copilot", IA, "Desligar o Copilot do Windows",
            "Desativa o assistente Copilot por política.",
            "Um processo a menos e sem atalho Win+C abrindo o assistente.",
            "Você deixa de ter o Copilot integrado ao Windows.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1, null)),

        T("copilot_button", IA, "Sem botão do Copilot na barra de tarefas",
            "Esconde o botão do Copilot.",
            "Barra de tarefas mais limpa.",
            "Nada relevante.",
            false, Risk.Seguro, false,
            D(CU, Adv, "ShowCopilotButton", 0, 1)),

        T("recall", IA, "Desligar o Recall (capturas de tela automáticas)",
            "Impede o Windows de tirar prints da sua tela a cada poucos segundos para a \"memória\" de IA.",
            "Privacidade e menos uso de disco e processador.",
            "Você não pode pesquisar no histórico do que apareceu na tela.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "AllowRecallEnablement", 0, null)),

        T("click_to_do", IA, "Desligar o Clique para Fazer",
            "Desativa a análise de IA do que está na tela (Click to Do).",
            "Menos processos de IA em segundo plano.",
            "As ações rápidas de IA sobre textos e imagens deixam de existir.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", "DisableClickToDo", 1, null)),

        T("paint_ai", IA, "Sem IA no Paint",
            "Remove o Cocriador, o Preenchimento Generativo e o Criador de Imagens do Paint.",
            "Paint simples, sem login nem créditos de IA.",
            "Os recursos de IA do Paint somem.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\Paint", "DisableCocreator", 1, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\Paint", "DisableGenerativeFill", 1, null),
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\Paint", "DisableImageCreator", 1, null)),

        T("notepad_ai", IA, "Sem IA no Bloco de Notas",
            "Remove o botão do Copilot e as funções de reescrita do Bloco de Notas.",
            "Bloco de Notas simples e rápido.",
            "Os recursos de IA do Bloco de Notas somem.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\WindowsNotepad", "DisableAIFeatures", 1, null)),

        T("edge_copilot", IA, "Sem Copilot no Microsoft Edge",
            "Remove a barra lateral do Copilot do Edge.",
            "Edge mais leve.",
            "A barra lateral do Edge (Copilot e atalhos) deixa de aparecer.",
            false, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Edge", "HubsSidebarEnabled", 0, null)),

        // ---------- INTERFACE ----------
        T("file_ext", Interface, "Mostrar extensões de arquivo",
            "O Explorer mostra .exe, .zip, .mp4 no nome dos arquivos.",
            "Mais segurança: fica fácil ver quando um \"vídeo\" é na verdade um .exe.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Adv, "HideFileExt", 0, 1)),

        T("end_task", Interface, "\"Finalizar tarefa\" no clique direito da barra",
            "Adiciona a opção de encerrar um programa travado direto na barra de tarefas.",
            "Fecha jogo ou programa travado sem abrir o Gerenciador de Tarefas.",
            "Nada relevante. Precisa do Windows 11 23H2 ou mais novo.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings", "TaskbarEndTask", 1, 0)) with { MinBuild = 22631 },

        T("explorer_compact", Interface, "Explorer com linhas mais juntas",
            "Tira o espaçamento extra entre arquivos que o Windows 11 colocou para telas de toque.",
            "Mais arquivos visíveis na mesma tela.",
            "Em tela de toque fica mais difícil acertar o item com o dedo.",
            false, Risk.Seguro, false,
            D(CU, Adv, "UseCompactMode", 1, 0)) with { MinBuild = 22000 },

        T("explorer_full_path", Interface, "Caminho completo na barra de título do Explorer",
            "A janela mostra a pasta inteira (C:\\Jogos\\Mods) em vez de só o nome final.",
            "Você sempre sabe em que pasta está.",
            "Nada relevante.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState", "FullPath", 1, 0)),

        T("recent_files_off", Privacidade, "Não mostrar arquivos e pastas recentes no Explorer",
            "A página inicial do Explorer deixa de listar o que você abriu por último.",
            "Quem usar o PC depois de você não vê seus arquivos recentes.",
            "Você perde o atalho para o que abriu por último.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowRecent", 0, 1),
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowFrequent", 0, 1)),

        T("search_highlights_off", Privacidade, "Sem destaques da pesquisa",
            "Tira as ilustrações e \"curiosidades do dia\" da caixa de pesquisa da barra de tarefas.",
            "Pesquisa limpa e sem conteúdo baixado da internet.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled", 0, 1)),

        T("gamebar_tips_off", Jogos, "Sem dicas da Game Bar ao abrir um jogo",
            "A Xbox Game Bar deixa de mostrar o aviso \"Pressione Win+G\" quando o jogo inicia.",
            "Um pop-up a menos no começo da partida.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\GameBar", "ShowStartupPanel", 0, 1)),

        T("shake_off", Interface, "Sacudir a janela não minimiza as outras",
            "Desliga o gesto de sacudir a barra de título para minimizar todas as outras janelas.",
            "Fim das janelas sumindo quando você arrasta uma com pressa.",
            "Quem usa o gesto de propósito perde o atalho.",
            false, Risk.Seguro, false,
            D(CU, Adv, "DisallowShaking", 1, 0)),

        T("snap_suggest_off", Interface, "Não sugerir janelas ao encaixar",
            "Ao encaixar uma janela na borda, o Windows não mostra a lista de outras janelas para preencher o resto.",
            "Encaixar fica direto, sem a tela de escolha.",
            "Você encaixa a segunda janela manualmente.",
            false, Risk.Seguro, false,
            D(CU, Adv, "SnapAssist", 0, 1)),

        T("hidden_files", Interface, "Mostrar arquivos e pastas ocultos",
            "O Explorer passa a mostrar itens ocultos, como a pasta AppData.",
            "Fica fácil achar saves de jogos e arquivos de configuração.",
            "Aparecem mais pastas esmaecidas no Explorer. Não apague o que você não conhece.",
            false, Risk.Seguro, false,
            D(CU, Adv, "Hidden", 1, 2)),

        T("explorer_this_pc", Interface, "Explorer abre em \"Este Computador\"",
            "Ao abrir o Explorador de Arquivos, você vê os discos em vez da página Início.",
            "Acesso direto aos discos e pastas.",
            "A página Início, com arquivos recentes, deixa de ser a primeira tela.",
            false, Risk.Seguro, false,
            D(CU, Adv, "LaunchTo", 1, null)),

        T("task_view_off", Interface, "Sem o botão Visão de Tarefas na barra",
            "Esconde o botão de áreas de trabalho virtuais.",
            "Barra de tarefas mais limpa.",
            "O recurso continua disponível por Win+Tab.",
            false, Risk.Seguro, false,
            D(CU, Adv, "ShowTaskViewButton", 0, 1)),

        T("clock_seconds", Interface, "Segundos no relógio da barra de tarefas",
            "O relógio passa a mostrar horas, minutos e segundos.",
            "Útil para cronometrar e sincronizar.",
            "A Microsoft avisa que gasta um pouco mais de energia. Em desktop é irrelevante.",
            false, Risk.Seguro, false,
            D(CU, Adv, "ShowSecondsInSystemClock", 1, 0)) with { MinBuild = 22621 },

        T("dark_mode", Interface, "Modo escuro",
            "Windows e programas passam a usar o tema escuro.",
            "Menos claridade à noite e visual combinando com jogos.",
            "Questão de gosto. Alguns programas antigos ignoram o tema.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 0, 1),
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0, 1)),

        T("long_paths", Interface, "Aceitar caminhos de arquivo longos",
            "Remove o limite de 260 caracteres em caminhos de pastas e arquivos.",
            "Evita erro ao instalar mods, extrair arquivos e usar ferramentas de desenvolvimento em pastas profundas.",
            "Nada relevante. Programas antigos continuam com o limite deles.",
            false, Risk.Seguro, false,
            D(LM, @"SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", 1, 0)),

        T("classic_context", Interface, "Menu de clique direito clássico",
            "O clique direito volta a mostrar todas as opções de uma vez, como no Windows 10.",
            "Sem precisar clicar em \"Mostrar mais opções\".",
            "Você perde o menu novo e compacto do Windows 11. Vale depois de reiniciar o Explorer ou o PC.",
            false, Risk.Seguro, true,
            S(CU, @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "", "", null)) with { MinBuild = 22000 },

        T("teams_chat", Interface, "Sem o Chat do Teams na barra de tarefas",
            "Esconde o ícone de Chat.",
            "Barra de tarefas mais limpa.",
            "Nada relevante.",
            true, Risk.Seguro, false,
            D(CU, Adv, "TaskbarMn", 0, 1)),

        T("autoplay_off", Interface, "Desligar a Reprodução Automática",
            "Pendrives e HDs externos não abrem nem executam nada sozinhos.",
            "Mais segurança contra pendrive infectado.",
            "Você precisa abrir o pendrive manualmente pelo Explorer.",
            false, Risk.Seguro, false,
            D(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", "DisableAutoplay", 1, 0)),

        T("wu_no_reboot", Interface, "Windows Update não reinicia com você usando o PC",
            "O Windows deixa de reiniciar sozinho para instalar atualizações enquanto há alguém logado.",
            "Sem perder partida ou trabalho por reinício automático.",
            "Você precisa reiniciar por conta própria para concluir as atualizações.",
            true, Risk.Seguro, false,
            D(LM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoRebootWithLoggedOnUsers", 1, null)),
    };

    /// <summary>Catálogo efetivo: o embutido, salvo quando um <c>tweaks.json</c> válido o substitui.</summary>
    public static IReadOnlyList<Tweak> All => _all ?? BuiltIn;
    /// <summary>
    /// This stays null until LoadOverride accepts a file. While it is null, All falls back to
    /// BuiltIn, so nothing has to load before the catalog can be used.
    /// </summary>
    static IReadOnlyList<Tweak>? _all;

    /// <summary>
    /// This is the revision that the embedded BuiltIn list represents, and an external file must
    /// carry a higher number to replace it. For example, with the value 4, a file with revision 5
    /// passes the first check and a file with revision 4 does not. If the value is raised to 5
    /// after editing BuiltIn, that same revision 5 file is then ignored. Because this is a public
    /// const, C# copies its value into other assemblies when they are compiled. A caller built
    /// against an earlier value keeps that copy until it is rebuilt.
    /// </summary>
    public const int BuiltInVersion = 4;
    /// <summary>
    /// Carrega um catálogo externo (o <c>tweaks.json</c> ao lado do executável). Devolve
    /// <c>false</c> e mantém o embutido quando o arquivo é inválido, tem nota antiga ou contém
    /// ajustes repetidos. Falhar fechado é o ponto: um catálogo quebrado jamais substitui o
    /// embutido pela metade.
    /// Returns true only when the file exists, is newer than BuiltInVersion, is not empty and has
    /// no repeated ids. Each call that succeeds replaces the previous override completely.
    /// </summary>
    public static bool LoadOverride(string path)
    {
        // Any exception from reading or parsing the file, or from a check, is turned into false.
        // The caller sees the same result as for a missing file, and the built-in catalog stays in
        // effect.
        try
        {
            // A missing file is the normal case and simply keeps the built-in list.
            if (!File.Exists(path)) return false;
            // The whole file is read into one string and passed to CatalogFile.Load. Load returns
            // both the revision and the parsed list together, so the revision can be compared
            // before the list is used. If the file disappears or cannot be opened between the
            // Exists check and this read, the exception goes to the catch below and the result is
            // false. The checks that follow look only at the revision, the number of entries and
            // the ids. Any other validation of groups, text or operations has to happen inside
            // CatalogFile.Load.
            var (rev, loaded) = CatalogFile.Load(File.ReadAllText(path));
            // The external file only wins when its revision is strictly newer than the built-in
            // one. A file carrying revision 4 or lower is ignored, so after a program update that
            // raises BuiltInVersion, an older tweaks.json left next to the executable can no
            // longer shadow the newer embedded list.
            if (rev <= BuiltInVersion) return false;
            // An empty list is refused so that a file that parses but holds no tweaks can never
            // leave the program with nothing to show.
            if (loaded.Count == 0) return false;
            // Tweak ids must be unique because Find returns the first match, so a duplicate would
            // make the second entry unreachable. The whole file is rejected rather than silently
            // keeping one of the copies.
            if (loaded.Select(t => t.Id).Distinct().Count() != loaded.Count) return false;
            // The assignment is the only step that replaces the catalog. It runs after every check
            // has passed, so a failure at any earlier point leaves All returning BuiltIn
            // unchanged.
            _all = loaded;
            // Reaching this line means All now returns the file's list, and Find searches only
            // that list. No member of this class sets _all back to null, so after one accepted
            // file only another accepted file changes the catalog. Both the uniqueness check above
            // and Find compare ids with ordinary case-sensitive string equality. For example, a
            // file with the ids a, b and a has a count of 3 but only 2 distinct ids, so it is
            // refused. A file with game_mode and Game_Mode passes, and Find treats them as two
            // different tweaks.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// This returns null when no tweak has the given id, even though the return type is
    /// non-nullable, so callers must check the result. It searches All, so after an override is
    /// loaded it only finds ids present in that file.
    /// </summary>
    public static Tweak Find(string id) => All.FirstOrDefault(t => t.Id == id);
}
