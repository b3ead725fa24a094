/*
 * Wraps the Jira REST API with HTTP Basic credentials, reading issues, comments, transitions and
 * project statuses, and writing transitions and comments. Every public operation except cloudId
 * discovery goes through Chamar, which checks the path, resends the same body after a 429 and
 * turns any non-2xx status into ErroDoJira. Chamar sends each request through Enviar, which
 * refuses anything but https and converts transport failures. Base and the last server time live
 * in fields guarded by one lock, so UsarEnderecoCentral may redirect later calls while others run.
 * JSON replies are flattened into CardDoJira, Comentario and PessoaDoJira records by static
 * readers that return null or empty on any missing or mistyped value.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Jira Cloud — resumo de card, transição de status e comentário.
/// </summary>
public sealed class Jira : IDisposable
{
    /// <summary>
    /// O endereço CENTRAL do Jira, que roteia por cloudId. Depois de
    /// <see cref="UsarEnderecoCentral"/> o HTTP passa por aqui.
    /// </summary>
    public const string Central = "https://api.atlassian.com/ex/jira/";

    /// <summary>
    /// Os campos que a stack usa.
    /// </summary>
    private static readonly string[] Campos =
    [
        "summary", "description", "status", "issuetype", "assignee", "reporter",
        "labels", "components", "updated", "created", "parent",
    ];

    /// <summary>
    /// Built once from usuario and token and attached to every request from Chamar; the
    /// unauthenticated cloudId lookup never sends it.
    /// </summary>
    private readonly string autorizacao;
    private readonly HttpClient rede;
    private readonly Func<int, Task> esperar;
    /// <summary>
    /// Lock object guarding baseUrl and horaDoServidor, the only fields that change after
    /// construction.
    /// </summary>
    private readonly object relogio = new();
    private string baseUrl;
    private DateTimeOffset? horaDoServidor;
    /// <summary>
    /// 0 until the first Dispose, then 1; swapped atomically so only one caller disposes the
    /// client.
    /// </summary>
    private int descartado;

    /// <param name="rede">Para falar com um Jira fake nos testes.</param>
    /// <param name="esperar">O tempo de espera quando o servidor diz 429.</param>
    public Jira(string site, string usuario, string token, string projeto, IReadOnlyList<string>? somente = null, HttpMessageHandler? rede = null, Func<int, Task>? esperar = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(usuario);
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(projeto);
        Site = site.EndsWith('/') ? site[..^1] : site;
        baseUrl = Site;
        Projeto = projeto;
        // Copied into a new array, so later changes to the caller's list do not change the filter.
        Somente = somente is null ? [] : [.. somente];

        autorizacao = "Basic " + Convert.ToBase64String(
            Encoding.UTF8.GetBytes(usuario + ":" + token));
        // The client disposes the handler only when it created it; a handler passed in by the
        // caller is left for the caller to dispose.
        this.rede = new HttpClient(rede ?? new HttpClientHandler(), rede is null);
        this.rede.Timeout = TimeSpan.FromSeconds(30);
        // The default waits in real time; a test can pass a function that records the seconds and
        // returns at once.
        this.esperar = esperar ?? (segundos => Task.Delay(TimeSpan.FromSeconds(segundos)));
    }

    /// <summary>
    /// O cliente do Jira do projeto, com o token que o Portal deixou no cofre, já conferido com uma
    /// chamada. Sem token no cofre, ou com a credencial recusada, dá <see cref="ErroDoJira"/>.
    /// </summary>
    public static async Task<Jira> Conectar(string site, string usuario, string projeto, ICofre cofre,
        IReadOnlyList<string>? precisa = null, string? corrente = null, HttpMessageHandler? rede = null)
    {
        ArgumentNullException.ThrowIfNull(cofre);
        string? token = cofre.Obter(ProjetoPortal.ItemDoJira);
        if (string.IsNullOrEmpty(token))
        {
            throw new ErroDoJira(null, "o token do Jira não está no cofre; importe o projeto de novo");
        }
        var cliente = new Jira(site, usuario, token, projeto, precisa, rede);
        try
        {
            if (corrente is not null) await cliente.UsarEnderecoCentral(corrente).ConfigureAwait(false);
            await cliente.QuemSou().ConfigureAwait(false);
            return cliente;
        }
        catch
        {
            cliente.Dispose();
            throw;
        }
    }

    /// <summary>A tela do site, SEM barra no fim. O link dos cards usa isto.</summary>
    public string Site { get; }

    /// <summary>
    /// Para onde o HTTP manda as chamadas. É o site como começou, até
    /// <see cref="UsarEnderecoCentral"/> trocar — a partir daí é o endereço
    /// central.
    /// </summary>
    public string Base { get { lock (relogio) { return baseUrl; } } }

    /// <summary>A hora que o servidor mandou no cabeçalho Date da última resposta.</summary>
    public DateTimeOffset? HoraDoServidor { get { lock (relogio) { return horaDoServidor; } } }

    /// <summary>
    /// Quoted when placed in JQL but concatenated raw into the statuses path, where Chamar's path
    /// check rejects anything other than letters, digits, '-', '_' and '/'.
    /// </summary>
    public string Projeto { get; }

    /// <summary>Cards específicos, quando não é o projeto inteiro. Vazio é o projeto todo.</summary>
    public IReadOnlyList<string> Somente { get; }

    public void Dispose()
    {
        // A second or concurrent call sees 1 already stored and returns without touching the
        // client.
        if (Interlocked.Exchange(ref descartado, 1) != 0) return;
        rede.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A tela do site lê o `cloudId` em `_edge/tenant_info` — sem login.
    /// </summary>
    public async Task<string> DescobrirCloudId()
    {
        // Sent through Enviar directly, not Chamar: there is no Authorization header, no 429
        // retry, no path check and no update of HoraDoServidor.
        using var pedido = new HttpRequestMessage(HttpMethod.Get, Site + "/_edge/tenant_info");
        pedido.Headers.TryAddWithoutValidation("Accept", "application/json");
        var (dados, codigo, _, _) = await Enviar(pedido).ConfigureAwait(false);
        if (codigo != 200) throw new ErroDoJira(codigo, "não consegui descobrir o cloudId do Jira (resposta " + codigo.ToString(CultureInfo.InvariantCulture) + ")");
        JsonObject? resposta;
        // A body that is not JSON, or JSON that is not an object, ends in the same error as a
        // missing cloudId below.
        try { resposta = JsonNode.Parse(dados) as JsonObject; } catch (System.Text.Json.JsonException) { resposta = null; }
        var cloudId = Texto(resposta?["cloudId"]);
        if (string.IsNullOrEmpty(cloudId)) throw new ErroDoJira(codigo, "não consegui descobrir o cloudId do Jira (resposta " + codigo.ToString(CultureInfo.InvariantCulture) + ")");
        return cloudId;
    }

    /// <summary>
    /// Daqui em diante o HTTP passa pelo <see cref="Central"/> — que roteia
    /// pelo CLOUDID da organização.
    /// </summary>
    public async Task UsarEnderecoCentral(string? cloudId = null)
    {
        // A non-empty cloudId skips discovery; null or empty triggers the GET against the site.
        var orgId = string.IsNullOrEmpty(cloudId) ? await DescobrirCloudId().ConfigureAwait(false) : cloudId;
        // Central already ends in '/', and every path starts with '/', so a call becomes Central +
        // id + "/rest/…". Site is untouched, so card links still point at the site.
        lock (relogio) baseUrl = Central + orgId;
    }

    public async Task<ContaDoJira> QuemSou()
    {
        var dados = (await Chamar(HttpMethod.Get, "/rest/api/3/myself").ConfigureAwait(false)) as JsonObject
            ?? new JsonObject();
        return new ContaDoJira(Texto(dados["accountId"]), Texto(dados["displayName"]), Texto(dados["emailAddress"]));
    }

    /// <summary>
    /// Os cards do projeto. O caminho é o `search/jql`, que PAGINA por token.
    /// O laço segue até a última página ou até o limite.
    /// </summary>
    public async Task<IReadOnlyList<CardDoJira>> Buscar(string? jql = null, int limite = 500)
    {
        // With Somente ["ABC-1","ABC-2"] this yields ` AND key in ("ABC-1", "ABC-2")`; each key is
        // quoted and escaped by Aspas.
        var somente = Somente.Count == 0
            ? string.Empty
            : " AND key in (" + string.Join(", ", Somente.Select(Aspas)) + ")";
        // A caller-supplied jql replaces the whole default, so neither the project filter nor
        // Somente is applied then.
        var consulta = jql ?? $"project = {Aspas(Projeto)} AND statusCategory != Done{somente} ORDER BY updated DESC";
        var cards = new List<CardDoJira>();
        string? pagina = null;
        // A limite of zero or less sends no request and returns an empty list.
        while (cards.Count < limite)
        {
            // Rebuilt per page because a JsonNode can belong to only one parent, and the previous
            // page's request already owns its array.
            var campos = new JsonArray();
            foreach (var campo in Campos) campos.Add(campo);
            var pedido = new JsonObject
            {
                ["jql"] = consulta,
                ["fields"] = campos,
                ["maxResults"] = 100,
            };
            // The first page is sent without a token; later pages carry the token the previous
            // reply returned.
            if (!string.IsNullOrEmpty(pagina)) pedido["nextPageToken"] = pagina;
            var resposta = (await Chamar(HttpMethod.Post, "/rest/api/3/search/jql", corpo: pedido).ConfigureAwait(false)) as JsonObject
                ?? new JsonObject();
            if (resposta["issues"] is JsonArray cartoes)
            {
                foreach (var item in cartoes)
                {
                    if (item is JsonObject card) cards.Add(Resumir(card));
                }
            }
            pagina = Texto(resposta["nextPageToken"]);
            // Either signal ends the loop: a missing token or isLast true. A reply without isLast
            // but with a token keeps paging.
            if (string.IsNullOrEmpty(pagina) || Logico(resposta["isLast"])) break;
        }
        // Pages hold up to 100 items, so the count can overshoot: limite 150 gives 100 then 200,
        // and the extra 50 are cut here.
        if (cards.Count > limite) cards.RemoveRange(limite, cards.Count - limite);
        return cards;
    }

    /// <summary>As transições do card: nome do status DESTINO → id.</summary>
    public async Task<IReadOnlyDictionary<string, string>> Transicoes(string chave)
    {
        var saida = new Dictionary<string, string>(StringComparer.Ordinal);
        // Two transitions leading to the same status name collapse to one entry, and the id read
        // last wins.
        foreach (var (nome, id) in await LerTransicoes(chave).ConfigureAwait(false)) saida[nome] = id;
        return saida;
    }

    /// <summary>
    /// Leva o card ao status: lista o que TEM, acha pelo nome normalizado, move.
    /// </summary>
    public async Task Mover(string chave, string status)
    {
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(status);
        var transicoes = await LerTransicoes(chave).ConfigureAwait(false);
        var destinos = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are normalized, so a target named "Em-Andamento" matches a request for "em
        // andamento"; names equal after normalizing keep the last id.
        foreach (var (nome, id) in transicoes) destinos[Normalizar(nome)] = id;
        if (!destinos.TryGetValue(Normalizar(status), out var escolhida))
        {
            // Raised before any POST, with a null code because the failure is not an HTTP status.
            throw new ErroDoJira(null, "o card " + chave + " não tem transição para o status '" + status + "'");
        }
        // The chave goes into the path unescaped; Chamar rejects it unless it holds only letters,
        // digits, '-', '_' and '/'.
        await Chamar(HttpMethod.Post, "/rest/api/3/issue/" + chave + "/transitions",
            corpo: new JsonObject { ["transition"] = new JsonObject { ["id"] = escolhida } }).ConfigureAwait(false);
    }

    private async Task<List<(string Nome, string Id)>> LerTransicoes(string chave)
    {
        var resposta = (await Chamar(HttpMethod.Get, "/rest/api/3/issue/" + chave + "/transitions").ConfigureAwait(false)) as JsonObject
            ?? new JsonObject();
        var lista = new List<(string, string)>();
        if (resposta["transitions"] is JsonArray itens)
        {
            foreach (var item in itens)
            {
                if (item is not JsonObject transicao) continue;
                // The name comes from the target status ("to"), not from the transition's own
                // name.
                var nome = Texto((transicao["to"] as JsonObject)?["name"]);
                var id = Texto(transicao["id"]);
                // Entries missing the target name or the id are skipped; a numeric id is converted
                // to text by Texto.
                if (nome is not null && id is not null) lista.Add((nome, id));
            }
        }
        return lista;
    }

    /// <summary>
    /// Os COMENTÁRIOS do card, do mais novo para o mais antigo.
    /// </summary>
    public async Task<IReadOnlyList<Comentario>> Comentarios(string chave, int limite = 100)
    {
        ArgumentNullException.ThrowIfNull(chave);
        // The query string bypasses the path check in Chamar and is appended after the path
        // unchanged; limite is passed to the server as is.
        var consulta = "?orderBy=-created&maxResults=" + limite.ToString(CultureInfo.InvariantCulture);
        var resposta = (await Chamar(HttpMethod.Get, "/rest/api/3/issue/" + chave + "/comment", consulta: consulta).ConfigureAwait(false)) as JsonObject
            ?? new JsonObject();
        var comentarios = new List<Comentario>();
        if (resposta["comments"] is JsonArray itens)
        {
            foreach (var item in itens)
            {
                // Items that are not objects are skipped; missing fields become null or an empty
                // Id inside LerComentario.
                if (item is JsonObject numero) comentarios.Add(LerComentario(numero));
            }
        }
        return comentarios;
    }

    /// <summary>
    /// Escreve o comentário do card e responde o id do que o Jira fez.
    /// </summary>
    public async Task<string> Comentar(string chave, string texto)
    {
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(texto);
        var resposta = (await Chamar(
            HttpMethod.Post,
            "/rest/api/3/issue/" + chave + "/comment",
            corpo: new JsonObject { ["body"] = Adf.DeTexto(texto) }
        ).ConfigureAwait(false)) as JsonObject;
        var id = Texto(resposta?["id"]);
        // A 2xx reply without an id still raises ErroDoJira, with a null code.
        if (string.IsNullOrEmpty(id)) throw new ErroDoJira(null, "o Jira não devolveu o número do comentário");
        return id;
    }

    /// <summary>Apaga um comentário.</summary>
    public async Task ApagarComentario(string chave, string id)
    {
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(id);
        // Any 2xx reply counts as success; the body, if present, is parsed and ignored.
        await Chamar(HttpMethod.Delete, "/rest/api/3/issue/" + chave + "/comment/" + id).ConfigureAwait(false);
    }

    /// <summary>
    /// O resumo do card E os comentários, numa só volta.
    /// </summary>
    public async Task<(CardDoJira Card, IReadOnlyList<Comentario> Comentarios)> Ficha(string chave)
    {
        ArgumentNullException.ThrowIfNull(chave);
        // The same field list as Buscar plus "comment", so the card and its comments arrive in one
        // GET.
        var consulta = "?fields=" + string.Join(',', Campos) + ",comment";
        var resposta = (await Chamar(HttpMethod.Get, "/rest/api/3/issue/" + chave, consulta: consulta).ConfigureAwait(false)) as JsonObject
            ?? new JsonObject();
        var comentarios = new List<Comentario>();
        // Comments come from fields.comment.comments; if any level is missing or of the wrong
        // type, the list stays empty while the card is still returned.
        if (resposta["fields"] is JsonObject campos && campos["comment"] is JsonObject pagina
            && pagina["comments"] is JsonArray itens)
        {
            foreach (var item in itens)
            {
                if (item is JsonObject numero) comentarios.Add(LerComentario(numero));
            }
        }
        // Resumir reads the whole reply, which has the same key and fields shape as a search item.
        return (Resumir(resposta), comentarios);
    }

    /// <summary>
    /// Os status do projeto, sem repetição, na ordem em que o Jira os lista.
    /// </summary>
    public async Task<IReadOnlyList<string>> StatusDoProjeto()
    {
        var resposta = await Chamar(HttpMethod.Get, "/rest/api/3/project/" + Projeto + "/statuses").ConfigureAwait(false);
        var nomes = new List<string>();
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        // The reply is an array of issue types, each with its own status list, so the same status
        // repeats across types.
        if (resposta is JsonArray tipos)
        {
            foreach (var item in tipos)
            {
                if (item is not JsonObject tipo) continue;
                if (tipo["statuses"] is not JsonArray estados) continue;
                foreach (var status in estados)
                {
                    var nome = Texto((status as JsonObject)?["name"]);
                    // Deduplication is ordinal: "Done" and "done" both stay, and the first
                    // position seen is kept.
                    if (nome is not null && vistos.Add(nome)) nomes.Add(nome);
                }
            }
        }
        return nomes;
    }

    /// <summary>
    /// A chave de comparação de status: sem acento, minúsculo, e as
    /// separações juntas.
    /// </summary>
    public static string Normalizar(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);
        // Compatibility decomposition splits accented letters, so "ã" becomes "a" plus a combining
        // mark that the next loop removes.
        var decomposto = texto.Normalize(NormalizationForm.FormKD);
        var sem = new StringBuilder(decomposto.Length);
        // Every character above 127 is dropped, not only combining marks, so letters without an
        // ASCII base vanish entirely.
        foreach (var c in decomposto) if (c <= 127) sem.Append(c);
        // "Em_Andamento" becomes "em andamento" here, before the spaces are collapsed.
        var junto = sem.ToString().ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
        var limpo = new StringBuilder(junto.Length);
        var espaco = false;
        foreach (var c in junto)
        {
            // Leading whitespace never sets the flag because limpo is still empty, and trailing
            // whitespace never emits a space because one is written only before a following
            // character.
            if (char.IsWhiteSpace(c)) { espaco = limpo.Length > 0; continue; }
            // A run of separators becomes a single space: "  To -  Do " ends as "to do".
            if (espaco) { limpo.Append(' '); espaco = false; }
            limpo.Append(c);
        }
        return limpo.ToString();
    }

    // --- o HTTP ---

    /// <summary>
    /// Uma chamada à API, com espera quando o servidor pede.
    ///
    /// No 429 o laço espera o que o Jira PEDIR em `Retry-After` — até um
    /// minuto — ou cinco segundos.
    /// </summary>
    private async Task<JsonNode?> Chamar(HttpMethod metodo, string caminho, JsonNode? corpo = null, string? consulta = null, int tentativas = 3)
    {
        // Checked before any request, so a path with '.', '?', spaces or other characters never
        // reaches the network.
        if (!CaminhoValido(caminho))
        {
            // Only the first 80 characters of the rejected path go into the message.
            throw new ErroDoJira(null, "caminho inválido para o Jira: " + (caminho.Length <= 80 ? caminho : caminho[..80]));
        }
        // Serialized once, so every retry sends the same bytes.
        var json = corpo is null ? null : Encoding.UTF8.GetBytes(TextoJson.De(corpo));
        for (var tentativa = 1; tentativa <= tentativas; tentativa++)
        {
            // A fresh request each attempt, since HttpClient refuses to send a message twice; Base
            // is read each time, so a switch to the central address takes effect on the next
            // attempt.
            using var pedido = new HttpRequestMessage(metodo, Base + caminho + consulta);
            pedido.Headers.TryAddWithoutValidation("Authorization", autorizacao);
            pedido.Headers.TryAddWithoutValidation("Accept", "application/json");
            if (json is not null)
            {
                pedido.Content = new ByteArrayContent(json);
                pedido.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            var (dados, codigo, data, tempo) = await Enviar(pedido).ConfigureAwait(false);
            // Runs for every response, including errors and 429s, so HoraDoServidor reflects the
            // latest reply or becomes null.
            GuardarHora(data);
            // On the last attempt a 429 is not retried and falls through to the error below with
            // code 429.
            if (codigo == 429 && tentativa < tentativas)
            {
                var espera = 5;
                // Retry-After "120" asks for 120 seconds and is capped to 60 on the next line; a
                // missing or non-integer value keeps the default 5.
                if (int.TryParse(tempo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pedida)) espera = pedida;
                await esperar(Math.Min(espera, 60)).ConfigureAwait(false);
                continue;
            }
            if (codigo is < 200 or >= 300)
            {
                // At most 300 bytes of the body go into the message; a cut in the middle of a
                // multibyte character is decoded as a replacement character.
                var amostra = Encoding.UTF8.GetString(dados.AsSpan(0, Math.Min(dados.Length, 300)));
                throw new ErroDoJira(codigo, "Jira respondeu " + codigo.ToString(CultureInfo.InvariantCulture) + " em " + metodo + " " + caminho + ": " + amostra);
            }
            // An empty 2xx body, as a delete may return, becomes an empty object so callers' "as
            // JsonObject" casts still succeed.
            if (dados.Length == 0) return new JsonObject();
            try { return JsonNode.Parse(dados); }
            catch (System.Text.Json.JsonException) { throw new ErroDoJira(codigo, "o Jira devolveu um corpo que não é JSON"); }
        }
        // Reached only when tentativas is zero or less, because a 429 on the last attempt throws
        // in the status check above.
        throw new ErroDoJira(429, "Jira não respondeu em " + metodo + " " + caminho);
    }

    private async Task<(byte[] Dados, int Codigo, string? Data, string? Espera)> Enviar(HttpRequestMessage pedido)
    {
        // Applies to every call, including the cloudId lookup; an http site fails here on the
        // first request, not in the constructor.
        if (!string.Equals(pedido.RequestUri?.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            throw new ErroDoJira(null, "o site do Jira precisa começar com https://");
        }
        try
        {
            using var resposta = await rede.SendAsync(pedido).ConfigureAwait(false);
            // The full body is buffered as bytes so Chamar can both sample it for errors and parse
            // it.
            var dados = resposta.Content is null ? [] : await resposta.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return (dados, (int)resposta.StatusCode, Primeiro(resposta, "Date"), Primeiro(resposta, "Retry-After"));
        }
        catch (ErroDoJira)
        {
            // Lets an ErroDoJira raised while sending pass unchanged instead of being reworded by
            // the handler below.
            throw;
        }
        catch (Exception)
        {
            // Any other failure, including the 30-second timeout, is reported with a null code and
            // without the inner exception.
            throw new ErroDoJira(null, "sem conexão com o Jira");
        }
    }

    private void GuardarHora(string? texto)
    {
        DateTimeOffset? lida = null;
        // Empty values, values ending in "-0000" and anything en-US parsing rejects all store
        // null, not the previous time.
        if (!string.IsNullOrEmpty(texto) && !texto.EndsWith("-0000", StringComparison.Ordinal)
            && DateTimeOffset.TryParse(texto, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out var hora))
        {
            lida = hora;
        }
        lock (relogio) horaDoServidor = lida;
    }

    /// <summary>
    /// O resumo do card Jira.
    /// </summary>
    private CardDoJira Resumir(JsonObject item)
    {
        var campos = item["fields"] as JsonObject ?? new JsonObject();
        // A missing key yields an empty Chave and a link ending in "/browse/".
        var chave = Texto(item["key"]) ?? string.Empty;
        return new CardDoJira(
            Chave: chave,
            Titulo: Texto(campos["summary"]) ?? string.Empty,
            Descricao: Adf.ParaTexto(campos["description"]),
            Status: Texto((campos["status"] as JsonObject)?["name"]),
            Tipo: Texto((campos["issuetype"] as JsonObject)?["name"]),
            Responsavel: Pessoa(campos["assignee"]),
            Solicitante: Pessoa(campos["reporter"]),
            Etiquetas: Textos(campos["labels"]),
            Componentes: Nomes(campos["components"]),
            Pai: Texto((campos["parent"] as JsonObject)?["key"]),
            Atualizado: Texto(campos["updated"]),
            Criado: Texto(campos["created"]),
            Link: Site + "/browse/" + chave);
    }

    private static PessoaDoJira? Pessoa(JsonNode? valor)
    {
        // A null or non-object value, such as an unassigned issue, gives no PessoaDoJira; an
        // object with missing fields gives one with null members.
        return valor is not JsonObject quem ? null : new PessoaDoJira(Texto(quem["accountId"]), Texto(quem["displayName"]));
    }

    private static List<string> Textos(JsonNode? valor)
    {
        var lista = new List<string>();
        if (valor is JsonArray itens)
        {
            foreach (var item in itens)
            {
                var texto = Texto(item);
                // Non-text items, such as nested objects, are skipped; numbers are kept as their
                // text.
                if (texto is not null) lista.Add(texto);
            }
        }
        return lista;
    }

    private static List<string> Nomes(JsonNode? valor)
    {
        var lista = new List<string>();
        if (valor is JsonArray itens)
        {
            foreach (var item in itens)
            {
                // Only each object's "name" is taken; items without it are skipped.
                var nome = Texto((item as JsonObject)?["name"]);
                if (nome is not null) lista.Add(nome);
            }
        }
        return lista;
    }

    private static bool CaminhoValido(string caminho)
    {
        foreach (var segmento in caminho.Split('/'))
        {
            // Whole segments "." and ".." are refused; "a.b" is refused by the character loop
            // below.
            if (segmento == "." || segmento == "..") return false;
        }
        foreach (var c in caminho)
        {
            // Allows letters, digits, '-', '_' and '/' only; "/rest/api/3/issue/ABC-12" passes,
            // while "ABC 12" or "x?y" fails.
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '/') continue;
            return false;
        }
        return true;
    }

    private static string Aspas(string texto)
    {
        // Backslashes are escaped first, so the backslash added before a quote is not doubled:
        // ab"c becomes "ab\"c".
        return "\"" + texto.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static string? Primeiro(HttpResponseMessage resposta, string nome)
    {
        // Response headers are searched first, then content headers; a missing Content means only
        // the former are searched.
        return Cru(resposta.Headers, nome) ?? (resposta.Content is null ? null : Cru(resposta.Content.Headers, nome));
    }

    private static string? Cru(HttpHeaders cabecalhos, string nome)
    {
        // NonValidated returns the raw header text without parsing it into typed values.
        if (!cabecalhos.NonValidated.TryGetValues(nome, out var valores)) return null;
        // Only the first value of a repeated header is returned.
        foreach (var valor in valores) return valor;
        return null;
    }

    private static Comentario LerComentario(JsonObject objeto)
    {
        return new Comentario(
            Id: Texto(objeto["id"]) ?? string.Empty,
            Autor: Texto((objeto["author"] as JsonObject)?["displayName"]),
            Criado: Texto(objeto["created"]),
            Texto: Adf.ParaTexto(objeto["body"]));
    }

    private static string? Texto(JsonNode? valor)
    {
        // Objects, arrays and JSON null all give null.
        if (valor is not JsonValue numero) return null;
        if (numero.TryGetValue<string>(out var s)) return s;
        // Numbers come back as invariant text, so an id of 10001 becomes "10001"; booleans and
        // decimals give null.
        if (numero.TryGetValue<long>(out var l)) return l.ToString(CultureInfo.InvariantCulture);
        if (numero.TryGetValue<int>(out var i)) return i.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    private static bool Logico(JsonNode? valor)
    {
        // Only a JSON boolean true counts; the string "true", a missing value or false all give
        // false.
        return valor is JsonValue j && j.TryGetValue<bool>(out var b) && b;
    }
}

public sealed class ErroDoJira : Exception
{
    /// <summary>
    /// Holds the HTTP status when one exists; null for path, scheme, connection, missing-transition
    /// and missing-id errors.
    /// </summary>
    public int? Codigo { get; }

    public ErroDoJira(int? codigo, string mensagem) : base(mensagem) => Codigo = codigo;
    /// <summary>
    /// The parameterless and message-only constructors leave Codigo null.
    /// </summary>
    public ErroDoJira() { }
    public ErroDoJira(string mensagem) : base(mensagem) { }
    public ErroDoJira(string mensagem, Exception interna) : base(mensagem, interna) { }
}
