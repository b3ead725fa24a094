/*
 * Holds the app's session with the Portal. Comecar registers a PKCE request keyed by a random
 * state and builds the authorize address. Concluir checks the browser's return against that
 * request and exchanges the code; Entrar wraps both around a local listener. Renovar trades the
 * refresh token kept in the vault for an access token held in memory. All changing session state
 * is guarded by trava: pending requests, the renewal and exchange in flight, the access token, its
 * expiry and the epoch. Sair bumps the epoch, so a renewal or exchange already in flight sets its
 * access token aside for revocation instead of keeping it, then waits for both before revoking and
 * forgetting.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>A sessão do aplicativo no Portal: a entrada pelo navegador (PKCE com retorno local), a renovação, a saída e o
/// espelho do pareamento da máquina. A confiança mora no cofre (<see cref="ItemDaMaquina"/> e <see cref="ItemDaSessao"/>);
/// os arquivos da pasta são só espelhos.</summary>
public sealed partial class Sessao : IDisposable
{
    /// <summary>Chave do cofre para a sessão viva do aplicativo. Só o app grava aqui.</summary>
    public const string ItemDaSessao = "agents-hub-sessao-do-aplicativo";
    /// <summary>Chave do cofre para a credencial da máquina — a que dá acesso ao Portal.</summary>
    public const string ItemDaMaquina = "agents-hub-portal";
    /// <summary>Arquivo do espelho da marca da credencial: a marca do que foi gravado no cofre, o Nome da Máquina e a
    /// lista de escopos. Não é segredo.</summary>
    public const string ArquivoDaMarca = "pareamento.json";
    /// <summary>Arquivo do espelho da ligação: guarda a <c>concessao</c> da máquina (prazo e marca).</summary>
    public const string ArquivoDaLigacao = "ligacao.json";

    /// <summary>Por quanto tempo um pedido de entrada nasce vivo.</summary>
    public static readonly TimeSpan PrazoDoPedido = TimeSpan.FromSeconds(600);

    // O único papel de aplicativo que o app usa.
    private const string Aplicativo = "orquestrador";
    private const string CaminhoDoToken = "api/auth/aplicativo/token";
    private const string CaminhoDaSaida = "api/auth/aplicativo/sair";
    /// <summary>
    /// Must stay in ordinal order. Pareada sorts the marker file's scopes ordinally and compares
    /// them item by item with this array, so reordering it, or adding an entry out of order, makes
    /// every pairing check fail.
    /// </summary>
    private static readonly string[] Escopos = ["eventos:enviar", "maquina:entrada", "projeto:ler", "prompts:ler", "segredos:ler"];
    /// <summary>Os códigos com que o Portal recusa um pareamento.</summary>
    private static readonly int[] Recusas = [400, 403, 409];

    private readonly Uri portal;
    private readonly string dispositivo;
    private readonly string pasta;
    private readonly string versao;
    private readonly ICofre cofre;
    private readonly HttpClient rede;
    private readonly Func<DateTimeOffset> agora;
    private readonly object trava = new();

    /// <summary>
    /// Pending sign-ins keyed by their state value. Each entry holds the PKCE verifier, the
    /// loopback redirect sent with it and when it started. Entries are removed when used, and
    /// pruned by Comecar once older than PrazoDoPedido.
    /// </summary>
    private readonly Dictionary<string, (string Verificador, string Redirect, DateTimeOffset Comecou)> pedidos =
        new(StringComparer.Ordinal);
    private Task<string?>? renovando;                // a renovação que está no ar (uma por vez no mais)
    private Task? trocando;                          // a troca do código que está no ar
    private string? acesso;                          // o token de acesso que está na memória
    private string? acessoParaRevogar;               // o acesso de uma sessão que chegou depois de uma saída, revogado no Sair
    /// <summary>
    /// MinValue counts as already expired, so the first Projetos or Sair call renews before using a
    /// token.
    /// </summary>
    private DateTimeOffset vence = DateTimeOffset.MinValue;
    /// <summary>
    /// Renewals and exchanges capture it when they start; a different value when they finish means
    /// a sign-out happened in between.
    /// </summary>
    private int epoca;                               // sobe a cada saída

    public string? Nome { get; private set; }        // o Nome que o Portal devolveu com a sessão
    public bool Conectada { get; private set; }      // a sessão foi aceita pelo Portal

    /// <param name="portal">O endereço do Portal (https).</param>
    /// <param name="dispositivo">O Nome da Máquina.</param>
    /// <param name="pasta">A pasta onde ficam as marcas e a ligação.</param>
    /// <param name="versao">A versão do próprio aplicativo, mandada junto dos dados da máquina.</param>
    /// <param name="cofre">Onde a credencial e a sessão são guardadas.</param>
    /// <param name="rede">O manipulador por onde o Portal chega. <see langword="null"/> pra rede do Windows; um
    /// <see cref="HttpMessageHandler"/> qualquer nos testes.</param>
    /// <param name="agora">O relógio. Os testes empurram isso.</param>
    public Sessao(Uri portal, string dispositivo, string pasta, string versao, ICofre cofre,
        HttpMessageHandler? rede = null, Func<DateTimeOffset>? agora = null)
    {
        ArgumentNullException.ThrowIfNull(portal);
        ArgumentNullException.ThrowIfNull(dispositivo);
        ArgumentNullException.ThrowIfNull(pasta);
        ArgumentNullException.ThrowIfNull(versao);
        ArgumentNullException.ThrowIfNull(cofre);
        // Only an absolute https address is accepted; anything else fails construction with
        // ErroDoPortal rather than an argument exception.
        if (!portal.IsAbsoluteUri || portal.Scheme != Uri.UriSchemeHttps)
            throw new ErroDoPortal(null, "o endereço do Portal precisa começar com https://");

        // Forces exactly one trailing slash, so relative paths resolve under the base path instead
        // of replacing its last segment: a base ending in /portal becomes /portal/, and api/...
        // then lands inside it.
        this.portal = new Uri(portal.AbsoluteUri.TrimEnd('/') + "/");
        // Cleaned to at most 120 characters. Pareada, MaquinaAceita and the marker written by
        // Parear all compare against this same cleaned form.
        this.dispositivo = Limpo(dispositivo, 120);
        this.pasta = pasta;
        this.versao = versao;
        this.cofre = cofre;
        // The client owns the handler (disposeHandler: true), so a handler passed in is disposed
        // with the session. The 10-second timeout reaches Enviar as a TaskCanceledException and
        // becomes a no-network ErroDoPortal.
        this.rede = new HttpClient(rede ?? new HttpClientHandler(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        this.agora = agora ?? (() => DateTimeOffset.UtcNow);
    }

    public void Dispose() => rede.Dispose();

    /// <summary>A entrada inteira: abre o navegador no Portal, espera o retorno local e troca o código pela sessão.</summary>
    public async Task<ResultadoDaEntrada> Entrar(Func<Uri, Task> abrir, CancellationToken cancelar)
    {
        ArgumentNullException.ThrowIfNull(abrir);
        // The listener is created first so its port can go into the redirect address, and it is
        // disposed when the sign-in ends either way.
        using var escuta = new Retorno();
        await abrir(Comecar(escuta.Porta)).ConfigureAwait(false);
        // Waits at most PrazoDoPedido, the same lifetime given to the pending request.
        IReadOnlyDictionary<string, string>? consulta = await escuta.Esperar(PrazoDoPedido, cancelar).ConfigureAwait(false);
        // A null query or a cancellation counts as a cancelled sign-in, not an error.
        if (consulta is null || cancelar.IsCancellationRequested) return new ResultadoDaEntrada(Entrada.Cancelada, null);
        return await Concluir(consulta, cancelar).ConfigureAwait(false);
    }

    /// <summary>Registra um pedido de entrada novo (e descarta os vencidos) e devolve o endereço de autorização do Portal.</summary>
    public Uri Comecar(int porta)
    {
        // 48 random bytes give a 64-character base64url verifier with no padding; the 24 bytes of
        // the state give 32 characters.
        string verificador = Aleatorio(48);
        string estado = Aleatorio(24);
        // Loopback redirect on the listener's port. It is stored with the request because the
        // token exchange must send the same value.
        string redirect = "http://127.0.0.1:" + porta.ToString(CultureInfo.InvariantCulture) + "/retorno";
        DateTimeOffset instante = agora();
        lock (trava)
        {
            // Expired requests are pruned here, on every new sign-in, since nothing else removes
            // entries whose return never arrived.
            foreach (string vencido in pedidos.Where(p => instante - p.Value.Comecou > PrazoDoPedido).Select(p => p.Key).ToList())
                pedidos.Remove(vencido);
            // The state is the key, so a return can only be matched to the request that produced
            // it.
            pedidos[estado] = (verificador, redirect, instante);
        }
        // Every value is escaped with Uri.EscapeDataString. Only the SHA-256 challenge travels;
        // the verifier stays in pedidos.
        string consulta = string.Join('&', new (string Chave, string Valor)[]
        {
            ("aplicativo", Aplicativo),
            ("dispositivo", dispositivo),
            ("redirect_uri", redirect),
            ("code_challenge", Desafio(verificador)),
            ("code_challenge_method", "S256"),
            ("state", estado),
        }.Select(p => p.Chave + "=" + Uri.EscapeDataString(p.Valor)));
        return new Uri(portal, "aplicativo/autorizar?" + consulta);
    }

    public Task<ResultadoDaEntrada> Concluir(IReadOnlyDictionary<string, string> consulta) =>
        Concluir(consulta, CancellationToken.None);

    /// <summary>Confere o retorno do navegador com o pedido guardado e troca o código pela sessão.</summary>
    public async Task<ResultadoDaEntrada> Concluir(IReadOnlyDictionary<string, string> consulta, CancellationToken cancelar)
    {
        ArgumentNullException.ThrowIfNull(consulta);
        (string Verificador, string Redirect, DateTimeOffset Comecou) pedido;
        lock (trava)
        {
            // The entry is removed before the expiry check, so each state works once: a repeated
            // or late return fails. A missing state is looked up as an empty key and fails like an
            // unknown one.
            if (!pedidos.Remove(consulta.GetValueOrDefault("state") ?? string.Empty, out pedido)
                || agora() - pedido.Comecou > PrazoDoPedido)
                throw new ErroDoPortal(null, "Pedido de entrada desconhecido ou vencido. Peça a entrada de novo pelo app.");
        }
        // An error from the Portal is honoured only after the state matched, so an unmatched error
        // return throws instead of quietly cancelling.
        if (consulta.ContainsKey("error")) return new ResultadoDaEntrada(Entrada.Cancelada, null);
        if (!consulta.TryGetValue("code", out string? codigo) || codigo.Length == 0)
            throw new ErroDoPortal(null, "O Portal não devolveu o código. Peça a entrada de novo pelo app.");

        var corpo = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tipo"] = "codigo",
            ["code"] = codigo,
            ["code_verifier"] = pedido.Verificador,
            ["redirect_uri"] = pedido.Redirect,
        };
        // The machine data from DadosDaMaquina travels in the same exchange body as the code and
        // verifier.
        foreach (KeyValuePair<string, string> dado in DadosDaMaquina()) corpo[dado.Key] = dado.Value;

        // pronto is what Sair awaits. RunContinuationsAsynchronously keeps Sair's continuation
        // from running inline inside this method's finally.
        var pronto = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        int epocaNoComeco;
        lock (trava)
        {
            // Published together with the epoch under the lock, so a Sair that bumps the epoch
            // after this point also finds this exchange to wait for.
            trocando = pronto.Task;
            epocaNoComeco = epoca;
        }
        try
        {
            // Trocar receives the epoch read above.
            return await Trocar(corpo, epocaNoComeco, cancelar).ConfigureAwait(false);
        }
        finally
        {
            lock (trava)
            {
                // Cleared only if no later exchange has replaced it.
                if (trocando == pronto.Task) trocando = null;
            }
            // Always completes with success, even when the exchange threw, so awaiting it in Sair
            // never rethrows the exchange's error.
            pronto.TrySetResult();
        }
    }

    /// <summary>Tenta renovar a sessão sem falhar; diz se ficou conectada.</summary>
    public async Task<bool> Retomar()
    {
        try
        {
            // Any ErroDoPortal is swallowed, whether no network, a refusal or a 401; other
            // exceptions still propagate.
            await Renovar().ConfigureAwait(false);
        }
        catch (ErroDoPortal)
        {
        }
        return Conectada;
    }

    /// <summary>Renova a sessão; quem chegar com uma renovação no ar espera a mesma.</summary>
    public async Task<string?> Renovar()
    {
        Task<string?> tarefa;
        // Single flight: the first caller starts RenovarAgora and later callers share its task.
        // RenovarAgora runs up to its first await while trava is still held; its own locks nest
        // because lock is reentrant on the same thread.
        lock (trava) tarefa = renovando ??= RenovarAgora();
        try
        {
            return await tarefa.ConfigureAwait(false);
        }
        finally
        {
            lock (trava)
            {
                // Every waiter gets here, but only the first clears the field, and only if it
                // still points at this task, so a renewal started afterwards is kept.
                if (renovando == tarefa) renovando = null;
            }
        }
    }

    /// <summary>Sai da conta: espera a renovação e a troca que estão no ar, revoga o acesso no Portal e esquece a sessão.</summary>
    public async Task<string> Sair()
    {
        Task<string?>? renovacao;
        Task? troca;
        lock (trava)
        {
            // Bumped first, so a renewal or exchange already in flight sees a new epoch when it
            // finishes and sets its token aside instead of keeping it.
            epoca++;
            renovacao = renovando;
            troca = trocando;
        }
        if (renovacao is not null)
        {
            try
            {
                // Its refusal does not matter here. Sair only needs it finished, so its token is
                // settled one way or the other: kept, or set aside.
                await renovacao.ConfigureAwait(false);
            }
            catch (ErroDoPortal)
            {
            }
        }
        // Never throws, because pronto always completes successfully.
        if (troca is not null) await troca.ConfigureAwait(false);

        string? revogar;
        lock (trava)
        {
            // Taken and cleared under the lock, so each set-aside token is revoked by one Sair
            // only.
            revogar = acessoParaRevogar;
            acessoParaRevogar = null;
        }
        string aviso = string.Empty;
        try
        {
            // With nothing set aside and no live access token, a renewal fetches one to revoke. It
            // starts after the bump, so it keeps its token normally. If no refresh token is stored
            // it returns null and nothing is posted.
            if (revogar is null && (acesso is null || agora() >= vence)) await Renovar().ConfigureAwait(false);
            revogar ??= acesso;
            if (revogar is not null)
                await Postar(CaminhoDaSaida, new Dictionary<string, string>(), revogar).ConfigureAwait(false);
        }
        catch (ErroDoPortal erro) when (erro.Codigo != 401)
        {
            // Any failure other than a 401 only adds this warning, and the local sign-out still
            // goes on. A 401 means the token is already invalid and is ignored silently.
            aviso = " O Portal não respondeu (" + erro.Message + "); a sessão some sozinha em 30 dias ou em Minhas sessões, no Portal.";
        }
        catch (ErroDoPortal)
        {
        }
        // Local state is forgotten whatever the Portal answered, provided any error was an
        // ErroDoPortal.
        Esquecer();
        // Also clears what ProjetoPortal keeps in the same folder and vault.
        ProjetoPortal.Esquecer(pasta, cofre);
        return "Você saiu da conta neste app." + aviso;
    }

    /// <summary>Os projetos da conta no Portal; renova a sessão antes se ela tiver vencido.</summary>
    public async Task<IReadOnlyList<(string Id, string Nome)>> Projetos()
    {
        // vence already sits 30 seconds before the real expiry, so a token about to lapse is
        // renewed first.
        if (acesso is null || agora() >= vence) await Renovar().ConfigureAwait(false);
        // Renovar returns null without throwing when no session is stored, and that case ends
        // here.
        var token = acesso ?? throw new ErroDoPortal(null, "entre pelo Portal para ver os seus projetos");
        using var pedido = new HttpRequestMessage(HttpMethod.Get, new Uri(portal, "api/aplicativo/projetos"));
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        JsonNode? json = await Enviar(pedido).ConfigureAwait(false);
        var itens = new List<(string Id, string Nome)>();
        // A body that is not an array yields an empty list rather than an error.
        var lista = json as JsonArray ?? [];
        foreach (JsonObject projeto in lista.OfType<JsonObject>())
        {
            // chave may come as a string or a number; a number keeps its JSON text, so 42 becomes
            // "42".
            string id = projeto["chave"]?.GetValueKind() is JsonValueKind.String or JsonValueKind.Number
                ? projeto["chave"]!.ToString() : string.Empty;
            string nome = projeto["nome"]?.GetValueKind() == JsonValueKind.String ? projeto["nome"]!.GetValue<string>() : string.Empty;
            // Entries without an id are dropped, and an empty or missing name falls back to the
            // id.
            if (id.Length > 0) itens.Add((id, nome.Length > 0 ? nome : id));
        }
        return itens;
    }

    /// <summary>O cofre da máquina bate com a marca gravada junto. Mesma checagem de <see cref="Pareada"/>.</summary>
    public bool PareamentoValido() => Pareada(pasta, dispositivo, cofre);

    /// <summary>O pareamento desta máquina está implantado: a credencial no cofre e, na pasta, a marca que bate com ela
    /// (os 12 primeiros dígitos do sha256), os mesmos escopos e o mesmo Nome de Máquina.</summary>
    public static bool Pareada(string pasta, string dispositivo, ICofre cofre)
    {
        ArgumentNullException.ThrowIfNull(dispositivo);
        ArgumentNullException.ThrowIfNull(cofre);
        // Read with retries; an absent or unreadable marker gives null and so false.
        JsonObject? marca = Ler(pasta, ArquivoDaMarca);
        string? segredo = cofre.Obter(ItemDaMaquina);
        // Every field must exist with the right JSON kind. After Esquecer the marker is an empty
        // object, so this fails until a new pairing writes it again.
        if (marca is null || segredo is null
            || marca["token"] is not { } token || token.GetValueKind() != JsonValueKind.String
            || marca["maquina"] is not { } maquina || maquina.GetValueKind() != JsonValueKind.String
            || marca["escopos"] is not JsonArray escopos) return false;
        // Non-string entries become empty strings and then fail the comparison. Sorting makes the
        // file's order irrelevant, but duplicate or extra scopes still fail.
        var doArquivo = escopos.Select(e => e?.GetValueKind() == JsonValueKind.String ? e.GetValue<string>() : string.Empty)
            .Order(StringComparer.Ordinal).ToArray();
        // The device name is cleaned with the same 120 limit as in the constructor, so the static
        // check and the instance check agree.
        return maquina.GetValue<string>() == Limpo(dispositivo, 120)
            && doArquivo.SequenceEqual(Escopos)
            && token.GetValue<string>() == Marca(segredo);
    }

    /// <summary>Os dados da máquina mandados na entrada: a instância (um GUID gravado uma vez na pasta), o nome do host,
    /// a versão do Windows e a do próprio aplicativo.</summary>
    public IReadOnlyDictionary<string, string> DadosDaMaquina()
    {
        string? host = Dns.GetHostName();
        // Cleaned to 200 characters; if nothing is left, the device name is sent as the hostname
        // instead.
        string hostname = Limpo(host is null ? string.Empty : host, 200);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["instancia"] = Instancia(),
            ["hostname"] = hostname.Length == 0 ? Limpo(dispositivo, 200) : hostname,
            ["sistema"] = "Windows " + Environment.OSVersion.Version.ToString(3),
            ["versao"] = Limpo(versao, 40),
        };
    }

    /// <summary>A outra metade do PKCE: o verificador nunca sai da máquina, o desafio sim — só ele vai ao navegador.</summary>
    public static string Desafio(string verificador)
    {
        ArgumentNullException.ThrowIfNull(verificador);
        // SHA-256 of the verifier's UTF-8 bytes in base64url: the 32-byte hash gives 43 characters
        // once its single = is trimmed.
        return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verificador)));
    }

    /// <summary>A marca da credencial: os 12 primeiros dígitos hexadecimais do sha256, só pra dizer se o que está na marca
    /// bate com o cofre.</summary>
    public static string Marca(string segredo)
    {
        ArgumentNullException.ThrowIfNull(segredo);
        // 12 hex digits are the first 6 bytes of the hash.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(segredo)))[..12];
    }

    /// <summary>Tira os caracteres de controle, apara e corta o texto no limite.</summary>
    public static string Limpo(string texto, int limite)
    {
        ArgumentNullException.ThrowIfNull(texto);
        // Control characters such as tab and newline are removed rather than replaced, so the text
        // on either side joins up.
        string sem = new(texto.Where(c => !char.IsControl(c)).ToArray());
        string aparado = sem.Trim();
        // Trimmed again after cutting, since the cut may end on a space: "ab cd" with limit 3
        // gives "ab".
        return (aparado.Length > limite ? aparado[..limite] : aparado).Trim();
    }

    // ---------- os pedidos ao Portal ----------

    /// <summary>Renova a sessão com o token guardado. Uma saída que chegou durante a renovação separa o acesso novo para
    /// ser revogado; uma renovação recusada com 401 esquece a sessão.</summary>
    private async Task<string?> RenovarAgora()
    {
        int epocaNoComeco;
        // The epoch is read before any request, so a Sair that arrives meanwhile is noticed once
        // the response comes back.
        lock (trava) epocaNoComeco = epoca;
        string? renovacao = cofre.Obter(ItemDaSessao);
        // No refresh token means no session. Memory is cleared, but the vault and the marker are
        // left as they are.
        if (renovacao is null) { LimparMemoria(); return null; }
        // A refresh token without a matching pairing is dropped entirely, marker included.
        if (!PareamentoValido()) { Esquecer(); return null; }

        Conectada = true;
        try
        {
            JsonObject resposta = await Postar(CaminhoDoToken,
                new() { ["tipo"] = "renovacao", ["renovacao"] = renovacao }).ConfigureAwait(false);
            lock (trava)
            {
                // A sign-out happened during the request. The new access token is set aside for
                // Sair to revoke, and nothing is saved, not even the new refresh token.
                if (epoca != epocaNoComeco)
                {
                    SepararAcessoParaRevogar(resposta);
                    LimparMemoriaDentro();
                    return null;
                }
            }
            // Throws if the response lacks either token; that error is not a 401, so the session
            // is not forgotten.
            Guardar(resposta);
        }
        catch (ErroDoPortal erro) when (erro.Codigo == 401)
        {
            // Only a 401 ends the session locally. Network errors and other refusals keep the
            // stored refresh token for a later try.
            Esquecer();
            throw;
        }
        catch (ErroDoPortal)
        {
            // Any other failure leaves the session connected only if it already holds an access
            // token; the stored refresh token stays for a later try.
            lock (trava) Conectada = acesso is not null;
            throw;
        }
        // The Portal's name for the session, which may be null.
        return Nome;
    }

    /// <summary>Grava a credencial aceita pelo Portal no cofre, a marca na pasta e, se vier, a validade da concessão.</summary>
    private bool Parear(JsonObject? maquina)
    {
        // Refuses unless MaquinaAceita holds, so the vault is written only with an ah_ credential
        // issued for this device name.
        if (maquina is null || !MaquinaAceita(maquina)) return false;
        string segredo = maquina["credencial"]!.GetValue<string>();
        // Vault first, then a marker computed from the same secret, so Pareada matches once both
        // writes are done.
        cofre.Guardar(ItemDaMaquina, segredo);
        string marca = Marca(segredo);
        Gravar(ArquivoDaMarca, new() { ["escopos"] = new JsonArray([.. Escopos.Select(e => (JsonNode)e)]), ["maquina"] = dispositivo, ["token"] = marca });
        // The grant's expiry is merged into the link file, keeping its other keys; without a
        // string validade that file is left untouched.
        if (maquina["validade"]?.GetValueKind() == JsonValueKind.String)
            Mesclar(pasta, ArquivoDaLigacao, new() { ["concessao"] = new JsonObject { ["ate"] = maquina["validade"]!.GetValue<string>(), ["token"] = marca } });
        return true;
    }

    /// <summary>O aceite do Portal traz uma credencial <c>ah_</c> e o mesmo Nome de Máquina desta conversa.</summary>
    private bool MaquinaAceita(JsonObject? maquina) =>
        maquina is not null &&
        maquina["credencial"] is { } credencial && credencial.GetValueKind() == JsonValueKind.String &&
        maquina["nome"] is { } nomeAceito && nomeAceito.GetValueKind() == JsonValueKind.String &&
        credencial.GetValue<string>().StartsWith("ah_", StringComparison.Ordinal) &&
        nomeAceito.GetValue<string>() == dispositivo;

    /// <summary>
    /// Drops the refresh token, empties the marker so Pareada fails until a new pairing, and clears
    /// memory. The machine credential stays in the vault.
    /// </summary>
    private void Esquecer()
    {
        cofre.Apagar(ItemDaSessao);
        Gravar(ArquivoDaMarca, []);
        LimparMemoria();
    }

    private void LimparMemoria()
    {
        lock (trava) LimparMemoriaDentro();
    }

    /// <summary>
    /// Callers must already hold trava; RenovarAgora calls it from inside its own lock.
    /// </summary>
    private void LimparMemoriaDentro()
    {
        Conectada = false;
        Nome = null;
        acesso = null;
        vence = DateTimeOffset.MinValue;
    }

    private void SepararAcessoParaRevogar(JsonObject resposta)
    {
        // Ignores a missing or empty token. A later set-aside token replaces an earlier one not
        // yet revoked.
        if (resposta["acesso"]?.GetValueKind() != JsonValueKind.String) return;
        string acesso = resposta["acesso"]!.GetValue<string>();
        if (acesso.Length > 0) acessoParaRevogar = acesso;
    }

    /// <summary>
    /// Raw text of a mirror file, or null when the file does not exist.
    /// </summary>
    private string? TextoDoArquivo(string nome)
    {
        string caminho = Path.Combine(pasta, nome);
        return File.Exists(caminho) ? File.ReadAllText(caminho) : null;
    }

    /// <summary>
    /// A null value means the item did not exist, so it is deleted rather than stored.
    /// </summary>
    private void RestaurarItem(string nome, string? valor)
    {
        if (valor is null) { cofre.Apagar(nome); return; }
        cofre.Guardar(nome, valor);
    }

    /// <summary>
    /// Same rule for files: null deletes the file, while text rewrites it, creating the folder if
    /// needed.
    /// </summary>
    private void RestaurarArquivo(string nome, string? texto)
    {
        string caminho = Path.Combine(pasta, nome);
        if (texto is null)
        {
            if (File.Exists(caminho)) File.Delete(caminho);
            return;
        }
        Directory.CreateDirectory(pasta);
        File.WriteAllText(caminho, texto);
    }

    /// <summary>Tira a renovação e o acesso da resposta do Portal; grava a renovação no cofre e guarda na memória o acesso,
    /// o Nome e o vencimento (30 segundos antes do prazo).</summary>
    private void Guardar(JsonObject resposta)
    {
        // Both tokens must be strings; otherwise nothing is saved and the caller gets
        // ErroDoPortal.
        if (resposta["renovacao"]?.GetValueKind() != JsonValueKind.String ||
            resposta["acesso"]?.GetValueKind() != JsonValueKind.String)
            throw new ErroDoPortal(null, "resposta do Portal sem a sessão");

        cofre.Guardar(ItemDaSessao, resposta["renovacao"]!.GetValue<string>());
        string? nome = resposta["nome"]?.GetValueKind() == JsonValueKind.String ? resposta["nome"]!.GetValue<string>() : null;
        // A prazo that is missing, not a number or not an int counts as 0.
        int segundos = resposta["prazo"]?.GetValueKind() == JsonValueKind.Number && resposta["prazo"]!.AsValue().TryGetValue<int>(out int s) ? s : 0;
        lock (trava)
        {
            acesso = resposta["acesso"]!.GetValue<string>();
            // Empty names become null, and long ones are cut to 120 characters.
            Nome = string.IsNullOrEmpty(nome) ? null : (nome.Length > 120 ? nome[..120] : nome);
            // The expiry is brought forward 30 seconds. A prazo of 900 gives vence 870 seconds
            // from now; a missing prazo gives 30 seconds ago, so the next use renews at once.
            vence = agora().AddSeconds(segundos - 30);
            Conectada = true;
        }
    }

    /// <summary>O GUID da instância, lido do arquivo <c>instancia</c> na pasta; se a leitura não resolve, gera um e grava.</summary>
    private string Instancia()
    {
        string caminho = Path.Combine(pasta, "instancia");
        string atual = File.Exists(caminho) ? File.ReadAllText(caminho).Trim() : string.Empty;
        // Reused only if non-empty and unchanged by Limpo: no control characters and at most 200
        // characters. Anything else is replaced by a new GUID.
        if (atual.Length > 0 && atual == Limpo(atual, 200)) return atual;
        string nova = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(pasta);
        // The trailing newline is removed by the Trim on the next read.
        File.WriteAllText(caminho, nova + "\n");
        return nova;
    }

    private JsonObject? Ler(string nome) => Ler(pasta, nome);

    /// <summary>Lê um arquivo do espelho, com até cinco tentativas se o arquivo estiver ocupado ou no meio de uma gravação;
    /// o que não dá pra ler vira <see langword="null"/>.</summary>
    internal static JsonObject? Ler(string pasta, string nome)
    {
        string caminho = Path.Combine(pasta, nome);
        // Up to five attempts, 15 ms apart; the last failure returns null instead of throwing.
        for (int tentativa = 0; tentativa < 5; tentativa++)
        {
            try
            {
                if (!File.Exists(caminho)) return null;
                // FileShare.ReadWrite lets the read go ahead while another handle has the file
                // open for writing.
                using var arquivo = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var texto = new StreamReader(arquivo);
                // Valid JSON that is not an object also yields null, without a retry.
                return JsonNode.Parse(texto.ReadToEnd()) as JsonObject;
            }
            catch (Exception erro) when (erro is JsonException or IOException or UnauthorizedAccessException)
            {
                if (tentativa == 4) return null;
                Thread.Sleep(15);
            }
        }
        return null;
    }

    /// <summary>Grava um arquivo do espelho por substituição de uma só vez.</summary>
    private void Gravar(string nome, JsonObject valor) => Gravar(pasta, nome, valor);

    internal static void Gravar(string pasta, string nome, JsonObject valor)
    {
        ArgumentNullException.ThrowIfNull(pasta);
        ArgumentNullException.ThrowIfNull(nome);
        ArgumentNullException.ThrowIfNull(valor);
        Directory.CreateDirectory(pasta);
        string caminho = Path.Combine(pasta, nome);
        string temporario = caminho + ".novo";
        File.WriteAllText(temporario, valor.ToJsonString());
        // Written beside the target with the .novo suffix and then moved over it, so a reader sees
        // either the whole old file or the whole new one.
        File.Move(temporario, caminho, overwrite: true);
    }

    /// <summary>Junta as chaves de <paramref name="patch"/> ao que já está gravado no arquivo.</summary>
    internal static void Mesclar(string pasta, string nome, JsonObject patch)
    {
        ArgumentNullException.ThrowIfNull(patch);
        JsonObject atual = Ler(pasta, nome) ?? [];
        // Each node is cloned because a JsonNode can belong to only one parent. Keys in patch
        // replace existing ones; all other keys stay.
        foreach (KeyValuePair<string, JsonNode?> chave in patch) atual[chave.Key] = chave.Value?.DeepClone();
        Gravar(pasta, nome, atual);
    }

    private Task<JsonObject> Postar(string caminho, Dictionary<string, string> corpo, string? bearer = null) =>
        Postar(caminho, corpo, bearer, CancellationToken.None);

    private async Task<JsonObject> Postar(string caminho, Dictionary<string, string> corpo, string? bearer, CancellationToken cancelar)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, new Uri(portal, caminho))
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json"),
        };
        if (bearer is not null) pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // A body that is empty or not an object becomes an empty object, so callers can index it
        // without null checks.
        return await Enviar(pedido, cancelar).ConfigureAwait(false) as JsonObject ?? [];
    }

    private async Task<JsonNode?> Enviar(HttpRequestMessage pedido, CancellationToken cancelar = default)
    {
        int codigo;
        string texto;
        try
        {
            using HttpResponseMessage resposta = await rede.SendAsync(pedido, cancelar).ConfigureAwait(false);
            cancelar.ThrowIfCancellationRequested();           // cancelamento vence a resposta: quem cancelou não recebe
            codigo = (int)resposta.StatusCode;
            texto = await resposta.Content.ReadAsStringAsync(cancelar).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { throw; }
        catch (Exception erro) when (erro is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failures and the client's timeout, which is a TaskCanceledException with the
            // token not cancelled, become ErroDoPortal with no status code. A real cancellation is
            // rethrown by the filter above.
            throw new ErroDoPortal(null, "sem rede: Portal inacessível");
        }
        JsonNode? json;
        try
        {
            // Empty or malformed bodies read as null, so an error status still yields a message.
            json = texto.Length == 0 ? null : JsonNode.Parse(texto);
        }
        catch (JsonException) { json = null; }
        // Any non-2xx status throws with its code, and that code is what the 401 checks in Renovar
        // and Sair look at.
        return codigo is < 200 or >= 300
            ? throw new ErroDoPortal(codigo, Mensagem(json, codigo))
            : json;
    }

    /// <summary>
    /// Uses the body's string message when there is one; otherwise the text is the bare status, for
    /// example "HTTP 503".
    /// </summary>
    internal static string Mensagem(JsonNode? json, int codigo) =>
        json is JsonObject objeto && objeto["message"] is { } m && m.GetValueKind() == JsonValueKind.String
            ? m.GetValue<string>()
            : "HTTP " + codigo.ToString(CultureInfo.InvariantCulture);

    internal static string Aleatorio(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>url-safe base64: sem +, / e sinais de igual no fim — pra poder ir num URL.</summary>
    private static string Base64Url(byte[] dado) =>
        Convert.ToBase64String(dado).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
