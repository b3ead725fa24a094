/*
 * Main window that switches between four overlapping panels of one grid: login, project choice,
 * the waiting/retry panel and the WebView2 screens. On load it resumes the stored session. Seguir
 * then syncs and clones the current project, or falls back to the project list when none is
 * chosen, and AbrirTelas creates WebView2 once and navigates to the portal page. A generation
 * counter, read together with sessao.Conectada in PodeSeguir after each await, stops late async
 * results from reopening screens after sign-out or exit. Closing only hides the window unless
 * PermitirFechar ran first.
 */
namespace Orquestrador.Windows;

using Microsoft.Web.WebView2.Core;
using Orquestrador.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// O vidro do Portal onde agentes e equipe trabalham. Reconhece a máquina pela sessão mantida no cofre do
/// Windows, liga a máquina quando ela entra e a solta quando o dono sai da conta. O projeto escolhido é
/// sincronizado e o repositório dele clonado antes de as telas abrirem.
/// </summary>
sealed partial class JanelaPrincipal : Window
{
    readonly Uri pagina;
    readonly Sessao sessao;
    readonly string dados;
    readonly Maquina maquina;
    /// <summary>
    /// Builds a disposable ProjetoPortal for a project key, and every use wraps it in using.
    /// </summary>
    readonly Func<string, ProjetoPortal> projetoDe;
    /// <summary>
    /// Set only by PermitirFechar. Until then OnClosing turns every close into a hide.
    /// </summary>
    bool encerrar;
    /// <summary>
    /// True once WebView2 is initialized and its handlers are attached. Later openings just
    /// navigate and never attach the handlers twice.
    /// </summary>
    bool webPronto;
    bool cloneFalhou;
    int geracaoDaTela; // muda a cada saída; o que termina confere se ainda é a mesma geração
    /// <summary>
    /// Non-null while a browser sign-in is waiting, and it also decides whether the Entrar button
    /// signs in or cancels.
    /// </summary>
    CancellationTokenSource? entrando;

    internal JanelaPrincipal(Uri pagina, string? falhaInicial, Sessao sessao, string dados, Maquina maquina, Func<string, ProjetoPortal> projetoDe)
    {
        ArgumentNullException.ThrowIfNull(pagina);
        ArgumentNullException.ThrowIfNull(sessao);
        ArgumentNullException.ThrowIfNull(dados);
        ArgumentNullException.ThrowIfNull(maquina);
        ArgumentNullException.ThrowIfNull(projetoDe);
        this.pagina = pagina;
        this.sessao = sessao;
        this.dados = dados;
        this.maquina = maquina;
        this.projetoDe = projetoDe;
        InitializeComponent();
        // With a startup failure, only that text appears in the Espera panel (visible by default
        // in the XAML), and the session is never checked.
        if (falhaInicial != null) Aviso.Text = falhaInicial;
        else Loaded += ConferirSessao; // a janela aparece na hora, o Portal reconhece a máquina em seguida
    }

    internal void MostrarDeNovo()
    {
        Show();
        // A minimized window is restored first, because Show and Activate alone would leave it
        // minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal void PermitirFechar()
    {
        // Invalida a geração e o login: o que terminar depois pergunta se foi cancelado e não mexe em nada.
        Interlocked.Increment(ref geracaoDaTela);
        encerrar = true;
        entrando?.Cancel();
    }

    internal async void SairDaConta()
    {
        // Solta a máquina primeiro, invalida o que estiver em voo (a volta de uma tela sendo aberta, a entrada pelo
        // Portal esperando o navegador) e não derruba esta janela: sair da conta é o contrário de sair do app, e um
        // resultado tardio não pode reabrir telas.
        maquina.Soltar();
        Interlocked.Increment(ref geracaoDaTela);
        entrando?.Cancel();
        MostrarLogin("Saindo…");
        // Disabled while the vault entry is removed, so no sign-in can start mid-exit.
        // MostrarLogin enables it again afterwards.
        Entrar.IsEnabled = false;
        string aviso;
        // Any failure becomes a fixed message, so no exception escapes this async void method.
        try { aviso = await sessao.Sair(); }
        catch (Exception) { aviso = "Não consegui apagar a sessão do cofre do Windows."; }
        MostrarLogin(aviso);
        MostrarDeNovo();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (!encerrar)
        {
            // Cancelling the close keeps the app alive in the tray. Only Bandeja.Sair sets
            // encerrar and lets it through.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    async void ConferirSessao(object remetente, RoutedEventArgs evento)
    {
        // A resumed session goes straight to the project flow; otherwise the login panel appears
        // with no message.
        if (await sessao.Retomar()) await Seguir();
        else MostrarLogin();
    }

    void MostrarLogin(string? aviso = null)
    {
        Telas.Visibility = Visibility.Hidden;
        Espera.Visibility = Visibility.Hidden;
        Escolha.Visibility = Visibility.Hidden;
        Login.Visibility = Visibility.Visible;
        Entrar.IsEnabled = true;
        Entrar.Content = "Entrar pelo Portal";
        AvisoDoLogin.Text = aviso ?? string.Empty;
    }

    async void EntrarPeloPortal(object remetente, RoutedEventArgs evento)
    {
        if (entrando != null)
        {
            entrando.Cancel(); // é o mesmo botão virado em cancelar
            return;
        }
        CancellationTokenSource cancelar = new();
        try
        {
            entrando = cancelar;
            Entrar.Content = "Cancelar";
            AvisoDoLogin.Text = "Esperando o Portal no navegador…";
            string? aviso;
            try
            {
                // Entrar receives the callback that opens the sign-in address in the default
                // browser, plus the cancel token. The switch maps each outcome to a message, where
                // null means success.
                ResultadoDaEntrada resultado = await sessao.Entrar(AbrirNoNavegadorDoLogin, cancelar.Token);
                aviso = resultado.Tipo switch
                {
                    Entrada.Entrou => null,
                    Entrada.Recusada => resultado.Texto,
                    Entrada.NaoPareada => "Esta máquina não está cadastrada no seu nome no Portal.",
                    _ => "Entrada cancelada.",
                };
            }
            catch (ErroDoPortal falha) { aviso = falha.Message; }
            catch (Exception) { aviso = "Não consegui guardar a sessão no cofre do Windows."; }
            finally
            {
                // Cleared in finally, so the next click starts a new attempt even after an
                // exception.
                entrando = null;
            }
            if (encerrar) return; // Sair no meio da entrada: a janela some, esta resposta não reabre nada
            MostrarDeNovo();
            // Both checks are needed. A null message with the session not connected falls back to
            // the login panel with an empty message.
            if (aviso == null && sessao.Conectada)
            {
                Login.Visibility = Visibility.Hidden;
                await Seguir();
            }
            else MostrarLogin(aviso);
        }
        finally
        {
            cancelar.Dispose();
        }
    }

    static Task AbrirNoNavegadorDoLogin(Uri endereco)
    {
        AbrirNoNavegador(endereco);
        return Task.CompletedTask;
    }

    async Task Seguir()
    {
        // The chosen project key is read from the data folder. Null means nothing has been chosen
        // yet.
        string? atual = ProjetoPortal.ProjetoAtual(dados);
        if (atual == null)
        {
            await MostrarProjetos(); // nenhum escolhido ainda — abrir as telas genéricas mentiria
            return;
        }
        // The generation is captured before any await so PodeSeguir can tell if a sign-out
        // happened meanwhile.
        int esta = Volatile.Read(ref geracaoDaTela);
        // The machine is turned on before syncing, so it stays on even when the sync fails.
        maquina.Ligar();
        Login.Visibility = Visibility.Hidden;
        Escolha.Visibility = Visibility.Hidden;
        Telas.Visibility = Visibility.Hidden;
        Espera.Visibility = Visibility.Visible;
        Aviso.Text = "Lendo a configuração do projeto…";
        TentarDeNovo.Visibility = Visibility.Hidden;
        string? falha;
        // The project object is disposed as soon as the sync returns, before any of the checks
        // below.
        using (ProjetoPortal projeto = projetoDe(atual))
            falha = await projeto.SincronizarEClonar(Git.AcharPrograma(), PastaDosRepositorios());
        if (!PodeSeguir(esta) || falha == ProjetoPortal.SincronizacaoCancelada) return; // saiu da conta no meio: nada a reabrir
        // Se o projeto atual mudou enquanto sincronizava, a escolha volta para a tela.
        if (ProjetoPortal.ProjetoAtual(dados) != atual)
        {
            await MostrarProjetos();
            return;
        }
        // A sync or clone failure leaves the retry panel up with cloneFalhou set.
        if (falha != null)
        {
            MostrarFalhaDoClone(falha);
            return;
        }
        await AbrirTelas();
    }

    /// <summary>
    /// For example, a data folder D:\dados gives D:\dados\repositorios.
    /// </summary>
    string PastaDosRepositorios() => Path.Combine(dados, "repositorios");

    void MostrarFalhaDoClone(string texto)
    {
        Login.Visibility = Visibility.Hidden;
        Escolha.Visibility = Visibility.Hidden;
        Telas.Visibility = Visibility.Hidden;
        Espera.Visibility = Visibility.Visible;
        Aviso.Text = texto;
        cloneFalhou = true; // o Tentar de novo refaz o Seguir em vez de só navegar
        TentarDeNovo.Visibility = Visibility.Visible;
    }

    async void BuscarProjetos(object remetente, RoutedEventArgs evento)
    {
        await MostrarProjetos();
    }

    async Task MostrarProjetos()
    {
        Login.Visibility = Visibility.Hidden;
        Espera.Visibility = Visibility.Hidden;
        Telas.Visibility = Visibility.Hidden;
        Escolha.Visibility = Visibility.Visible;
        // The list is rebuilt from scratch on every call, so repeated searches never duplicate
        // buttons.
        ListaDeProjetos.Children.Clear();
        BuscarDeNovo.Visibility = Visibility.Hidden;
        AvisoDaEscolha.Text = "Buscando os seus projetos no Portal…";
        IReadOnlyList<(string Chave, string Nome)> projetos;
        try { projetos = await sessao.Projetos(); }
        catch (ErroDoPortal falha)
        {
            if (!sessao.Conectada) MostrarLogin(falha.Message); // o cofre segurou a sessão, mas o Portal recusou
            else { AvisoDaEscolha.Text = falha.Message; BuscarDeNovo.Visibility = Visibility.Visible; }
            return;
        }
        // An empty list shows a message and the retry button. A non-empty list clears both.
        AvisoDaEscolha.Text = projetos.Count == 0
            ? "Nenhum projeto liberado para você no Portal."
            : string.Empty;
        BuscarDeNovo.Visibility = projetos.Count == 0 ? Visibility.Visible : Visibility.Hidden;
        foreach ((string chave, string nome) in projetos)
        {
            Button botao = new() { Content = $"{nome} ({chave})", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 0, 8) };
            // Each button captures its own key, because foreach declares a fresh variable on every
            // iteration.
            botao.Click += async (_, _) => await Importar(chave);
            ListaDeProjetos.Children.Add(botao);
        }
    }

    async Task Importar(string chave)
    {
        // Import runs first, and the clone runs only if the import returned no error. Exceptions
        // from either step, including disposal, become one generic message.
        int esta = Volatile.Read(ref geracaoDaTela);
        ListaDeProjetos.IsEnabled = false;
        AvisoDaEscolha.Text = $"Lendo a configuração do projeto {chave}…";
        string? falha;
        try
        {
            using ProjetoPortal projeto = projetoDe(chave);
            falha = await projeto.Importar();
            if (falha == null) falha = await projeto.ClonarRepositorio(Git.AcharPrograma(), PastaDosRepositorios());
        }
        catch (Exception) { falha = "Não consegui ler a configuração do projeto."; }
        // Re-enabled on every path before the outcome checks.
        ListaDeProjetos.IsEnabled = true;
        if (falha != null)
        {
            // A cancellation shows no text, and neither does a failure that belongs to an older
            // generation or a disconnected session.
            if (falha != ProjetoPortal.SincronizacaoCancelada && PodeSeguir(esta)) AvisoDaEscolha.Text = falha;
            return;
        }
        // The import must have made this key the current project. Otherwise the method stops
        // silently and leaves the list as it is.
        if (!PodeSeguir(esta) || ProjetoPortal.ProjetoAtual(dados) != chave) return;
        maquina.Ligar();
        await AbrirTelas();
    }

    /// <summary>
    /// For example, a caller captures 3, a sign-out raises the counter to 4, and every later check
    /// returns false.
    /// </summary>
    bool PodeSeguir(int esta) => Volatile.Read(ref geracaoDaTela) == esta && sessao.Conectada;

    async Task AbrirTelas()
    {
        // Captures its own generation because callers reach this method after their own checks and
        // awaits.
        int esta = Volatile.Read(ref geracaoDaTela);
        if (!PodeSeguir(esta)) return; // o dono saiu no meio: nada reabre a janela
        Login.Visibility = Visibility.Hidden;
        Escolha.Visibility = Visibility.Hidden;
        Espera.Visibility = Visibility.Visible;
        Aviso.Text = "Abrindo as telas…";
        TentarDeNovo.Visibility = Visibility.Hidden;
        // Once WebView2 exists, reopening only navigates again, and Concluida swaps the panels
        // when the page loads.
        if (webPronto && Telas.CoreWebView2 != null)
        {
            Telas.CoreWebView2.Navigate(pagina.AbsoluteUri);
            return;
        }
        try
        {
            // The WebView2 user data lives in a fixed folder under LocalApplicationData, so its
            // profile persists across runs.
            string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Agents Hub Orquestrador", "WebView2");
            CoreWebView2Environment ambiente = await CoreWebView2Environment.CreateAsync(null, raiz);
            await Telas.EnsureCoreWebView2Async(ambiente);
            CoreWebView2? web = Telas.CoreWebView2;
            if (web == null)
            {
                Mostrar("O WebView2 do Windows não está disponível.");
                return;
            }
            // Handlers are attached only here, guarded by webPronto, so each fires once per
            // navigation. They are attached even after a sign-out, so the next opening only
            // navigates.
            webPronto = true;
            web.NavigationStarting += Navegando;
            web.FrameNavigationStarting += QuadroNavegando;
            web.NewWindowRequested += JanelaNova;
            web.NavigationCompleted += Concluida;
            if (!PodeSeguir(esta)) return; // o dono saiu enquanto o WebView2 aquecia: nada reabre a janela
            web.Navigate(pagina.AbsoluteUri);
        }
        catch (Exception) { Mostrar("O WebView2 do Windows não está disponível."); }
    }

    async void Tentar(object remetente, RoutedEventArgs evento)
    {
        // After a clone failure, or without a working WebView2, retrying runs the whole Seguir
        // flow again. Otherwise it only navigates.
        if (cloneFalhou || !webPronto || Telas.CoreWebView2 == null)
        {
            // Falhou levar o projeto escolhido aqui: tenta o Seguir de novo, que conserta e abre o que couber.
            cloneFalhou = false;
            TentarDeNovo.Visibility = Visibility.Hidden;
            await Seguir();
            return;
        }
        Aviso.Text = "Abrindo as telas…";
        Telas.CoreWebView2.Navigate(pagina.AbsoluteUri);
    }

    void Concluida(object remetente, CoreWebView2NavigationCompletedEventArgs evento)
    {
        // Uma navegação que terminou depois de o login aparecer pertence à sessão antiga e não reabre a tela.
        if (Login.Visibility == Visibility.Visible) return;
        // A failed load hides the screens and shows the retry panel with a message.
        if (evento.IsSuccess)
        {
            Espera.Visibility = Visibility.Hidden;
            Telas.Visibility = Visibility.Visible;
        }
        else
        {
            Telas.Visibility = Visibility.Hidden;
            Mostrar("Não consegui abrir as telas.");
        }
    }

    void Mostrar(string texto)
    {
        Aviso.Text = texto;
        Espera.Visibility = Visibility.Visible;
        // Retry is offered only after WebView2 initialized. When it never did, the panel shows the
        // text alone.
        TentarDeNovo.Visibility = webPronto ? Visibility.Visible : Visibility.Hidden;
    }

    static void Navegando(object? remetente, CoreWebView2NavigationStartingEventArgs evento)
    {
        // O filtro mora em Nucleo.FicaNaJanela: o que não fica na janela é cancelado e, se couber, abre no
        // navegador.
        if (Uri.TryCreate(evento.Uri, UriKind.Absolute, out Uri? destino) && Nucleo.FicaNaJanela(destino)) return;
        evento.Cancel = true;
        // A cancelled navigation opens outside only when Nucleo.VaiAoNavegador accepts it.
        // Otherwise it is simply dropped.
        if (destino != null && Nucleo.VaiAoNavegador(destino)) AbrirNoNavegador(destino);
    }

    /// <summary>
    /// Um quadro interno só navega para onde a própria janela também navegaria.
    /// </summary>
    static void QuadroNavegando(object? remetente, CoreWebView2NavigationStartingEventArgs evento)
    {
        // Relative or malformed addresses are cancelled too.
        if (!Uri.TryCreate(evento.Uri, UriKind.Absolute, out Uri? destino) || !Nucleo.FicaNaJanela(destino))
            evento.Cancel = true;
    }

    static void JanelaNova(object? remetente, CoreWebView2NewWindowRequestedEventArgs evento)
    {
        evento.Handled = true; // tudo que pede janela nova abre fora, pelo critério, e nunca cria janela
        if (Uri.TryCreate(evento.Uri, UriKind.Absolute, out Uri? destino) && Nucleo.VaiAoNavegador(destino))
            AbrirNoNavegador(destino);
    }

    static void AbrirNoNavegador(Uri endereco)
    {
        try
        {
            // UseShellExecute hands the address to the registered default handler. The returned
            // process, if any, is disposed at once.
            ProcessStartInfo inicio = new(endereco.AbsoluteUri) { UseShellExecute = true };
            Process.Start(inicio)?.Dispose();
        }
        catch (Exception) { /* sem navegador padrão registrado: nada a fazer aqui */ }
    }
}
