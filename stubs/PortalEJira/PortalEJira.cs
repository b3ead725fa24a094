/*
 * STAND-IN, not the real service: a small local replacement for the Agents Hub Portal and for Jira
 * Cloud (REST v3), which can't be had on this bench. One HTTPS server on loopback serves both,
 * with a self-signed certificate for 127.0.0.1 and localhost made at start and written as a PEM
 * file, so a client trusts it through SSL_CERT_FILE or a handler of its own. State lives in
 * memory, seeded from dados.json. The Portal side signs the person of the data file in, hands out
 * the project's configuration, the Jira secret, the machine's entry and its events, and sends
 * signed commands to a registered machine. The Jira side keeps cards, statuses, transitions and
 * comments. With no repository in the data file it creates a bare git repository (branch main,
 * one commit) and hands it out as the clone address.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Orquestrador.Stubs;

/// <summary>O dublê do Portal e do Jira, num servidor HTTPS local.</summary>
public sealed class PortalEJira : IAsyncDisposable
{
    private readonly object trava = new();
    private readonly JsonObject dados;
    private readonly WebApplication app;
    private readonly Dictionary<string, (string Redirect, string Desafio, string Dispositivo)> codigos = new();
    private readonly HashSet<string> acessos = new();
    private readonly HashSet<string> renovacoes = new();
    private readonly Dictionary<string, string> credenciais = new();
    private readonly Dictionary<string, JsonObject> maquinas = new();
    private readonly Dictionary<string, JsonObject> eventos = new();
    private readonly List<JsonObject> cards = new();
    private int proximoComentario = 10000;

    private PortalEJira(JsonObject dados, WebApplication app, X509Certificate2 certificado, string repositorio)
    {
        this.dados = dados;
        this.app = app;
        Certificado = certificado;
        Repositorio = repositorio;
        foreach (JsonObject card in (Jira["cards"] as JsonArray ?? []).OfType<JsonObject>())
        {
            cards.Add(NovoCard(Texto(card, "chave"), Texto(card, "titulo"), Texto(card, "descricao"), Texto(card, "tipo") ?? "Task", Texto(card, "status")!, card["etiquetas"] as JsonArray));
        }
        Rotas();
    }

    /// <summary>O endereço HTTPS do dublê; o site do Jira é o mesmo.</summary>
    public Uri Endereco { get; private set; } = null!;

    public X509Certificate2 Certificado { get; }

    /// <summary>O repositório que a configuração entrega como endereço de clone.</summary>
    public string Repositorio { get; }

    public string TokenDoJira => Texto(Jira, "token")!;

    public string ContaDoJira => Texto(Jira, "conta")!;

    private JsonObject Jira => (JsonObject)dados["jira"]!;

    /// <summary>As máquinas que fizeram a entrada, pelo nome: endereço, versão e chave.</summary>
    public IReadOnlyDictionary<string, JsonObject> Maquinas { get { lock (trava) return new Dictionary<string, JsonObject>(maquinas); } }

    /// <summary>Os eventos que chegaram, pelo id.</summary>
    public IReadOnlyDictionary<string, JsonObject> Eventos { get { lock (trava) return new Dictionary<string, JsonObject>(eventos); } }

    /// <summary>Sobe o dublê na porta dada (0 escolhe uma livre) e grava o certificado em PEM quando pedido.</summary>
    public static async Task<PortalEJira> Iniciar(string arquivoDeDados, int porta, string? arquivoPem = null)
    {
        var dados = JsonNode.Parse(await File.ReadAllTextAsync(arquivoDeDados).ConfigureAwait(false))!.AsObject();
        var certificado = Certificar();
        if (arquivoPem is not null)
        {
            await File.WriteAllTextAsync(arquivoPem, certificado.ExportCertificatePem() + "\n").ConfigureAwait(false);
        }
        var repositorio = Texto(dados, "repositorio") ?? CriarRepositorio();
        var construtor = WebApplication.CreateSlimBuilder();
        construtor.Logging.ClearProviders();
        construtor.WebHost.ConfigureKestrel(opcoes => opcoes.Listen(IPAddress.Loopback, porta, ponto => ponto.UseHttps(certificado)));
        var dubl = new PortalEJira(dados, construtor.Build(), certificado, repositorio);
        await dubl.app.StartAsync().ConfigureAwait(false);
        var endereco = dubl.app.Urls.First();
        dubl.Endereco = new Uri(endereco.Replace("[::]", "127.0.0.1", StringComparison.Ordinal).TrimEnd('/') + "/");
        return dubl;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync().ConfigureAwait(false);

    /// <summary>O status atual do card.</summary>
    public string? StatusDo(string chave)
    {
        lock (trava) return Texto(Card(chave)?["fields"]?["status"] as JsonObject, "name");
    }

    /// <summary>Os textos dos comentários do card, do mais antigo ao mais novo.</summary>
    public IReadOnlyList<string> ComentariosDo(string chave)
    {
        lock (trava)
        {
            return ((Card(chave)?["fields"]?["comment"]?["comments"] as JsonArray) ?? [])
                .OfType<JsonObject>().Select(c => TextoDoAdf(c["body"])).ToList();
        }
    }

    private void Rotas()
    {
        // ---- Portal: a entrada do aplicativo ----
        app.MapGet("/aplicativo/autorizar", (HttpContext contexto) =>
        {
            var q = contexto.Request.Query;
            string redirect = q["redirect_uri"].ToString();
            if (q["code_challenge_method"] != "S256" || !redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
            {
                return Results.BadRequest();
            }
            string codigo = Aleatorio();
            lock (trava) codigos[codigo] = (redirect, q["code_challenge"].ToString(), q["dispositivo"].ToString());
            return Results.Redirect(redirect + "?code=" + Uri.EscapeDataString(codigo) + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
        });
        app.MapPost("/api/auth/aplicativo/token", async (HttpContext contexto) =>
        {
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            lock (trava)
            {
                if (Texto(corpo, "tipo") == "codigo"
                    && codigos.Remove(Texto(corpo, "code") ?? string.Empty, out var pedido)
                    && pedido.Redirect == Texto(corpo, "redirect_uri")
                    && Desafio(Texto(corpo, "code_verifier") ?? string.Empty) == pedido.Desafio)
                {
                    string credencial = "ah_" + Aleatorio();
                    credenciais[credencial] = pedido.Dispositivo;
                    var resposta = Sessao();
                    resposta["maquina"] = new JsonObject
                    {
                        ["credencial"] = credencial,
                        ["nome"] = pedido.Dispositivo,
                        ["validade"] = Iso(DateTimeOffset.UtcNow.AddDays(30)),
                    };
                    return Results.Json(resposta);
                }
                if (Texto(corpo, "tipo") == "renovacao" && renovacoes.Remove(Texto(corpo, "renovacao") ?? string.Empty))
                {
                    return Results.Json(Sessao());
                }
            }
            return Erro(401, "sessão inválida");
        });
        app.MapPost("/api/auth/aplicativo/sair", (HttpContext contexto) =>
        {
            lock (trava) return acessos.Remove(Portador(contexto) ?? string.Empty) ? Results.Ok(new JsonObject()) : Erro(401, "sessão inválida");
        });
        app.MapGet("/api/aplicativo/projetos", (HttpContext contexto) =>
        {
            lock (trava)
            {
                if (!acessos.Contains(Portador(contexto) ?? string.Empty)) return Erro(401, "sessão inválida");
            }
            return Results.Json(dados["projetos"]);
        });

        // ---- Portal: as integrações da máquina ----
        app.MapGet("/api/integracoes/v1/projetos/{chave}/configuracao", (HttpContext contexto, string chave) =>
        {
            if (Maquina(contexto) is null) return Erro(401, "credencial da máquina inválida");
            if (!(dados["projetos"] as JsonArray ?? []).OfType<JsonObject>().Any(p => Texto(p, "chave") == chave)) return Erro(404, "projeto desconhecido");
            string corpo = Configuracao(chave).ToJsonString();
            string etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(corpo)))[..16] + "\"";
            contexto.Response.Headers.ETag = etag;
            return contexto.Request.Headers.IfNoneMatch.ToString() == etag
                ? Results.StatusCode(304)
                : Results.Text(corpo, "application/json");
        });
        app.MapGet("/api/integracoes/v1/segredos/{id}", (HttpContext contexto, string id) =>
            Maquina(contexto) is null ? Erro(401, "credencial da máquina inválida")
            : id == "jira-rastreador" ? Results.Json(new JsonObject { ["valor"] = TokenDoJira })
            : Erro(404, "segredo desconhecido"));
        app.MapPost("/api/integracoes/v1/maquinas/{nome}/entrada", async (HttpContext contexto, string nome) =>
        {
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            if (Maquina(contexto) != nome) return Erro(401, "credencial de outra máquina");
            lock (trava) maquinas[nome] = corpo;
            return Results.Json(new JsonObject { ["concessao_ate"] = Iso(DateTimeOffset.UtcNow.AddDays(30)) });
        });
        app.MapPost("/api/integracoes/v1/eventos", async (HttpContext contexto) =>
        {
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            if (Maquina(contexto) is null) return Erro(401, "credencial da máquina inválida");
            JsonArray aceitos = [], conhecidos = [], recusados = [];
            lock (trava)
            {
                foreach (var evento in (corpo["eventos"] as JsonArray ?? []))
                {
                    string? id = evento is JsonObject objeto ? Texto(objeto, "id") : null;
                    if (id is null) recusados.Add(new JsonObject { ["id"] = null, ["motivo"] = "evento sem id" });
                    else if (eventos.ContainsKey(id)) conhecidos.Add(id);
                    else { eventos[id] = (JsonObject)evento!.DeepClone(); aceitos.Add(id); }
                }
            }
            return Results.Json(new JsonObject { ["aceitos"] = aceitos, ["ja_conhecidos"] = conhecidos, ["recusados"] = recusados });
        });

        // ---- Portal: o lado dele das chamadas assinadas ----
        app.MapPost("/bancada/maquinas/{nome}/comandos", async (HttpContext contexto, string nome) =>
        {
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            corpo["id"] = Guid.NewGuid().ToString("D");
            var (codigo, texto) = await Chamar(nome, "POST", "/ah/v1/comandos", Encoding.UTF8.GetBytes(corpo.ToJsonString())).ConfigureAwait(false);
            return Results.Text(texto, "application/json", statusCode: codigo);
        });
        app.MapGet("/bancada/maquinas/{nome}/situacao", async (string nome) =>
        {
            var (codigo, texto) = await Chamar(nome, "GET", "/ah/v1/situacao", []).ConfigureAwait(false);
            return Results.Text(texto, "application/json", statusCode: codigo);
        });

        // ---- Jira ----
        app.MapGet("/_edge/tenant_info", () => Results.Json(new JsonObject { ["cloudId"] = "bancada-local" }));
        app.MapGet("/rest/api/3/myself", (HttpContext contexto) => Autorizado(contexto)
            ? Results.Json(new JsonObject { ["accountId"] = "orquestrador", ["displayName"] = "Orquestrador", ["emailAddress"] = ContaDoJira })
            : Erro(401, "Unauthorized"));
        app.MapPost("/rest/api/3/search/jql", async (HttpContext contexto) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            string jql = Texto(corpo, "jql") ?? string.Empty;
            // Only three pieces of the JQL are read here: the project key in quotes, a "key in
            // (...)" list and the literal "statusCategory != Done". Any other clause, and any
            // ORDER BY, is ignored, and the results are always sorted by "updated", newest first.
            // Jira evaluates the whole query.
            string? projeto = Regex.Match(jql, "project = \"([^\"]*)\"").Groups[1].Value;
            var somente = Regex.Match(jql, @"key in \(([^)]*)\)") is { Success: true } chaves
                ? chaves.Groups[1].Value.Split(',').Select(c => c.Trim().Trim('"')).ToHashSet() : null;
            // The page token is a plain decimal offset into the matches, unlike Jira, where
            // nextPageToken is an opaque string.
            int inicio = int.TryParse(Texto(corpo, "nextPageToken"), out int pagina) ? pagina : 0;
            int tamanho = corpo["maxResults"]?.GetValue<int>() ?? 50;
            lock (trava)
            {
                var achados = cards
                    .Where(c => Texto(c, "key")!.StartsWith(projeto + "-", StringComparison.Ordinal))
                    .Where(c => !jql.Contains("statusCategory != Done", StringComparison.Ordinal) || !Concluido(StatusDe(c)))
                    .Where(c => somente is null || somente.Contains(Texto(c, "key")!))
                    .OrderByDescending(c => Texto(c["fields"] as JsonObject, "updated"), StringComparer.Ordinal)
                    .ToList();
                // The "fields" list in the request is ignored. Each card comes back with every
                // field except comments, unlike Jira, which returns only the fields asked for.
                var issues = new JsonArray(achados.Skip(inicio).Take(tamanho).Select(c => (JsonNode?)SemComentarios(c)).ToArray());
                bool ultima = inicio + tamanho >= achados.Count;
                var resposta = new JsonObject { ["issues"] = issues, ["isLast"] = ultima };
                if (!ultima) resposta["nextPageToken"] = (inicio + tamanho).ToString(CultureInfo.InvariantCulture);
                return Results.Json(resposta);
            }
        });
        app.MapGet("/rest/api/3/issue/{chave}", (HttpContext contexto, string chave) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            lock (trava) return Card(chave) is { } card ? Results.Json(card.DeepClone()) : Erro(404, "Issue does not exist");
        });
        app.MapGet("/rest/api/3/issue/{chave}/transitions", (HttpContext contexto, string chave) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            lock (trava)
            {
                if (Card(chave) is null) return Erro(404, "Issue does not exist");
                // Every configured status is offered as a transition, whatever the card's current
                // status, with ids 11, 12 and so on in the data file's order. Jira lists only the
                // transitions its workflow allows from the current status, with the workflow's own
                // ids.
                var transicoes = new JsonArray(Status().Select((s, i) => (JsonNode?)new JsonObject
                {
                    ["id"] = (11 + i).ToString(CultureInfo.InvariantCulture),
                    ["name"] = Texto(s, "nome"),
                    ["to"] = new JsonObject { ["name"] = Texto(s, "nome") },
                }).ToArray());
                return Results.Json(new JsonObject { ["transitions"] = transicoes });
            }
        });
        app.MapPost("/rest/api/3/issue/{chave}/transitions", async (HttpContext contexto, string chave) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            int indice = int.TryParse(Texto(corpo["transition"] as JsonObject, "id"), out int id) ? id - 11 : -1;
            lock (trava)
            {
                var status = Status();
                if (Card(chave) is not { } card || indice < 0 || indice >= status.Count) return Erro(400, "transição inválida");
                var campos = (JsonObject)card["fields"]!;
                campos["status"] = StatusJson(Texto(status[indice], "nome")!);
                campos["updated"] = Agora();
                return Results.NoContent();
            }
        });
        app.MapGet("/rest/api/3/issue/{chave}/comment", (HttpContext contexto, string chave) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            // Only maxResults and orderBy "-created" are honoured; startAt is ignored. The reply
            // carries only "comments" and "total", unlike Jira, which pages by startAt and also
            // echoes startAt and maxResults.
            int maximo = int.TryParse(contexto.Request.Query["maxResults"], out int m) ? m : 50;
            bool novosPrimeiro = contexto.Request.Query["orderBy"] == "-created";
            lock (trava)
            {
                if (Card(chave) is not { } card) return Erro(404, "Issue does not exist");
                var todos = ComentariosJson(card).OfType<JsonObject>().ToList();
                if (novosPrimeiro) todos.Reverse();
                return Results.Json(new JsonObject { ["comments"] = new JsonArray(todos.Take(maximo).Select(c => (JsonNode?)c.DeepClone()).ToArray()), ["total"] = todos.Count });
            }
        });
        app.MapPost("/rest/api/3/issue/{chave}/comment", async (HttpContext contexto, string chave) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            var corpo = await Corpo(contexto).ConfigureAwait(false);
            lock (trava)
            {
                if (Card(chave) is not { } card) return Erro(404, "Issue does not exist");
                // The author is always the same fixed account, not the user behind the credential
                // as in Jira.
                var comentario = new JsonObject
                {
                    ["id"] = (proximoComentario++).ToString(CultureInfo.InvariantCulture),
                    ["author"] = new JsonObject { ["accountId"] = "orquestrador", ["displayName"] = "Orquestrador" },
                    ["created"] = Agora(),
                    ["body"] = corpo["body"]?.DeepClone(),
                };
                ComentariosJson(card).Add(comentario);
                ((JsonObject)card["fields"]!)["updated"] = Agora();
                return Results.Json(comentario.DeepClone(), statusCode: 201);
            }
        });
        app.MapDelete("/rest/api/3/issue/{chave}/comment/{id}", (HttpContext contexto, string chave, string id) =>
        {
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            lock (trava)
            {
                var lista = Card(chave) is { } card ? ComentariosJson(card) : null;
                var alvo = lista?.OfType<JsonObject>().FirstOrDefault(c => Texto(c, "id") == id);
                if (alvo is null) return Erro(404, "Comment does not exist");
                lista!.Remove(alvo);
                return Results.NoContent();
            }
        });
        app.MapGet("/rest/api/3/project/{chave}/statuses", (HttpContext contexto, string chave) =>
        {
            // The project key is not checked. Any key gets one "Task" issue type with every
            // configured status, where Jira answers with the issue types and statuses of that
            // project and 404 for an unknown one.
            if (!Autorizado(contexto)) return Erro(401, "Unauthorized");
            var estados = new JsonArray(Status().Select(s => (JsonNode?)StatusJson(Texto(s, "nome")!)).ToArray());
            return Results.Json(new JsonArray(new JsonObject { ["name"] = "Task", ["statuses"] = estados }));
        });
    }

    /// <summary>A configuração do projeto, como o Portal a entrega à máquina.</summary>
    private JsonObject Configuracao(string chave)
    {
        string site = Endereco.AbsoluteUri.TrimEnd('/');
        return new JsonObject
        {
            ["versaoformato"] = 1,
            ["rastreador"] = new JsonObject
            {
                ["conexao"] = new JsonObject { ["id"] = 1, ["urlbase"] = site },
                ["chaveexterna"] = Texto(Jira, "projeto"),
                ["status"] = new JsonArray(Status().Select(s => (JsonNode?)new JsonObject { ["etapa"] = Texto(s, "etapa"), ["nomestatus"] = Texto(s, "nome") }).ToArray()),
                ["etiquetas"] = new JsonArray(new JsonObject { ["finalidade"] = "ux", ["etiqueta"] = Texto(Jira, "etiqueta_ux") }),
                ["tiposignorados"] = Jira["tipos_ignorados"]?.DeepClone(),
            },
            ["areas"] = new JsonArray(),
            ["repositorios"] = new JsonArray(new JsonObject { ["urlclone"] = Repositorio, ["remoto"] = "origin", ["branchbase"] = "main" }),
            ["parametros"] = new JsonArray(new JsonObject { ["codigo"] = "ciclointervalomin", ["valor"] = 5 }),
            ["segredos"] = new JsonArray(new JsonObject
            {
                ["id"] = "jira-rastreador", ["provedor"] = "jira", ["finalidadeconexao"] = "rastreador",
                ["conexaoid"] = 1, ["finalidade"] = "tokenapi", ["conta"] = ContaDoJira,
            }),
            ["maquina"] = new JsonObject { ["id"] = chave + "-maquina" },
        };
    }

    /// <summary>Manda à máquina registrada uma chamada assinada com a chave que ela deu na entrada.</summary>
    private async Task<(int Codigo, string Texto)> Chamar(string nome, string metodo, string caminho, byte[] corpo)
    {
        JsonObject? maquina;
        lock (trava) maquina = maquinas.GetValueOrDefault(nome);
        if (maquina is null) return (404, "{\"erro\":\"máquina sem entrada\"}");
        string momento = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        string id = metodo == "POST" ? JsonNode.Parse(corpo)!["id"]!.GetValue<string>() : Guid.NewGuid().ToString("D");
        string chave = Texto(maquina, "chave")!.Replace('-', '+').Replace('_', '/');
        byte[] bruta = Convert.FromBase64String(chave.PadRight(chave.Length + (4 - chave.Length % 4) % 4, '='));
        string assinada = string.Join('\n', "v1", metodo, caminho, momento, id, Convert.ToHexStringLower(SHA256.HashData(corpo)));
        using var rede = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var pedido = new HttpRequestMessage(new HttpMethod(metodo), Texto(maquina, "endereco")!.TrimEnd('/') + caminho);
        pedido.Headers.Add("X-AH-Maquina", nome);
        pedido.Headers.Add("X-AH-Momento", momento);
        pedido.Headers.Add("X-AH-Id", id);
        pedido.Headers.Add("X-AH-Assinatura", "v1=" + Convert.ToHexStringLower(HMACSHA256.HashData(bruta, Encoding.UTF8.GetBytes(assinada))));
        if (metodo == "POST") pedido.Content = new ByteArrayContent(corpo);
        using var resposta = await rede.SendAsync(pedido).ConfigureAwait(false);
        return ((int)resposta.StatusCode, await resposta.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    private JsonObject Sessao()
    {
        string acesso = Aleatorio(), renovacao = Aleatorio();
        acessos.Add(acesso);
        renovacoes.Add(renovacao);
        return new JsonObject { ["acesso"] = acesso, ["renovacao"] = renovacao, ["prazo"] = 900, ["nome"] = Texto(dados["usuario"] as JsonObject, "nome") };
    }

    /// <summary>O nome da máquina dona da credencial do pedido, ou null.</summary>
    private string? Maquina(HttpContext contexto)
    {
        lock (trava) return credenciais.GetValueOrDefault(Portador(contexto) ?? string.Empty);
    }

    private bool Autorizado(HttpContext contexto) =>
        contexto.Request.Headers.Authorization.ToString()
        == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ContaDoJira + ":" + TokenDoJira));

    private static string? Portador(HttpContext contexto)
    {
        string cabecalho = contexto.Request.Headers.Authorization.ToString();
        return cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) ? cabecalho[7..] : null;
    }

    private List<JsonObject> Status() => (Jira["status"] as JsonArray ?? []).OfType<JsonObject>().ToList();

    private bool Concluido(string? status) =>
        Status().Any(s => Texto(s, "nome") == status && s["concluido"]?.GetValue<bool>() == true);

    private JsonObject StatusJson(string nome) =>
        new() { ["name"] = nome, ["statusCategory"] = new JsonObject { ["key"] = Concluido(nome) ? "done" : "indeterminate" } };

    private JsonObject? Card(string chave) => cards.FirstOrDefault(c => Texto(c, "key") == chave);

    private static string? StatusDe(JsonObject card) => Texto(card["fields"]?["status"] as JsonObject, "name");

    private static JsonArray ComentariosJson(JsonObject card) => (JsonArray)card["fields"]!["comment"]!["comments"]!;

    private static JsonObject SemComentarios(JsonObject card)
    {
        var copia = (JsonObject)card.DeepClone();
        ((JsonObject)copia["fields"]!).Remove("comment");
        return copia;
    }

    private JsonObject NovoCard(string? chave, string? titulo, string? descricao, string tipo, string status, JsonArray? etiquetas) => new()
    {
        ["key"] = chave,
        ["fields"] = new JsonObject
        {
            ["summary"] = titulo,
            ["description"] = string.IsNullOrEmpty(descricao) ? null : new JsonObject
            {
                ["type"] = "doc",
                ["version"] = 1,
                ["content"] = new JsonArray(new JsonObject
                {
                    ["type"] = "paragraph",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = descricao }),
                }),
            },
            ["status"] = StatusJson(status),
            ["issuetype"] = new JsonObject { ["name"] = tipo },
            ["assignee"] = null,
            ["reporter"] = new JsonObject { ["accountId"] = Texto(dados["usuario"] as JsonObject, "conta"), ["displayName"] = Texto(dados["usuario"] as JsonObject, "nome") },
            ["labels"] = etiquetas?.DeepClone() ?? new JsonArray(),
            ["components"] = new JsonArray(),
            ["parent"] = null,
            ["created"] = Agora(),
            ["updated"] = Agora(),
            ["comment"] = new JsonObject { ["comments"] = new JsonArray() },
        },
    };

    /// <summary>O texto corrido de um documento ADF: os textos de cada parágrafo, um por linha.</summary>
    private static string TextoDoAdf(JsonNode? no) => no switch
    {
        JsonObject objeto when Texto(objeto, "type") == "text" => Texto(objeto, "text") ?? string.Empty,
        JsonObject objeto when Texto(objeto, "type") == "hardBreak" => "\n",
        JsonObject objeto => string.Concat((objeto["content"] as JsonArray ?? []).Select(TextoDoAdf))
            + (Texto(objeto, "type") == "paragraph" ? "\n" : string.Empty),
        _ => string.Empty,
    };

    private static async Task<JsonObject> Corpo(HttpContext contexto)
    {
        try
        {
            return await JsonNode.ParseAsync(contexto.Request.Body).ConfigureAwait(false) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static IResult Erro(int codigo, string mensagem) => Results.Json(new JsonObject { ["message"] = mensagem }, statusCode: codigo);

    private static string? Texto(JsonObject? objeto, string campo) =>
        objeto?[campo] is JsonValue valor && valor.GetValueKind() == JsonValueKind.String ? valor.GetValue<string>() : null;

    private static string Aleatorio() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static string Desafio(string verificador) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verificador))).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string Iso(DateTimeOffset data) => data.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string Agora() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    /// <summary>Um certificado autoassinado para 127.0.0.1 e localhost.</summary>
    private static X509Certificate2 Certificar()
    {
        using var chave = RSA.Create(2048);
        var pedido = new CertificateRequest("CN=127.0.0.1", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var nomes = new SubjectAlternativeNameBuilder();
        nomes.AddIpAddress(IPAddress.Loopback);
        nomes.AddDnsName("localhost");
        pedido.CertificateExtensions.Add(nomes.Build());
        pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificado = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificado.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Um repositório git nu, na branch main, com um commit.</summary>
    private static string CriarRepositorio()
    {
        string raiz = Path.Combine(Path.GetTempPath(), "bancada-" + Guid.NewGuid().ToString("N"));
        string nu = Path.Combine(raiz, "remoto.git"), inicial = Path.Combine(raiz, "inicial");
        Directory.CreateDirectory(inicial);
        File.WriteAllText(Path.Combine(inicial, "README.md"), "# Projeto da bancada\n");
        Git(raiz, "init", "--bare", "-b", "main", nu);
        Git(inicial, "init", "-b", "main");
        Git(inicial, "add", "README.md");
        Git(inicial, "-c", "user.name=Bancada", "-c", "user.email=bancada@example.com", "commit", "-m", "Primeiro commit");
        Git(inicial, "push", nu, "main");
        return nu;
    }

    private static void Git(string pasta, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo("git") { WorkingDirectory = pasta, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argumento in argumentos) inicio.ArgumentList.Add(argumento);
        using var processo = Process.Start(inicio)!;
        string erro = processo.StandardError.ReadToEnd();
        processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        if (processo.ExitCode != 0) throw new InvalidOperationException("git " + string.Join(' ', argumentos) + ": " + erro);
    }
}
