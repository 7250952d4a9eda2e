using System.IO;
using System.Text.Json;

namespace Fenreria.Core;

/// <summary>Preferências do app, gravadas em JSON.</summary>
public sealed class Settings
{
    public bool Simulate { get; set; }
    public bool AutoGameMode { get; set; } = true;        // ajusta o plano de energia ao detectar um jogo
    public bool AutoGameOverlay { get; set; } = true;     // abre a tela de dicas sozinha quando um jogo é detectado (com o app aberto)
    public bool AutoRecord { get; set; } = true;          // grava o próprio trajeto do monitor (ativa + em partida) para virar evidência sem o relatório ter sido aberto nele
    public bool ClipsEnabled { get; set; } = false;       // grava clipes na partida
    public bool RestorePointBeforeBatch { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool AutoClean { get; set; }                   // limpeza automática de temporários na inicialização
    public int AutoCleanDays { get; set; } = 7;
    public System.DateTime LastAutoClean { get; set; }
    public bool OnboardingDone { get; set; }
    public bool TrayTipShown { get; set; }
    public int ClipSeconds { get; set; } = 60;
    public int ClipQuality { get; set; } = 1;             // índice do menu de qualidade (Mais leve=0, Equilibrada=1, Alta=2)
    public bool ClipShareOk { get; set; }                 // o aviso do ShareX aparece uma vez
    public bool ClipAudio { get; set; } = true;
    public string ClipsDir { get; set; } = "";            // vazio = pasta padrão
    public bool GamePrep { get; set; } = true;            // pré-partida: mata launcher/startup do jogo antes de medir o modo de jogo
    public string GameModePrevPlan { get; set; } = "";    // plano restaurado quando o jogo fecha (persistido para sobreviver a reinício do app)
    public string UseProfile { get; set; } = "";          // perfil para aplicar com "fenreria use"
    public System.DateTime UpdateSnoozeUntil { get; set; }
    public string UpdateSnoozeVersion { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public bool Overlay { get; set; }
    public int OverlayCorner { get; set; }
    public int OverlayItems { get; set; } = 123;          // máscara dos itens exibidos
    public int OverlaySize { get; set; } = 1;             // 0=P 1=M 2=G
    public int OverlayOpacity { get; set; } = 80;
    public int OverlayStyle { get; set; }                 // 0=barra fina · 1=texto · 2=barra · 3=Faixa (6 células)
    public int OverlayScale { get; set; } = 1;            // 0=P 1=M 2=G 3=Extra
    public int OverlayColor { get; set; } = 4;
    public bool CpuTemp { get; set; }                     // mostra temperatura na Faixa (precisa do Administrador)
    public int Accent { get; set; } = -1;                 // -1 = cor do Windows
    public string Theme { get; set; } = "carbono";        // identificador do tema ativo
    public OptimizeRecord? LastOptimize { get; set; }
    public System.Collections.Generic.Dictionary<string, string> GameExe { get; set; } = new(); // executável observado, por jogo
    public System.Collections.Generic.List<ManualGame> ManualGames { get; set; } = new();        // jogos que a lista embutida não conhece

    string _path = "";

    /// <summary>
    /// Never throws: a missing file, unreadable file, invalid JSON or a literal null all yield
    /// defaults. Properties absent from the file keep their initializer values, so new settings get
    /// their defaults on older files.
    /// </summary>
    public static Settings Load(string path)
    {
        Settings s;
        // A corrupt file is silently replaced by defaults and will be overwritten on the next
        // Save.
        try { s = File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new(); }
        catch { s = new Settings(); }
        // _path is a private field, so the serializer never writes or reads it; it must be set
        // after deserializing or Save has no target.
        s._path = path;
        return s;
    }

    /// <summary>
    /// Failures are swallowed, so a failed write leaves the previous file and gives the caller no
    /// signal. The file is written in place, not through a temporary file.
    /// </summary>
    public void Save()
    {
        try
        {
            // Creates the parent folder on first save. An empty or root-only path makes
            // GetDirectoryName return null and the write is skipped by the catch.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

public sealed class ManualGame
{
    public string Name { get; set; } = "";
    public string Exe { get; set; } = "";
}
