/*
 * Shows fixed help text as sections of question-and-answer items and opens the setup wizard. The
 * static Content list is built once, when the type is first used, and every HelpPage binds its
 * Sections control to that same list in its constructor. Item clicks are routed through the
 * clicked element's DataContext, and only a HelpItemVM responds, by calling its Toggle. Showing
 * the page again refreshes nothing, because the content never changes after it is bound.
 */
namespace Fenreria.App.Pages;

public partial class HelpPage : UserControl, IPage
{
    /// <summary>
    /// Each HelpSection pairs a heading with a list of items, and each item is built from a
    /// question string and an answer string. Sections and items appear in the order written here.
    /// Because the field is static, this one list instance is shared by every HelpPage that binds
    /// it, so a change to it would show on all of them.
    /// </summary>
    public static readonly List<HelpSection> Content =
    [
        new("Por onde começar",
        [
            new("O que eu faço primeiro?",
                "Siga os 3 passos do Painel. 1) Check-up: mostra se o hardware está mal configurado (memória lenta, monitor em 60 Hz), que é onde costuma estar o maior ganho. 2) Otimizar agora: aplica só o que é recomendado e seguro. 3) Medições: jogue uma partida com o app aberto e veja o número antes e depois."),
            new("Isso pode estragar meu Windows?",
                "Cada ajuste guarda o valor original antes de mudar, e a tela Histórico desfaz item por item ou tudo de uma vez. Antes de aplicar vários ajustes juntos, o app pede ao Windows um ponto de restauração. Nada é alterado sem você clicar."),
            new("Como eu volto atrás?",
                "Desligue o interruptor do ajuste, ou abra Histórico e clique em Desfazer. \"Desfazer tudo\" devolve o Windows ao estado de antes do app. Ao desinstalar, o instalador também pergunta se você quer desfazer."),
            new("Preciso deixar o app aberto?",
                "Para os ajustes, não: eles ficam gravados no Windows. Para o overlay, a gravação das partidas, o modo jogo automático e a limpeza automática, sim. Fechar a janela mantém o app na bandeja, ao lado do relógio."),
        ]),
        new("Entendendo os números",
        [
            new("O que é FPS e 1% low?",
                "FPS é quantas imagens o jogo desenha por segundo: quanto mais, mais fluido. O 1% low é o FPS dos piores momentos. Um jogo com 200 FPS de média e 60 de 1% low parece travado; com 140 de média e 110 de 1% low parece liso. Para sentir melhora, olhe o 1% low."),
            new("O que é tempo de quadro (ms)?",
                "É quanto tempo cada imagem levou para ficar pronta. 144 FPS são cerca de 7 ms por quadro. No gráfico do overlay, linha reta é jogo fluido e pico é travada."),
            new("O que é a nota de 0 a 100?",
                "É a porcentagem das otimizações recomendadas para o seu PC que estão ativas. Não é uma nota de desempenho do computador: um PC fraco pode ter 100 e um PC forte pode ter 60."),
            new("Otimizei e o FPS não mudou. Por quê?",
                "Ajuste de Windows rende pouco em PC que já estava em ordem: em testes independentes, alguns FPS. Os ganhos grandes vêm de três lugares: hardware mal configurado (veja o Check-up), configuração gráfica dentro do jogo (veja Jogos) e programas pesados abertos junto (veja Programas e reparos)."),
        ]),
        new("O que este app faz e não faz",
        [
            new("É seguro para anti-cheat (Vanguard, VAC, EAC, BattlEye)?",
                "O app não injeta nada no jogo, não lê a memória dele e não altera seus arquivos. Ele também nunca mexe em Secure Boot, TPM ou nos serviços dos anti-cheats, que é o que causa os erros de \"software incompatível\". Os ajustes por jogo usam recursos do próprio Windows e do driver de vídeo. Ainda assim, nenhum programa pode prometer por um anti-cheat: se um jogo reclamar, desfaça em Histórico."),
            new("Qual peça eu devo trocar para ganhar FPS?",
                "Jogue uma partida de pelo menos um minuto com o app aberto e veja o topo do Check-up. O app registra quanto a placa de vídeo, o processador, a memória e a temperatura trabalharam durante o jogo e aponta uma peça só: a que está segurando as outras. Ele também diz o que não adianta trocar agora. Sem partida medida, ele não opina."),
            new("Por que a temperatura do processador é opcional?",
                "A da placa de vídeo o próprio driver de vídeo informa. A do processador o Windows não informa: ela só é lida por um driver. O app usa o PawnIO, que é assinado e de código aberto, e só instala se você ligar o sensor em Configurações e confirmar. Se algum jogo com anti-cheat reclamar, desligue o sensor."),
            new("Limpar memória aumenta o FPS?",
                "Só quando a memória está quase cheia. O botão Limpar memória, no Painel, devolve ao Windows o que os programas abertos estão segurando sem usar, e mostra quanto liberou. Com memória sobrando, o FPS não muda. O que mais ajuda continua sendo fechar programas pesados, na tela Programas e reparos."),
            new("Por que não tem \"limpar o registro\"?",
                "A própria Microsoft não dá suporte a limpadores de registro: não trazem ganho mensurável e podem quebrar programas. Este app só altera chaves específicas e documentadas, e guarda o valor anterior de cada uma."),
            new("Por que não desliga o antivírus nem as proteções do Windows?",
                "O ganho é de poucos por cento e o risco é real: PC de jogo é alvo comum de vírus em cheats e cracks. O Check-up inclusive avisa se o PC estiver sem antivírus."),
            new("O app reduz meu ping?",
                "Não. Ping depende da rota entre o seu provedor e o servidor do jogo. A tela Rede mede ping, variação e perda de pacotes para você saber se o problema é no Wi-Fi, no roteador ou no provedor."),
        ]),
        new("Recursos",
        [
            new("O que é o modo jogo automático?",
                "Com ele ligado (tela Jogos), quando um jogo da sua lista abre, o PC passa para o plano de energia de desempenho máximo; quando o jogo fecha, volta ao plano que estava. Assim você não gasta energia e calor a mais fora do jogo."),
            new("O overlay não aparece no jogo. O que fazer?",
                "Coloque o jogo em \"janela sem bordas\" nas opções de vídeo. Em tela cheia exclusiva o jogo desenha por cima de qualquer overlay que não se injeta nele. O atalho para ligar e desligar é Ctrl+Shift+F10."),
            new("O Painel diz que um ajuste \"voltou ao padrão do Windows\". O que é isso?",
                "O app ligou o ajuste e, depois, outra coisa desligou: uma atualização do Windows, outro otimizador ou uma mudança manual. Clique em Ligar de novo. Se acontecer sempre, há outro programa disputando a mesma configuração."),
            new("Removi um app de fábrica e quero de volta.",
                "Abra Histórico e clique em Desfazer no item \"App removido\". Os apps marcados como \"Sem desfazer\" precisam ser reinstalados pela Microsoft Store."),
        ]),
    ];

    public HelpPage()
    {
        // InitializeComponent must run first: it creates the named Sections control from the XAML.
        // Until then that field is null, so setting ItemsSource earlier would throw a
        // NullReferenceException.
        InitializeComponent();
        // The list is bound directly; the item template decides how each section and its items are
        // drawn.
        Sections.ItemsSource = Content;
    }

    /// <summary>
    /// Nothing to reload when the page is shown again, since Content is static and was bound once
    /// in the constructor.
    /// </summary>
    public void OnShow() { }

    /// <summary>
    /// One handler serves every item row, and the sender's DataContext identifies which item was
    /// clicked.
    /// </summary>
    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        // The pattern match ignores clicks whose DataContext is null or is not a HelpItemVM. The
        // direct cast throws if the handler is ever attached to an element that is not a
        // FrameworkElement.
        if (((FrameworkElement)sender).DataContext is HelpItemVM h) h.Toggle();
    }

    /// <summary>
    /// Opens the wizard with the window hosting this page as its owner. Window.GetWindow returns
    /// null when the page is not inside a window.
    /// </summary>
    private void Wizard_Click(object sender, RoutedEventArgs e) => Wizard.Open(Window.GetWindow(this));
}
