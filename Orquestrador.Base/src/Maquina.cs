/*
 * Runs a background loop that, while the machine folder holds a Portal project, keeps a local
 * listener open, keeps re-registering it with the Portal, and periodically runs a pass of the card
 * cycle. Ligar starts the loop. Whenever the project in the folder changes, Rodar rebuilds the
 * Ligacao, the Escuta and the Ciclo, and it times registration and passes from a single clock.
 * Commands arrive through Executar and AcaoDaTela and go to the live Ciclo when there is one;
 * otherwise pause and agent settings are written straight into ciclo.json. The trava lock guards
 * the fields shared between the loop and its callers, and the montagem semaphore keeps a cycle
 * build and a cycle release from running at the same time. Dispose calls Soltar before it releases
 * that semaphore.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// A máquina: um laço que, por projeto do Portal na pasta, sobe a ligação e a
/// escuta local, cumpre os comandos, grava a situação e roda a passada do ciclo.
///
/// A bandeja conversa com ela pelos métodos <see cref="Painel"/>,
/// <see cref="AcaoDaTela"/> e <see cref="Situacao"/>.
/// </summary>
public sealed class Maquina : IComandada, IDisposable
{
    /// <summary>O arquivo do ciclo pausado e dos agentes.</summary>
    public const string ArquivoDoCiclo = "ciclo.json";

    private readonly Uri portal;
    private readonly string ambiente;
    private readonly string nome;
    private readonly string pasta;
    private readonly string versao;
    private readonly ICofre cofre;
    /// <summary>
    /// Passed unchanged to each Ligacao and to Jira.Conectar.
    /// </summary>
    private readonly HttpMessageHandler? rede;
    /// <summary>
    /// Every interval decision and every stored timestamp reads this clock, so replacing it
    /// controls all timing in the class.
    /// </summary>
    private readonly Func<DateTimeOffset> agora;
    /// <summary>
    /// When set, this replaces the discovered private address, both as the published address and as
    /// the source of the listening port.
    /// </summary>
    private readonly string? enderecoFixo;
    /// <summary>
    /// Handed to Escuta.Abrir on every open. An empty string is normalised to null in the
    /// constructor.
    /// </summary>
    private readonly string? ipDoPortal;
    /// <summary>
    /// Sets the re-registration period. When a custom passada is given, it also sets the wait
    /// between passes.
    /// </summary>
    private readonly TimeSpan intervalo;
    /// <summary>
    /// When set, each pass runs this delegate instead of building and running the Ciclo, and it
    /// runs even when no project is configured.
    /// </summary>
    private readonly Func<Task>? passada;
    private readonly Func<string> atualizar;

    /// <summary>
    /// fonte and loop are set together by Ligar and cleared together by Soltar, always under trava.
    /// A null fonte is how AbrirEscuta knows the loop is off.
    /// </summary>
    private CancellationTokenSource? fonte;
    private Task? loop;
    private Escuta? escuta;
    /// <summary>
    /// ciclo and projetoDoCiclo change together under trava, set in GarantirCiclo and cleared in
    /// SoltarCiclo. projetoDoCiclo records the project the live cycle was built for.
    /// </summary>
    private Ciclo? ciclo;
    /// <summary>
    /// Lazily created by HistoricoCompartilhado. It is reset to null when the project changes, so
    /// the next project gets a fresh instance.
    /// </summary>
    private Historico? historicoAtual;
    private string? projetoDoCiclo;
    private readonly object trava = new();
    /// <summary>
    /// Held across awaits in GarantirCiclo and SoltarCiclo, which a lock statement cannot do. This
    /// keeps a build and a release from overlapping.
    /// </summary>
    private readonly SemaphoreSlim montagem = new(1, 1);

    public Maquina(
        Uri portal,
        string ambiente,
        string nome,
        string pasta,
        string versao,
        ICofre cofre,
        HttpMessageHandler? rede = null,
        Func<DateTimeOffset>? agora = null,
        string? endereco = null,
        string? ipDoPortal = null,
        TimeSpan? intervalo = null,
        Func<Task>? passada = null,
        Func<string>? atualizar = null)
    {
        // Only the required arguments are checked. The optional ones fall back to defaults below.
        ArgumentNullException.ThrowIfNull(portal);
        ArgumentNullException.ThrowIfNull(ambiente);
        ArgumentNullException.ThrowIfNull(nome);
        ArgumentNullException.ThrowIfNull(pasta);
        ArgumentNullException.ThrowIfNull(versao);
        ArgumentNullException.ThrowIfNull(cofre);
        this.portal = portal;
        this.ambiente = ambiente;
        // nome and versao are kept as Sessao.Limpo returns them, with 120 and 40 as its limit
        // argument, so every later use sees the same text.
        this.nome = Sessao.Limpo(nome, 120);
        this.pasta = pasta;
        this.versao = Sessao.Limpo(versao, 40);
        this.cofre = cofre;
        this.rede = rede;
        this.agora = agora ?? (() => DateTimeOffset.UtcNow);
        // A blank or whitespace-only endereco counts as none, and the address is then discovered
        // again at each registration.
        this.enderecoFixo = string.IsNullOrWhiteSpace(endereco) ? null : endereco.Trim();
        this.ipDoPortal = string.IsNullOrEmpty(ipDoPortal) ? null : ipDoPortal;
        this.intervalo = intervalo ?? TimeSpan.FromMinutes(5);
        this.passada = passada;
        this.atualizar = atualizar ??
                         (() => "a atualização automática só funciona na montagem de produção");
    }

    /// <summary>
    /// Soltar runs first because SoltarCiclo waits on montagem, which would fail once the semaphore
    /// is disposed. A build or release still running in the background keeps it undisposed.
    /// </summary>
    public void Dispose()
    {
        Soltar();
        if (montagem.Wait(0)) montagem.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Liga o laço do ciclo sobre o projeto do Portal na pasta da
    /// máquina. Sem um projeto na pasta não há nada a rodar e o laço não
    /// sobe.</summary>
    public void Ligar()
    {
        // The project is checked once, here. If the folder has no project at this moment, the loop
        // never starts, and a project added later needs another Ligar.
        if (ProjetoPortal.ProjetoAtual(pasta) is null) return;
        lock (trava)
        {
            // A second Ligar while the loop is running does nothing.
            if (loop is not null) return;
            fonte = new CancellationTokenSource();
            // The token is read here, under trava, so the task never reads a field that Soltar
            // or a later Ligar has changed.
            CancellationToken sinal = fonte.Token;
            loop = Task.Run(() => Rodar(sinal));
        }
    }

    /// <summary>O endereço de escuta local correspondente ao endereço publicado
    /// da máquina, desde que seja uma URL absoluta com porta explícita: no
    /// laboratório, só o loopback; fora dele, só um IP da rede interna, com a
    /// escuta em todas as interfaces.
    /// </summary>
    public static (string Host, int Porta)? EscutaDe(string ambiente,
                                                     string enderecoDaMaquina)
    {
        ArgumentNullException.ThrowIfNull(ambiente);
        ArgumentNullException.ThrowIfNull(enderecoDaMaquina);
        // Uri fills in the scheme's default port when none is written, so PortaExplicita checks
        // that a port was actually written in the text.
        if (!Uri.TryCreate(enderecoDaMaquina, UriKind.Absolute, out var uri) ||
            !PortaExplicita(enderecoDaMaquina, uri))
            return null;
        // The environment is compared exactly and case-sensitively. In the lab the host is not
        // checked at all; only its port is kept.
        if (ambiente == "laboratorio")
            return ("127.0.0.1", uri.Port);
        return IPAddress.TryParse(uri.Host, out var ip) && IpInterno(ip)
            ? ("0.0.0.0", uri.Port)
            : null;
    }

    /// <summary>Interno estrito: as faixas privadas da RFC 1918 (10.0.0.0/8,
    /// 172.16.0.0/12 e 192.168.0.0/16). Link-local, loopback e público não
    /// passam.</summary>
    public static bool IpInterno(IPAddress endereco)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        // Only IPv4 passes. Every IPv6 address, including an IPv4-mapped one, returns false.
        if (endereco.AddressFamily != AddressFamily.InterNetwork) return false;
        var octetos = endereco.GetAddressBytes();
        return octetos[0] switch
        {
            10 => true,
            172 when octetos[1] is >= 16 and <= 31 => true,
            192 => octetos[1] == 168,
            _ => false,
        };
    }

    /// <summary>Larga o laço, fecha a escuta da Máquina e solta o ciclo antes
    /// do <see cref="Dispose"/>.</summary>
    public void Soltar()
    {
        CancellationTokenSource? cancelar;
        Task? parar;
        // The fields are taken and cleared under trava, so a Ligar that arrives afterwards starts
        // a new loop instead of finding this one.
        lock (trava)
        {
            cancelar = fonte;
            fonte = null;
            parar = loop;
            loop = null;
        }
        // Cancelling ends the loop's Task.Delay. The listener is closed next, so that no new calls
        // arrive while the loop winds down.
        cancelar?.Cancel();
        FecharEscuta();
        try
        {
            // 15s é folga: escuta já fechada, só resta uma chamada de rede
            // encerrando. Descarte não pode travar por mais do que isso.
            parar?.Wait(TimeSpan.FromSeconds(15));
        }
        catch (Exception)
        {
        }

        try
        {
            // The cycle gets 1 s to finish its work. The outer 2 s also covers waiting for
            // montagem. If that runs out, Soltar moves on and the release finishes in the
            // background.
            SoltarCiclo(TimeSpan.FromSeconds(1)).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
        }
        // The source is disposed last, after the loop has stopped or its wait has run out.
        cancelar?.Dispose();
    }

    /// <summary>A situação da máquina: com ciclo vivo, a dele; sem ciclo, a dos
    /// arquivos (pausa e agentes) e da pasta (projeto), sem execução em
    /// curso.</summary>
    public Task<SituacaoDaMaquina> Situacao()
    {
        // A live cycle answers for itself. Otherwise the answer comes from ciclo.json and the
        // folder, with no active executions.
        var chefe = CicloAtual();
        if (chefe is not null) return chefe.Situacao();
        // The file is read under trava, so this never reads it in the middle of a GravarPausa or
        // GravarAgentes write.
        lock (trava)
        {
            var dadosDoCiclo = LerCiclo();
            // The machine counts as paused only when "pausada" holds an object; any other value
            // reads as "livre".
            var pausada = dadosDoCiclo["pausada"] is JsonObject;
            // With no project in the folder, the project reads as an empty string, and the agents
            // default to one of each when AgentesConfig.Ler returns null.
            var projeto = ProjetoPortal.ProjetoAtual(pasta) ?? string.Empty;
            return Task.FromResult(new SituacaoDaMaquina(
                versao,
                pausada ? "pausada" : "livre",
                projeto,
                AgentesConfig.Ler(dadosDoCiclo["agentes"]) ?? new AgentesConfig(AgentesConfig.Padrao, AgentesConfig.Padrao, AgentesConfig.Padrao),
                Array.Empty<ExecucaoAtiva>()));
        }
    }

    /// <summary>Cumpre um comando; a resposta é o texto para a pessoa.</summary>
    public async Task<string> Executar(Comando comando)
    {
        ArgumentNullException.ThrowIfNull(comando);
        switch (comando.Acao)
        {
            case "atualizar":
                return atualizar();
            case "verificar":
                return "aplicativo: ok";
            case "ciclo":
                // "ciclo" builds the cycle on demand. A build failure reaches the caller as its
                // exception. If the cycle is released between the build and ExigirCiclo, the
                // caller gets the same message as a missing queue status.
                await GarantirCiclo().ConfigureAwait(false);
                return await ExigirCiclo().Executar(comando).ConfigureAwait(false);
            case "pausar" or "retomar" or "agentes":
                // Com ciclo vivo a ação passa por ele; sem ciclo, vai ao arquivo.
                var ciclo = CicloAtual();
                return ciclo is not null
                    ? await ciclo.Executar(comando).ConfigureAwait(false)
                    : ExecutarNoArquivo(comando);
            default:
                // Any other action, including an empty string, is rejected.
                throw new InvalidOperationException("comando fora do contrato");
        }
    }

    /// <summary>A resposta do Painel para a bandeja: o endereço da tela, o estado
    /// e a situação do ciclo, o bloqueio de card novo, o último contato com o
    /// Portal, o volume da fila e o intervalo da passada.</summary>
    public JsonObject Painel(string enderecoDoPainel)
    {
        ArgumentNullException.ThrowIfNull(enderecoDoPainel);
        // Each call rereads the project and opens a new Historico, so the panel reflects the
        // folder as it is now.
        var projeto = ProjetoPortal.ProjetoAtual(pasta);
        var historico = new Historico(pasta);
        EstadoDoCiclo estado;
        SituacaoDaMaquina? situacao = null;
        var cicloVivo = CicloAtual();
        if (cicloVivo is not null)
        {
            estado = cicloVivo.Estado;
            // Waits synchronously on the live cycle's situation.
            situacao = cicloVivo.Situacao().GetAwaiter().GetResult();
        }
        else
        {
            estado = new EstadoDoCiclo(pasta);
        }
        var bloqueado = false;
        // With no project, bloqueado stays false. With a project, a short-lived ProjetoPortal asks
        // the Portal and is disposed at once.
        if (projeto is not null)
            using (var conexao = new ProjetoPortal(portal, projeto, nome, pasta, cofre, null, agora))
                bloqueado = conexao.BloqueiaCardNovo();
        var contato = ContatoDoPortal(historico);
        var fila = historico.ContarFila(OrigemDoPortal());
        // Split('|')[0] keeps only the Portal URL from the queue origin. The interval is passed in
        // whole minutes, so 2.5 minutes becomes 2.
        return Orquestrador.Base.Painel.Montar(nome, versao, pasta, enderecoDoPainel, projeto,
            OrigemDoPortal().Split('|')[0], historico, estado, situacao,
            f => Executores.Achar(f) is not null, bloqueado, contato.Motivo, contato.Ultimo,
            contato.Ok, fila.Eventos, fila.Separados, (int)IntervaloDoCiclo().TotalMinutes,
            agora());
    }

    /// <summary>Uma ação disparada pela tela, com agentes e motivo quando houver;
    /// segue o mesmo caminho de <see cref="Executar"/>.</summary>
    public Task<string> AcaoDaTela(JsonObject pedido)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        var acao = Texto(pedido, "acao");
        // A missing "acao", or one that is not a string, is rejected with the same message as an
        // unknown command.
        if (string.IsNullOrEmpty(acao)) throw new InvalidOperationException("comando fora do contrato");
        // "agentes" and "motivo" are optional; each is null when it is absent.
        return Executar(new Comando(acao, AgentesConfig.Ler(pedido["agentes"]), Texto(pedido, "motivo")));
    }

    /// <summary>Descobre o endereço privado da máquina na rede: o endereço
    /// de origem que o sistema escolhe ao abrir uma conexão de saída, sem
    /// mandar nada (UDP não liga de verdade e o destino não precisa estar
    /// acessível). Devolve a URL pronta ou <c>null</c> quando não descobriu:
    /// sem rede, sem portal ou com um endereço que não é da rede interna nunca
    /// há um valor aproximado escolhido no lugar da pessoa.</summary>
    internal static string? EnderecoPrivado(Uri portal, int porta)
    {
        ArgumentNullException.ThrowIfNull(portal);
        try
        {
            // This is an IPv4 UDP socket. Connect only selects a route and a source address, so no
            // packet is sent.
            using var soquete = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
                                           ProtocolType.Udp);
            // Uri.Port is -1 for a scheme with no known default port, and 443 is used in that
            // case.
            soquete.Connect(portal.DnsSafeHost, portal.Port > 0 ? portal.Port : 443);
            if (soquete.LocalEndPoint is IPEndPoint local && IpInterno(local.Address))
                return $"http://{local.Address}:{porta}";
        }
        catch (Exception)
        {
        }
        // A DNS failure, a missing route, a non-internal source address or any socket error all
        // end here with null.
        return null;
    }

    /// <summary>O laço do ciclo: uma passada e a espera. Ao trocar de projeto,
    /// ligação, escuta e ciclo sobem de novo; o registro no Portal e a passada
    /// seguem cada um o seu intervalo, medidos pelo mesmo relógio.</summary>
    private async Task Rodar(CancellationToken token)
    {
        Ligacao? ligacao = null;
        // subindo is the project the current Ligacao and listener were built for. It starts as
        // null, so the first pass that has a project triggers a build.
        string? subindo = null;
        // MinValue marks registration or a pass as due immediately.
        DateTimeOffset ultimaSubida = DateTimeOffset.MinValue;
        DateTimeOffset ultimaPassada = DateTimeOffset.MinValue;
        // The registration currently in flight. It is not awaited inside the loop, so commands
        // keep being served while it runs.
        Task? subida = null;
        TimeSpan esperaDoCiclo;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // If anything below throws before the wait is computed, the loop waits one
                    // full intervalo.
                    esperaDoCiclo = intervalo;
                    try
                    {
                        var projeto = ProjetoPortal.ProjetoAtual(pasta);
                        // A project appearing, disappearing or changing all count as a change.
                        if (!string.Equals(projeto, subindo, StringComparison.Ordinal))
                        {
                            // A escuta de um projeto não atende o repositório do
                            // outro: ligação, escuta e ciclo sobem com o projeto.
                            await EsperarSubida(subida).ConfigureAwait(false);
                            subida = null;
                            FecharEscuta();
                            ligacao?.Dispose();
                            ligacao = null;
                            // Troca de projeto: o ciclo do anterior para e é
                            // descartado com o seu histórico.
                            if (projeto is null ||
                                (projetoDoCiclo is not null &&
                                 !string.Equals(projeto, projetoDoCiclo, StringComparison.Ordinal)))
                            {
                                await SoltarCiclo(TimeSpan.FromSeconds(1))
                                    .ConfigureAwait(false);
                                // The reset happens before the new Ligacao is created, so the new
                                // project gets a fresh Historico from HistoricoCompartilhado.
                                lock (trava) historicoAtual = null;
                            }
                            if (projeto is not null)
                                ligacao = new Ligacao(portal, ambiente, nome, projeto, versao,
                                                      pasta, cofre, HistoricoCompartilhado(),
                                                      rede: rede, agora: agora);
                            subindo = projeto;
                            // Both timestamps go back to MinValue, so registration and the first
                            // pass for the new project are due at once.
                            ultimaSubida = DateTimeOffset.MinValue;
                            ultimaPassada = DateTimeOffset.MinValue;
                        }
                        var em = agora();
                        if (ligacao is not null && projeto is not null &&
                            em - ultimaSubida >= intervalo)
                        {
                            // The time is stamped before the attempt, so a failed address
                            // discovery also waits a full intervalo before trying again.
                            ultimaSubida = em;
                            var ondeOuvir = enderecoFixo ??
                                            EnderecoPrivado(portal, Homologacao.PortaDasChamadas);
                            // An address without an explicit port, or one that is not internal
                            // outside the lab, skips both the listener and the registration for
                            // this round.
                            if (ondeOuvir is not null &&
                                EscutaDe(ambiente, ondeOuvir) is { } ouvir)
                            {
                                // This does nothing while a listener is already open, so later
                                // rounds only re-register.
                                AbrirEscuta(ouvir, projeto);
                                // A subida pode pender um tempo no portal; enquanto
                                // ela corre o laço volta a cumprir comando.
                                if (subida is null || subida.IsCompleted)
                                    subida = ligacao.Subir(ondeOuvir);
                            }
                        }
                        // Without this, while nothing has ever registered, faltaEscuta below would
                        // stay at zero and the loop would spin with no wait.
                        if (ultimaSubida == DateTimeOffset.MinValue) ultimaSubida = em;
                        // A espera da passada vem dos parâmetros do Portal; com
                        // uma passada própria, vale o intervalo da máquina.
                        var esperaDoChefe = passada is null ? IntervaloDoCiclo() : intervalo;
                        if (em - ultimaPassada >= esperaDoChefe)
                        {
                            // The pass is stamped at its start, so its running time counts against
                            // the wait. Example: with a 5-minute interval, a pass that takes 2
                            // minutes leaves about 3 minutes of wait.
                            ultimaPassada = agora();
                            try
                            {
                                if (passada is not null)
                                    await passada().ConfigureAwait(false);
                                else if (projeto is not null)
                                {
                                    // An incomplete configuration makes GarantirCiclo throw. The
                                    // catch below absorbs that, and the build is tried again on
                                    // the next pass.
                                    await GarantirCiclo().ConfigureAwait(false);
                                    // If the cycle was released concurrently, the pass is skipped.
                                    await (CicloAtual()?.Passada() ?? Task.CompletedTask).ConfigureAwait(false);
                                }
                            }
                            catch (Exception)
                            {
                                // Uma passada sem projeto ou com o Portal fora do ar não
                                // derruba o laço; a próxima tenta de novo.
                            }
                        }
                        // Espera o que falta do intervalo mais próximo, da escuta
                        // ou da passada, em vez de um atraso fixo.
                        var depois = agora();
                        // Example: intervalo is 5 min and esperaDoChefe is 10 min; registration
                        // was 2 min ago and the pass 4 min ago. faltaEscuta is 3 and faltaPassada
                        // is 6, so the loop waits 3 min.
                        var faltaEscuta = intervalo - (depois - ultimaSubida);
                        var faltaPassada = esperaDoChefe - (depois - ultimaPassada);
                        if (faltaEscuta < TimeSpan.Zero) faltaEscuta = TimeSpan.Zero;
                        if (faltaPassada < TimeSpan.Zero) faltaPassada = TimeSpan.Zero;
                        esperaDoCiclo = faltaEscuta < faltaPassada
                            ? faltaEscuta
                            : faltaPassada;
                    }
                    catch (Exception)
                    {
                    }

                    // Cancellation ends the delay with OperationCanceledException, which breaks
                    // the loop. A zero wait simply goes round again.
                    await Task.Delay(esperaDoCiclo, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            // The listener is not closed here; Soltar closes it. Only the pending registration and
            // the Ligacao are cleaned up.
            await EsperarSubida(subida).ConfigureAwait(false);
            ligacao?.Dispose();
        }
    }

    private static async Task EsperarSubida(Task? subida)
    {
        if (subida is null) return;
        try
        {
            // A failed registration is dropped, and the next interval starts a new one.
            await subida.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Levanta a escuta local no endereço dado, se ainda não houver
    /// uma e o laço estiver ligado. Uma falha ao abrir não derruba o
    /// laço.</summary>
    private void AbrirEscuta((string Host, int Porta) onde, string projeto)
    {
        lock (trava)
        {
            // A null fonte means Soltar has already run, so no listener is opened after shutdown.
            if (escuta is not null || fonte is null) return;
            try
            {
                var aberta = Escuta.Abrir(onde.Host == "0.0.0.0" ? IPAddress.Any : IPAddress.Parse(onde.Host),
                                          onde.Porta, ipDoPortal,
                                          TimeSpan.FromSeconds(10),
                                          new Chamadas(nome, projeto, cofre, this, agora));
                if (fonte is null)
                {
                    // A listener that finds the loop already stopped is disposed instead of kept.
                    aberta.Dispose();
                    return;
                }
                // A failed open, for example a port already in use, leaves escuta null, so the
                // next registration round tries again.
                escuta = aberta;
            }
            catch (Exception)
            {
            }
        }
    }

    private void FecharEscuta()
    {
        Escuta? aos_poucos;
        lock (trava)
        {
            // The listener is taken under trava but disposed outside it, so its shutdown does not
            // block other users of the lock.
            aos_poucos = escuta;
            escuta = null;
        }
        aos_poucos?.Dispose();
    }

    /// <summary>Cumpre pausa, retomada e agentes sem ciclo vivo, gravando no
    /// arquivo do ciclo na pasta da Máquina.</summary>
    private string ExecutarNoArquivo(Comando comando) => comando.Acao switch
    {
        "pausar" => PausarAte(comando.Motivo ?? string.Empty),
        "retomar" => RetomarDaPausa(),
        "agentes" when comando.Agentes is not null => TrocarAgentes(comando.Agentes),
        "agentes" => throw new InvalidOperationException("parâmetro fora da regra"),
        _ => throw new InvalidOperationException("comando fora do contrato"),
    };

    private string PausarAte(string motivo)
    {
        // Writing a pause again replaces the earlier one. A null motivo is stored as an empty
        // string.
        GravarPausa(motivo);
        return "Máquina pausada. O agente que está trabalhando termina o card atual; nenhum card novo será pego.";
    }

    /// <summary>A volta da pausa tira a pausa do arquivo do ciclo.</summary>
    private string RetomarDaPausa()
    {
        // The file is rewritten even when there was no pause.
        LimparPausa();
        return "Máquina retomada.";
    }

    private string TrocarAgentes(AgentesConfig agentes)
    {
        GravarAgentes(agentes);
        return agentes.Texto();
    }

    /// <summary>Monta o ciclo do projeto: a configuração do Portal, o Jira, o
    /// git, o repositório e os prompts dos agentes. Paralelo a
    /// <see cref="SoltarCiclo"/>. Um ciclo já montado fica; uma montagem que
    /// falha não deixa meio ciclo vivo e é tentada de novo na próxima
    /// passada.</summary>
    private async Task GarantirCiclo()
    {
        // The semaphore stays held through the Jira connection, so a concurrent SoltarCiclo waits
        // until the build ends.
        await montagem.WaitAsync().ConfigureAwait(false);
        try
        {
            // A cycle already built stays, even if the project in the file has changed. Rodar
            // releases it when it notices the change.
            if (ciclo is not null) return;
            var dados = Sessao.Ler(pasta, ProjetoPortal.Arquivo);
            var projeto = Texto(dados, "projeto");
            var plano = dados?["jira"] as JsonObject;
            var regras = RegrasDoCiclo.Ler(nome, plano, dados?["parametros"] as JsonObject);
            // The local checks (configuration, git, prompts) run before any network call to Jira.
            if (regras is null || string.IsNullOrEmpty(projeto))
                throw new InvalidOperationException("a configuração do Portal não tem o status da fila");
            var programa = Git.AcharPrograma();
            if (string.IsNullOrEmpty(programa))
                throw new InvalidOperationException("falta o git nesta máquina");
            // Os prompts vêm instalados ao lado do executável; sem eles o
            // ciclo não sobe.
            var prompts = Ciclo.PastaDosPrompts(AppContext.BaseDirectory);
            if (prompts is null || !TemPrompts(prompts))
                throw new InvalidOperationException("o app não tem os prompts dos agentes");
            Jira? cliente = null;
            try
            {
                cliente = await Jira.Conectar(
                    Texto(plano, "site") ?? string.Empty,
                    Texto(plano, "usuario") ?? string.Empty,
                    Texto(plano, "projeto") ?? string.Empty,
                    cofre, precisa: null, corrente: null, rede: rede).ConfigureAwait(false);
                var repo = dados?["repo"] as JsonObject;
                // Each project's repository sits at pasta/repositorios/<projeto>, with the remote
                // defaulting to "origin" and the base branch to "main" when they are absent or
                // empty.
                var raiz = Path.Combine(pasta, "repositorios");
                var ramoBase = Texto(repo, "base");
                var git = new Git(
                    programa,
                    Path.Combine(raiz, projeto),
                    raiz,
                    Texto(repo, "remoto") is { Length: > 0 } r ? r : "origin",
                    ramoBase is { Length: > 0 } b ? b : "main");
                // prompts was checked non-null above, and this copy is what the prompt reader
                // below captures.
                var promptsLidos = prompts;
                var contexto = new ContextoDoCiclo(
                    regras,
                    projeto,
                    versao,
                    cliente,
                    git,
                    new EstadoDoCiclo(pasta),
                    (ferramenta, papel, prompt, diretorio) => new Executores(agora).Executar(ferramenta, papel, prompt, diretorio),
                    nome => LerPrompt(promptsLidos, nome),
                    // O mesmo histórico que a máquina compartilha com a ligação.
                    historico: HistoricoCompartilhado(),
                    instalada: f => Executores.Achar(f) is not null,
                    agora: agora);
                // Once the client belongs to the context, clearing the local means the catch below
                // no longer disposes it.
                cliente = null;
                // BloqueiaCardNovo is passed as a method, so every check asks the Portal again at
                // the time it runs.
                var novo = new Ciclo(contexto, BloqueiaCardNovo);
                lock (trava)
                {
                    // The cycle and its project are published together, so readers never see one
                    // without the other.
                    ciclo = novo;
                    projetoDoCiclo = projeto;
                }
            }
            catch
            {
                // Disposes the client only when the build fails before the context takes it, then
                // rethrows so the caller sees the cause.
                cliente?.Dispose();
                throw;
            }
        }
        finally
        {
            montagem.Release();
        }
    }

    private bool BloqueiaCardNovo()
    {
        var projeto = ProjetoPortal.ProjetoAtual(pasta);
        // With no project in the folder, new cards are always blocked.
        if (projeto is null) return true;
        using var conexao = new ProjetoPortal(portal, projeto, nome, pasta, cofre,
                                              null, agora);
        return conexao.BloqueiaCardNovo();
    }

    /// <summary>O ciclo vivo que interpreta um comando do Portal; sem ciclo
    /// montado, a mesma falha de uma configuração do Portal sem fila.</summary>
    private Ciclo ExigirCiclo() => CicloAtual() ??
        throw new InvalidOperationException("a configuração do Portal não tem o status da fila");

    private Ciclo? CicloAtual()
    {
        // Reads the field under trava; the cycle returned may be released right after this
        // returns.
        lock (trava) return ciclo;
    }

    private async Task SoltarCiclo(TimeSpan limite)
    {
        await montagem.WaitAsync().ConfigureAwait(false);
        try
        {
            Ciclo? anterior;
            lock (trava)
            {
                // The fields are cleared before waiting, so no new command or pass reaches the old
                // cycle.
                anterior = ciclo;
                ciclo = null;
                projetoDoCiclo = null;
            }
            if (anterior is null) return;
            try
            {
                // A timeout or failure while waiting is swallowed, and the cycle is disposed
                // anyway once limite has passed.
                await anterior.Aguardar().WaitAsync(limite).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            anterior.Dispose();
        }
        finally
        {
            montagem.Release();
        }
    }

    /// <summary>O <see cref="Historico"/> que a máquina compartilha com o
    /// ciclo e a ligação: uma instância, criada na primeira vez que é
    /// pedida.</summary>
    private Historico HistoricoCompartilhado()
    {
        // Returns the same instance until a project change resets historicoAtual.
        lock (trava) return historicoAtual ??= new Historico(pasta);
    }

    /// <summary>O intervalo da passada planejada, em minutos, vindo dos
    /// parâmetros do Portal; sem valor válido, 5 minutos.</summary>
    private TimeSpan IntervaloDoCiclo()
    {
        // The file is reread on every call, so a change in the Portal parameters takes effect at
        // the next pass.
        JsonNode? valor =
            ((Sessao.Ler(pasta, ProjetoPortal.Arquivo)?["parametros"]) as JsonObject)?["ciclointervalomin"];
        if (valor is JsonValue escalar)
        {
            // Examples: 10 gives 10 min, 2.5 gives 2.5 min, and 0, -3 or 0.5 all fall back to 5
            // min.
            if (escalar.TryGetValue<int>(out var minutos) && minutos > 0)
                return TimeSpan.FromMinutes(minutos);
            if (escalar.TryGetValue<double>(out var fracao) && fracao >= 1)
                return TimeSpan.FromMinutes(fracao);
        }
        return TimeSpan.FromMinutes(5);
    }

    /// <summary>Última conversa bem-sucedida e motivo da última falha,
    /// guardados pelo cliente do Portal no histórico da máquina.</summary>
    private static (string? Ultimo, string? Motivo, bool Ok) ContatoDoPortal(Historico historico)
    {
        // "portal_ligacao" holds a JSON object. Invalid JSON, or a value that is not an object, is
        // read as an empty object.
        var guardado = historico.Meta(Ligacao.MetaLigacao);
        var dados = new JsonObject();
        if (!string.IsNullOrEmpty(guardado))
        {
            try
            {
                dados = JsonNode.Parse(guardado) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
            }
        }
        var ultimo = Texto(dados, "ultimo_ok");
        var motivo = Texto(dados, "motivo");
        // Example: with ultimo_ok set and no motivo, Ok is true. With both set, Ok is false even
        // though a success was recorded.
        return (ultimo, motivo, !string.IsNullOrEmpty(ultimo) && string.IsNullOrEmpty(motivo));
    }

    /// <summary>A identidade da fila no histórico desta máquina: a URL do
    /// Portal sem a barra final, a barra vertical e o ambiente.</summary>
    private string OrigemDoPortal()
    {
        // AbsoluteUri ends a root URI with '/', so every trailing slash is removed before the
        // ambiente is appended.
        var url = portal.AbsoluteUri;
        while (url.EndsWith('/')) url = url[..^1];
        return url + "|" + ambiente;
    }

    /// <summary>A lista de prompts que o ciclo da máquina precisa para subir —
    /// os mesmos nomes <see cref="LerPrompt"/> procura na pasta montada.</summary>
    private static readonly string[] PromptsDoCiclo =
    {
        "analista.md", "analista-ux.md", "dev-geral.md", "revisor-teste.md",
        "ux.md", "revisor-ux.md",
    };

    private static bool TemPrompts(string pastaDosPrompts)
    {
        // Every prompt in the list must exist; a single missing file stops the cycle build.
        foreach (var nome in PromptsDoCiclo)
            if (!File.Exists(Path.Combine(pastaDosPrompts, nome))) return false;
        return true;
    }

    private static string LerPrompt(string pastaDosPrompts, string nome)
    {
        var caminho = Path.Combine(pastaDosPrompts, nome);
        // A montagem já exigiu que os prompts do conjunto do ciclo existam;
        // faltar um na passada é cair fora do contrato, não cair em branco.
        if (!File.Exists(caminho))
            throw new InvalidOperationException("o app não tem os prompts dos agentes");
        // The file is read in full on every call, so edits on disk show up at the next read.
        return File.ReadAllText(caminho);
    }

    /// <summary>Um campo de texto do objeto: ausente ou de outro tipo dá
    /// <c>null</c>.</summary>
    private static string? Texto(JsonObject? objeto, string campo) => objeto?[campo]?
        .GetValueKind() == JsonValueKind.String
            ? objeto![campo]!.GetValue<string>()
            : null;

    private void GravarPausa(string motivo)
    {
        // The read-modify-write runs under trava, so concurrent writers never lose each other's
        // fields in ciclo.json.
        lock (trava)
        {
            var dadosDoCiclo = LerCiclo();
            dadosDoCiclo["pausada"] = new JsonObject
                {
                    ["por"] = "portal",
                    ["motivo"] = motivo,
                    ["em"] = Datas.Iso(agora()),
                };
            Sessao.Gravar(pasta, ArquivoDoCiclo, dadosDoCiclo);
        }
    }

    private void LimparPausa()
    {
        lock (trava)
        {
            var dadosDoCiclo = LerCiclo();
            // Removing an absent key changes nothing, but the file is still written.
            dadosDoCiclo.Remove("pausada");
            Sessao.Gravar(pasta, ArquivoDoCiclo, dadosDoCiclo);
        }
    }

    private void GravarAgentes(AgentesConfig agentes)
    {
        lock (trava)
        {
            var dadosDoCiclo = LerCiclo();
            // The whole "agentes" object is replaced with the three counts.
            dadosDoCiclo["agentes"] = new JsonObject
                {
                    ["grok"] = agentes.Grok,
                    ["claude"] = agentes.Claude,
                    ["codex"] = agentes.Codex,
                };
            Sessao.Gravar(pasta, ArquivoDoCiclo, dadosDoCiclo);
        }
    }

    /// <summary>
    /// Falls back to an empty object when Sessao.Ler returns null.
    /// </summary>
    private JsonObject LerCiclo() => Sessao.Ler(pasta, ArquivoDoCiclo) ?? new JsonObject();

    private static bool PortaExplicita(string texto, Uri uri)
    {
        if (!uri.IsDefaultPort) return true;
        var porta = ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return texto.Contains(uri.Host + porta, StringComparison.OrdinalIgnoreCase);
    }
}
