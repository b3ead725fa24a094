/*
 * Registers this machine with the Portal and uploads its queued events. Entrar, Subir and
 * EnviarFila all go through the one-slot semaphore porta, so only one pass talks to the Portal at
 * a time; Subir and EnviarFila skip their pass instead of waiting. Every outcome is merged into
 * the Historico meta entry named by MetaLigacao: the token marker, the reentrar flag, the batch
 * cut, the 429 deadline and the last error. Each pass rereads that entry through Estado. Postar is
 * the only network call, and on failure Falhou turns the error, together with the Retry-After
 * value Postar left in espera, into that state.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// A entrada e o correio entre a máquina e o Portal.
///
/// O Portal é quem já sabe tudo sobre a frota. Esta fatia faz a máquina se apresentar a ele
/// sem configuração: manda a chave das chamadas e o endereço onde escuta, e passa a mandar
/// o que acontece ao Portal, em lotes, até ele dizer que anotou.
///
/// A chave não é segredo contra quem mexe na máquina: mora no cofre.
/// </summary>
public sealed partial class Ligacao : IDisposable
{
    /// <summary>O nome do item da chave no cofre.</summary>
    public const string ItemDaChave = "agents-hub-chave-das-chamadas";

    /// <summary>Onde a máquina guarda, dentro do seu estado, o que já sabe do Portal.</summary>
    public const string MetaLigacao = "portal_ligacao";

    /// <summary>O prefixo dos pontos da API de integrações.</summary>
    private const string Prefixo = "/api/integracoes/v1";

    /// <summary>O tamanho máximo do corpo de um lote; o que passar vai no próximo pedido.</summary>
    private const int LimiteDoPedido = 200 * 1024;

    /// <summary>Quantos pedidos uma só passada manda, no máximo.</summary>
    private const int PedidosPorVez = 6;

    /// <summary>A espera quando o Portal responde 429 sem dizer os segundos.</summary>
    private const int EsperaPadrao = 60;

    /// <summary>O campo do estado que guarda os ids do último lote mandado.</summary>
    private const string CampoDoCorte = "corte";

    /// <summary>Os tipos que o Portal guarda.</summary>
    private static readonly string[] Tipos = ["sessao_inicio", "sessao_fim", "tarefa", "falha"];

    private readonly Uri portal;
    private readonly string ambiente;
    private readonly string maquina;
    private readonly string projeto;
    private readonly string versao;
    private readonly string pasta;
    private readonly ICofre cofre;
    private readonly Historico historico;
    private readonly HttpClient rede;
    private readonly Func<DateTimeOffset> agora;
    /// <summary>
    /// One-slot lock shared by every entry and send pass. It also keeps espera tied to the request
    /// that set it, because no second Postar can run in between.
    /// </summary>
    private readonly SemaphoreSlim porta = new(1, 1);
    /// <summary>
    /// Raw Retry-After header from the latest Postar call. Postar clears it first and Falhou reads
    /// it right after the failed call, so it is only meaningful until the next request.
    /// </summary>
    private string? espera;
    /// <summary>
    /// Stays 0 until Dispose runs. It is swapped to 1 atomically, so a repeated Dispose does
    /// nothing.
    /// </summary>
    private int descartado;

    public Ligacao(Uri portal, string ambiente, string maquina, string projeto, string versao,
        string pasta, ICofre cofre, Historico historico, HttpMessageHandler? rede = null, Func<DateTimeOffset>? agora = null)
    {
        // All arguments except rede and agora are required. A non-https Portal address is refused
        // before anything is stored. An empty projeto (after Trim) is allowed, but it turns off
        // Evento and the history steps of Subir and EntrarInterno.
        ArgumentNullException.ThrowIfNull(portal);
        ArgumentNullException.ThrowIfNull(ambiente);
        ArgumentNullException.ThrowIfNull(maquina);
        ArgumentNullException.ThrowIfNull(projeto);
        ArgumentNullException.ThrowIfNull(versao);
        ArgumentNullException.ThrowIfNull(pasta);
        ArgumentNullException.ThrowIfNull(cofre);
        ArgumentNullException.ThrowIfNull(historico);
        if (!string.Equals(portal.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            throw new ErroDoPortal(null, "o endereço do Portal precisa começar com https://");
        }
        this.portal = portal;
        this.ambiente = ambiente;
        this.maquina = Sessao.Limpo(maquina, 120);
        this.projeto = projeto.Trim();
        this.versao = Sessao.Limpo(versao, 40);
        this.pasta = pasta;
        this.cofre = cofre;
        this.historico = historico;
        // The client disposes the handler only when it created that handler itself (rede is null).
        // A handler passed in by the caller stays the caller's to dispose. Requests time out after
        // 10 seconds.
        this.rede = new HttpClient(rede ?? new HttpClientHandler(), rede is null)
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        this.agora = agora ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>A origem deste Portal e deste ambiente: o nome que separa as filas.</summary>
    public string Origem
    {
        get
        {
            var texto = portal.AbsoluteUri;
            while (texto.EndsWith('/'))
            {
                texto = texto[..^1];
            }
            return texto + "|" + ambiente;
        }
    }

    public void Dispose()
    {
        // Only the first call disposes. porta is disposed here too, which is why Liberar tolerates
        // ObjectDisposedException from a pass that was still running.
        if (Interlocked.Exchange(ref descartado, 1) != 0)
        {
            return;
        }
        rede.Dispose();
        porta.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>O estado da entrada como a máquina guarda, para o estado da máquina.</summary>
    public string EstadoEmJson() => historico.Meta(MetaLigacao) ?? "{}";

    /// <summary>
    /// Entra no Portal com o endereço onde a máquina escuta, a versão e a chave das chamadas;
    /// cria a chave se o cofre ainda não tem.
    /// </summary>
    public async Task<string> Entrar(string endereco)
    {
        // Unlike Subir and EnviarFila, this waits for the lock, so a caller blocks behind a
        // running send pass.
        await porta.WaitAsync().ConfigureAwait(false);
        try
        {
            return await EntrarInterno(endereco).ConfigureAwait(false);
        }
        finally
        {
            Liberar();
        }
    }

    /// <summary>
    /// Entra de novo se o token mudou ou se falta reenviar, pendura o histórico do projeto
    /// e manda a fila. Se outra passada está em curso, passa a vez.
    /// </summary>
    public async Task<int> Subir(string endereco)
    {
        var pegou = false;
        try
        {
            // WaitAsync(0) never waits. A busy lock returns 0, which callers cannot tell apart
            // from an empty queue or a swallowed error.
            pegou = await porta.WaitAsync(0).ConfigureAwait(false);
            if (!pegou)
            {
                return 0;
            }
            var estado = Estado();
            var marca = MarcaDoToken();
            // Re-entry happens when the flag was left set (by a 401 or a reenvio that failed) or
            // when the current token's marker differs from the one stored at the last successful
            // entry. Without a token there is no marker, so a missing token alone never triggers
            // re-entry.
            var reentrar = estado["reentrar"] is { } r && r.GetValueKind() == JsonValueKind.True;
            if (reentrar || (marca is not null && marca != Texto(estado, "marca_do_token")))
            {
                try
                {
                    // A failed entry has already been recorded by Falhou inside EntrarInterno, so
                    // it is swallowed here and the queue is still sent.
                    await EntrarInterno(endereco).ConfigureAwait(false);
                }
                catch (ErroDoPortal)
                {
                    // A entrada que falhou não segura o envio.
                }
            }
            if (projeto.Length > 0)
            {
                try
                {
                    // Errors while queuing the project history are swallowed, so they never stop
                    // the send below.
                    historico.EnfileirarHistorico(projeto, maquina, Origem, agora(), 500);
                }
                catch (Exception)
                {
                }
            }
            return await EnviarFilaInterno().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any other error yields 0. pegou is already true by then, so finally still releases
            // the lock.
            return 0;
        }
        finally
        {
            // Releases only when this call took the slot. Releasing an untaken slot of a
            // SemaphoreSlim(1, 1) throws SemaphoreFullException.
            if (pegou)
            {
                Liberar();
            }
        }
    }

    /// <summary>
    /// Manda a fila pendente. Uma passada, sem entrar. Se outra passada está em curso,
    /// passa a vez; conta pelo que saiu da fila.
    /// </summary>
    public async Task<int> EnviarFila()
    {
        var pegou = false;
        try
        {
            pegou = await porta.WaitAsync(0).ConfigureAwait(false);
            if (!pegou)
            {
                return 0;
            }
            // Same lock pattern as Subir, but with no entry and no history step.
            return await EnviarFilaInterno().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return 0;
        }
        finally
        {
            if (pegou)
            {
                Liberar();
            }
        }
    }

    /// <summary>
    /// Pendura na fila o que o orquestrador observa: começo e fim de sessão, tarefa e falha.
    /// O que não é disso morre aqui, para não inflar a fila do Portal de graça.
    /// Devolve o id do evento, ou null se ficou fora.
    /// </summary>
    public string? Evento(string tipo, string? agente = null, string? execucaoId = null,
        JsonObject? campos = null)
    {
        ArgumentNullException.ThrowIfNull(tipo);
        // Unknown types, and a machine with no project, are dropped before anything is built.
        if (Array.IndexOf(Tipos, tipo) < 0 || projeto.Length == 0)
        {
            return null;
        }
        try
        {
            // Gives "ev-" followed by 32 hex digits (Guid format "N").
            var id = "ev-" + Guid.NewGuid().ToString("N");
            var linha = new JsonObject();
            if (campos is not null)
            {
                // Caller fields go in first, skipping JSON nulls. They are cloned because a
                // JsonNode can have only one parent. The fixed keys set below overwrite any caller
                // field with the same name, so campos cannot change id, tipo, projeto, maquina or
                // em.
                foreach (var (chave, valor) in campos)
                {
                    if (valor is not null && valor.GetValueKind() != JsonValueKind.Null)
                    {
                        linha[chave] = valor.DeepClone();
                    }
                }
            }
            linha["id"] = id;
            linha["tipo"] = tipo;
            linha["projeto"] = projeto;
            linha["maquina"] = maquina;
            linha["em"] = Datas.Iso(agora());
            if (!string.IsNullOrEmpty(agente))
            {
                linha["agente"] = agente;
            }
            if (!string.IsNullOrEmpty(execucaoId))
            {
                // Keeps the first 200 characters; a 250-character id is stored as its first 200.
                linha["execucao_id"] = execucaoId.Length > 200 ? execucaoId[..200] : execucaoId;
            }
            // The check also covers an agente that came only through campos. Any value other than
            // the strings grok, claude or codex, including a non-string value, drops the event. An
            // event with no agente is kept.
            if (linha.ContainsKey("agente"))
            {
                var aceitador = linha["agente"] is { } no && no.GetValueKind() == JsonValueKind.String
                    ? linha["agente"]!.GetValue<string>()
                    : null;
                if (aceitador is not ("grok" or "claude" or "codex"))
                {
                    return null;
                }
            }
            historico.Enfileirar(new Evento(id, TextoJson.Bytes(linha), agora(), Origem));
            return id;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Confere o endereço onde a máquina escuta: http ou https, com host e porta explícita,
    /// sem caminho, consulta ou fragmento.
    /// </summary>
    internal static string ValidarEndereco(string endereco)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        var texto = endereco.Trim();
        while (texto.EndsWith('/'))
        {
            texto = texto[..^1];
        }
        if (texto.Length == 0
            || texto.Length > 200
            || !Uri.TryCreate(texto, UriKind.Absolute, out var uri)
            || !PortaExplicita(texto, uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || (uri.AbsolutePath.Length > 0 && uri.AbsolutePath != "/"))
        {
            throw new ErroDoPortal(null, "o endereço da máquina precisa ser http ou https, com host e porta, sem caminho");
        }
        return texto;
    }

    private async Task<string> EntrarInterno(string endereco)
    {
        // Validation runs before Chave, so a bad address never creates a key in the vault.
        var enderecoValido = ValidarEndereco(endereco);
        var pedido = new JsonObject
        {
            ["endereco"] = enderecoValido,
            ["versao"] = versao,
            ["chave"] = Chave(),
        };
        // Token trocado desde a última entrada: marca que é preciso reenviar.
        var marca = MarcaDoToken();
        // The flag is written before posting, so a post that fails still leaves reentrar true and
        // the next Subir tries again.
        if (marca is not null && marca != Texto(Estado(), "marca_do_token"))
        {
            Registrar(new JsonObject { ["reentrar"] = true });
        }
        JsonObject resposta;
        try
        {
            // The machine name is escaped as one path segment; "a b" becomes "a%20b".
            resposta = await Postar(
                $"/maquinas/{Uri.EscapeDataString(maquina)}/entrada",
                TextoJson.Bytes(pedido)).ConfigureAwait(false);
        }
        catch (ErroDoPortal erro)
        {
            // The failure is recorded before rethrowing, so the Entrar caller gets the error and
            // the state keeps the reason.
            Falhou(erro);
            throw;
        }
        var estado = Aceita(resposta, marca);
        // Storing the current marker stops Subir from re-entering until the token changes. Without
        // a token, JSON null is stored.
        estado["marca_do_token"] = marca is null ? TextoJson.Nulo() : (JsonNode)marca;
        var atual = Registrar(estado);
        var mensagem = $"entrada feita ({enderecoValido}, versão {versao})";
        // Reads the merged state, so a flag left from an earlier pass is honoured here, not just
        // one set in this call.
        if (atual["reentrar"]?.GetValueKind() != JsonValueKind.True || projeto.Length == 0)
        {
            return mensagem;
        }
        // Reenvia o histórico do projeto; se falhar, a marca fica para a próxima entrada.
        try
        {
            historico.FixarPortal(Origem);
            historico.ReenviarTudo(projeto, Origem);
            // The flag is cleared only after both calls succeed.
            Registrar(new JsonObject { ["reentrar"] = false });
        }
        catch (Exception)
        {
            return mensagem + "; reenvio na próxima vez";
        }
        return mensagem;
    }

    /// <summary>
    /// Uma passada do worker: passa a vez se o 429 ainda não venceu e manda a fila
    /// pendente, em até seis pedidos.
    /// </summary>
    private async Task<int> EnviarFilaInterno()
    {
        // While a 429 deadline is still ahead, the pass sends nothing. A missing or unparseable
        // espera_ate lets it run.
        if (Datas.Tentar(Texto(Estado(), "espera_ate"), out var ate) && agora() < ate)
        {
            return 0;
        }
        historico.FixarPortal(Origem);
        // Queue size before the pass; the return value is this minus the size afterwards.
        var antes = historico.ContarFila(Origem).Eventos;
        if (antes == 0)
        {
            return 0;
        }
        var subida = new Subida();
        try
        {
            while (subida.Orcamento > 0)
            {
                var eventos = Leva();
                if (eventos.Count == 0)
                {
                    // Nada pendente: o corte volta ao começo.
                    LimparCorte();
                    break;
                }
                var itens = Lote(eventos);
                // A false result ends the pass and leaves any cut in place for Leva to resend.
                if (!await Mandar(itens, subida).ConfigureAwait(false))
                {
                    break;
                }
                // After a successful request the cut is cleared, so the next Leva reads fresh
                // pending events.
                LimparCorte();
            }
            // O estado só anda na última resposta recebida.
            var ultima = subida.Ultima ?? new JsonObject();
            // If no request got a reply, an empty object is used. Aceita still stamps ultimo_ok
            // and clears motivo, codigo and espera_ate, but records no concession. An ErroDoPortal
            // skips this line, and Falhou writes the state instead.
            Registrar(Aceita(ultima, MarcaDoToken()));
        }
        catch (ErroDoPortal erro)
        {
            Falhou(erro);
        }
        catch (Exception)
        {
            // A fila fica como está: a próxima passada sobe de novo, pelo id.
        }
        var depois = historico.ContarFila(Origem).Eventos;
        // Counted by the change in queue size, not by what the Portal confirmed.
        return antes - depois;
    }

    private IReadOnlyList<Evento> Leva()
    {
        // With a stored cut, only pending events whose ids are in it are returned, so a retried
        // request resends the same batch. If the cut is absent, holds no strings, or none of its
        // ids are still pending, the first 100 pending events of this origin are taken instead.
        var ids = Estado()[CampoDoCorte] as JsonArray;
        if (ids is null || ids.Count == 0)
        {
            return historico.Pendentes(100, Origem);
        }
        var aceitos = new HashSet<string>(StringComparer.Ordinal);
        foreach (var no in ids)
        {
            if (no is not null && no.GetValueKind() == JsonValueKind.String)
            {
                aceitos.Add(no.GetValue<string>());
            }
        }
        if (aceitos.Count == 0)
        {
            return historico.Pendentes(100, Origem);
        }
        return historico.Pendentes(100, Origem)
            .Where(i => aceitos.Contains(i.Id)).ToList() is { Count: > 0 } lista
            ? lista
            : historico.Pendentes(100, Origem);
    }

    private void GuardarCorte(IReadOnlyList<Item> itens)
    {
        // Stores the queue ids (Fila), which are what Leva matches against each event's Id.
        var ids = new JsonArray();
        foreach (var item in itens)
        {
            ids.Add(item.Fila);
        }
        Registrar(new JsonObject { [CampoDoCorte] = ids });
    }

    private void LimparCorte()
    {
        // Skips the write when the cut is already absent or null.
        if (Estado()[CampoDoCorte] is null || Estado()[CampoDoCorte]!.GetValueKind() == JsonValueKind.Null)
        {
            return;
        }
        Registrar(new JsonObject { [CampoDoCorte] = TextoJson.Nulo() });
    }

    /// <summary>Tira a chave e o token de um texto antes de guardar, mostrar ou mandar adiante.</summary>
    private string SemSegredo(string texto)
    {
        var resultado = texto;
        var segredos = new List<string>();
        // Missing or empty secrets are skipped, since String.Replace throws on an empty search
        // value.
        foreach (var item in new[] { cofre.Obter(ItemDaChave), cofre.Obter(Sessao.ItemDaMaquina) })
        {
            if (!string.IsNullOrEmpty(item))
            {
                segredos.Add(item);
            }
        }
        // The longest secrets go first. For example, if the key were "12" and the token "ab12cd",
        // replacing the key first would leave "ab[segredo]cd", and the token would no longer
        // match.
        foreach (var segredo in segredos.OrderByDescending(static s => s.Length))
        {
            resultado = resultado.Replace(segredo, "[segredo]", StringComparison.Ordinal);
        }
        return resultado;
    }

    private static List<Item> Lote(IReadOnlyList<Evento> eventos)
    {
        var itens = new List<Item>();
        var tamanho = 0;
        foreach (var evento in eventos.Take(100))
        {
            // Each event counts its body plus 2 bytes. The first event always goes in, even alone
            // over the limit, so one oversized event cannot stall the queue. Example: three 90 KiB
            // bodies give 92162, then 184324, then 276486 > 204800, so the batch carries two and
            // the third waits.
            tamanho += evento.Corpo.Length + 2;
            if (itens.Count > 0 && tamanho > LimiteDoPedido)
            {
                // O que passar vai em outro pedido.
                break;
            }
            var id = evento.Id;
            try
            {
                // The item's Id comes from the body's string "id" when it parses; otherwise it is
                // the queue id. For events built by Evento the two match.
                if (JsonNode.Parse(evento.Corpo) is JsonObject json && Texto(json, "id") is { } avisado)
                {
                    id = avisado;
                }
            }
            catch (JsonException)
            {
                // O corpo segue como está.
            }
            itens.Add(new Item(evento.Id, id, evento.Corpo));
        }
        return itens;
    }

    private string Chave()
    {
        var chave = cofre.Obter(ItemDaChave);
        if (chave is not null)
        {
            return chave;
        }
        cofre.Guardar(ItemDaChave, Sessao.Aleatorio(32));
        // The key is read back after storing, so the returned key is exactly what the vault holds.
        // A vault that did not keep it raises an error instead.
        return cofre.Obter(ItemDaChave)
            ?? throw new ErroDoPortal(null, "o cofre não guardou a chave das chamadas");
    }

    private JsonObject Estado()
    {
        // Each call parses afresh, so editing the returned object saves nothing; writes go through
        // Registrar. A missing, empty, invalid or non-object entry gives an empty object, so every
        // lookup reads as absent.
        var texto = historico.Meta(MetaLigacao);
        if (string.IsNullOrEmpty(texto))
        {
            return new JsonObject();
        }
        try
        {
            return JsonNode.Parse(texto) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Callers write JSON null to clear a field rather than leaving it out of the patch.
    /// </summary>
    private JsonObject Registrar(JsonObject patch) => historico.MesclarMeta(MetaLigacao, patch);

    private JsonObject Aceita(JsonObject resposta, string? marca)
    {
        var estado = new JsonObject
        {
            ["ultimo_ok"] = Datas.Iso(agora()),
            ["motivo"] = TextoJson.Nulo(),
            ["codigo"] = TextoJson.Nulo(),
            ["espera_ate"] = TextoJson.Nulo(),
        };
        // A concession is recorded only with both a token marker and a non-null concessao_ate. A
        // non-string value is kept as its JSON text, so the number 5 becomes "5".
        var concessao = resposta["concessao_ate"];
        if (marca is not null && concessao is not null && concessao.GetValueKind() != JsonValueKind.Null)
        {
            var data = concessao.GetValueKind() == JsonValueKind.String
                ? concessao.GetValue<string>()
                : concessao.ToJsonString();
            // A concessão também vai para o arquivo da pasta.
            var registro = new JsonObject { ["ate"] = data, ["token"] = marca };
            estado["concessao"] = registro;
            // Cloned because registro already belongs to estado.
            Sessao.Mesclar(pasta, Sessao.ArquivoDaLigacao, new JsonObject { ["concessao"] = registro.DeepClone() });
        }
        return estado;
    }

    private void Falhou(ErroDoPortal erro)
    {
        // A pending flag survives, and a 401 sets it. Otherwise the flag is written as false.
        var reentrar = Estado()["reentrar"] is { } r && r.GetValueKind() == JsonValueKind.True
            || erro.Codigo == 401;
        var patch = new JsonObject
        {
            ["motivo"] = SemSegredo(erro.Codigo is null ? erro.Message : $"{erro.Codigo} {erro.Message}"),
            ["codigo"] = erro.Codigo is null ? TextoJson.Nulo() : erro.Codigo,
            ["espera_ate"] = TextoJson.Nulo(),
            ["reentrar"] = reentrar,
        };
        if (erro.Codigo == 429)
        {
            // Only plain digits parse. "0" gives 1 second and "120" gives 120. An HTTP-date, a
            // sign, whitespace or a missing header falls back to EsperaPadrao (60). A non-429
            // error clears any earlier deadline.
            var segundos = espera is not null && int.TryParse(espera, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? Math.Max(1, n)
                : EsperaPadrao;
            patch["espera_ate"] = Datas.Iso(agora().AddSeconds(segundos));
        }
        Registrar(patch);
    }

    /// <summary>A marca do token da sessão, do cofre: sem token, sem marca.</summary>
    private string? MarcaDoToken()
    {
        // The state stores only this marker, never the token. Subir and EntrarInterno compare
        // markers to detect a new token.
        var token = cofre.Obter(Sessao.ItemDaMaquina);
        return !string.IsNullOrEmpty(token) ? Sessao.Marca(token) : null;
    }

    /// <summary>Um pedido do transporte: o cabeçalho do token, o JSON e a resposta lida.</summary>
    private async Task<JsonObject> Postar(string caminho, byte[] corpo)
    {
        var token = cofre.Obter(Sessao.ItemDaMaquina);
        if (string.IsNullOrEmpty(token))
        {
            // A missing token fails before any network call.
            throw new ErroDoPortal(null, "token do Portal não guardado no cofre ('agents-hub-portal')");
        }
        // Cleared first, so a Retry-After from an earlier response cannot leak into this request's
        // failure.
        espera = null;
        var raiz = portal.AbsoluteUri;
        while (raiz.EndsWith('/'))
        {
            raiz = raiz[..^1];
        }
        using var pedido = new HttpRequestMessage(HttpMethod.Post, new Uri(raiz + Prefixo + caminho));
        var conteudo = new ByteArrayContent(corpo);
        conteudo.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        pedido.Content = conteudo;
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var codigo = 0;
        var resposta = "";
        try
        {
            using var saida = await rede.SendAsync(pedido).ConfigureAwait(false);
            if (saida.Headers.TryGetValues("Retry-After", out var esperas))
            {
                espera = esperas.FirstOrDefault();
            }
            codigo = (int)saida.StatusCode;
            resposta = await saida.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or IOException)
        {
            throw new ErroDoPortal(null, "sem rede: Portal inacessível");
        }
        JsonNode? json;
        try
        {
            // An empty or invalid body becomes null; Sessao.Mensagem then builds the error message
            // from it.
            json = resposta.Length == 0 ? null : JsonNode.Parse(resposta);
        }
        catch (JsonException)
        {
            json = null;
        }
        if (codigo < 200 || codigo >= 300)
        {
            throw new ErroDoPortal(codigo, Sessao.Mensagem(json, codigo));
        }
        // A 2xx reply with an empty or non-object body gives an empty object.
        return json as JsonObject ?? new JsonObject();
    }

    private void Liberar()
    {
        try
        {
            // Catches the case where Dispose disposed porta while a pass still held it.
            porta.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static bool PortaExplicita(string texto, Uri uri)
    {
        if (!uri.IsDefaultPort)
        {
            return true;
        }
        var porta = ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        return uri.HostNameType == UriHostNameType.IPv6
            ? texto.Contains("[" + uri.Host + "]" + porta, StringComparison.OrdinalIgnoreCase)
            : texto.Contains(uri.Host + porta, StringComparison.OrdinalIgnoreCase);
    }

    private static void JuntarIds(JsonArray? lista, HashSet<string> destino)
    {
        if (lista is null)
        {
            return;
        }
        foreach (var no in lista)
        {
            // Null and non-string entries are skipped, and duplicates collapse in the set.
            if (no is not null && no.GetValueKind() == JsonValueKind.String)
            {
                destino.Add(no.GetValue<string>());
            }
        }
    }

    /// <summary>
    /// Missing keys, JSON null, numbers and other non-strings all give null.
    /// </summary>
    private static string? Texto(JsonObject json, string campo) =>
        json[campo] is { } no && no.GetValueKind() == JsonValueKind.String
            ? json[campo]!.GetValue<string>()
            : null;

    /// <summary>Um item do lote: o id na fila, o id do evento e o corpo.</summary>
    private readonly record struct Item(string Fila, string Id, byte[] Corpo);

    /// <summary>O que o orçamento de uma subida pode gastar: pedidos e o último que o Portal respondeu.</summary>
    private sealed class Subida
    {
        /// <summary>
        /// Starts at PedidosPorVez, which bounds the requests of one pass.
        /// </summary>
        public int Orcamento { get; set; } = PedidosPorVez;
        /// <summary>
        /// Stays null until the Portal replies. EnviarFilaInterno builds the success state only
        /// from this reply.
        /// </summary>
        public JsonObject? Ultima { get; set; }
    }
}
