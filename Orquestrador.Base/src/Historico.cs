/*
 * Keeps a local history of agent runs, work cards and card status moves in memory, and rewrites
 * all of it to one JSON file after every change. Each row carries an `alteracao` counter and an
 * `enviado` flag. `EnfileirarHistorico` turns unsent rows of one project and portal into events in
 * the `saida` queue. Callers then read that queue with `Pendentes` and close events with `Fechar`.
 * `FixarPortal` stamps rows that have no portal yet. `Resumo` builds a cost and progress summary
 * from deep copies taken under the same lock. Every public method takes `trava`, so the lists and
 * `meta` are only touched while it is held.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Histórico local do Cliente.
///
/// Cada gravação guarda um contador de alterações e a marca
/// <c>enviado</c>. Uma alteração feita depois do enfileiramento deixa a
/// linha pendente de novo, e ela volta à fila com o novo contador.
///
/// A saída guarda o corpo de cada evento como texto, exatamente como vai
/// para o servidor.
/// </summary>
public sealed class Historico
{
    /// <summary>Uma única fonte local: cards, execuções e movimentos.</summary>
    public const string Arquivo = "historico.json";

    /// <summary>
    /// Key in `meta` under which the most recently fixed portal is stored; `FixarPortalDentro`
    /// reads it before overwriting it.
    /// </summary>
    private const string PortalAtual = "portal_atual";

    /// <summary>
    /// Folder handed to `Sessao` for loading and saving `Arquivo`.
    /// </summary>
    private readonly string pasta;
    /// <summary>
    /// Guards every list and `meta`; private helpers that end in `Dentro` assume the caller already
    /// holds it.
    /// </summary>
    private readonly object trava = new object();
    /// <summary>
    /// Card rows, one per `chave`; a repeated key updates the existing row instead of adding one.
    /// </summary>
    private readonly List<JsonObject> cards = new();
    /// <summary>
    /// Run rows, unique by `id`.
    /// </summary>
    private readonly List<JsonObject> execucoes = new();
    /// <summary>
    /// Status move rows, unique by `id`.
    /// </summary>
    private readonly List<JsonObject> movimentos = new();
    /// <summary>
    /// Outgoing event queue in insertion order; `Pendentes` relies on this order to hand out the
    /// oldest events first.
    /// </summary>
    private readonly List<JsonObject> saida = new();
    /// <summary>
    /// Free-form string settings, including the current portal under `PortalAtual`.
    /// </summary>
    private readonly Dictionary<string, string> meta = new();

    public Historico(string pasta)
    {
        ArgumentNullException.ThrowIfNull(pasta);
        this.pasta = pasta;
        // Loads any saved state before the object is used, so the first `Salvar` keeps earlier
        // rows instead of overwriting them with empty lists.
        Carregar();
    }

    /// <summary>
    /// Records a new run as a pending row (`enviado` 0, `alteracao` 0) and saves immediately.
    /// </summary>
    public void Gravar(Execucao execucao)
    {
        ArgumentNullException.ThrowIfNull(execucao);

        lock (trava)
        {
            // A repeated run id throws; a repeated move id is silently skipped.
            if (execucoes.Any(linha => Texto(linha, "id") == execucao.Id))
            {
                throw new InvalidOperationException("execução já gravada");
            }

            JsonObject linha = new()
            {
                ["id"] = execucao.Id,
                ["maquina"] = execucao.Maquina,
                ["etapa"] = execucao.Etapa,
                ["papel"] = execucao.Papel,
                ["agente"] = execucao.Agente,
                ["ferramenta"] = execucao.Ferramenta,
                ["inicio"] = Datas.Iso(execucao.Inicio),
                ["termino"] = Datas.Iso(execucao.Termino),
                ["segundos"] = execucao.Segundos,
                ["tokens_entrada"] = execucao.TokensEntrada,
                ["tokens_saida"] = execucao.TokensSaida,
                ["turnos"] = execucao.Turnos,
                ["situacao"] = execucao.Situacao,
                ["origem"] = execucao.Origem,
                ["enviado"] = 0,
                ["alteracao"] = 0
            };

            // Optional text fields are written only when non-empty, so the row never holds empty
            // strings or nulls for them.
            Opcional(linha, "chave", execucao.Chave);
            Opcional(linha, "modelo", execucao.Modelo);
            if (execucao.CustoUsd is { } custo)
            {
                linha["custo_usd"] = custo;
            }
            if (execucao.TokensCacheLeitura is { } leitura)
            {
                linha["tokens_cache_leitura"] = leitura;
            }
            if (execucao.TokensCacheEscrita is { } escrita)
            {
                linha["tokens_cache_escrita"] = escrita;
            }
            Opcional(linha, "resultado", execucao.Resultado);
            // Detail is cut to its first 500 UTF-16 characters.
            Opcional(linha, "detalhe", execucao.Detalhe is null ? null : Limite(execucao.Detalhe, 500));
            Opcional(linha, "versao", execucao.Versao);
            Opcional(linha, "projeto", execucao.Projeto);
            Opcional(linha, "portal", execucao.Portal);

            execucoes.Add(linha);
            Salvar();
        }
    }

    /// <summary>
    /// Attaches a result to an existing run and makes it pending again; an unknown id returns
    /// without saving anything.
    /// </summary>
    public void Resultado(string texto, string id)
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentNullException.ThrowIfNull(id);

        lock (trava)
        {
            JsonObject? linha = execucoes.FirstOrDefault(linha => Texto(linha, "id") == id);
            if (linha is null)
            {
                return;
            }

            linha["resultado"] = Limite(texto, 300);
            linha["enviado"] = 0;
            // Bumping the counter gives the next queued event a new id, so `EnfileirarDentro` does
            // not drop it as a duplicate of the event already queued for this run.
            linha["alteracao"] = Inteiro(linha, "alteracao") + 1;
            Salvar();
        }
    }

    /// <summary>
    /// Inserts a card by `chave` or updates it in place. On update, fields passed as null or empty
    /// keep their stored value, because `Opcional` only writes non-empty text.
    /// </summary>
    public void Gravar(Card card)
    {
        ArgumentNullException.ThrowIfNull(card);

        lock (trava)
        {
            JsonObject? linha = cards.FirstOrDefault(linha => Texto(linha, "chave") == card.Chave);
            bool novo = linha is null;

            linha ??= new JsonObject
            {
                ["chave"] = card.Chave,
                ["enviado"] = 0,
                ["alteracao"] = 0
            };

            Opcional(linha, "titulo", card.Titulo);
            Opcional(linha, "tipo", card.Tipo);
            Opcional(linha, "status", card.Status);
            // `aberto` is 0 for a final status, 1 for any other status, and left unchanged when
            // the status is blank after normalising.
            if (card.Status is { } status && Aberto(status) is { } aberto)
            {
                linha["aberto"] = aberto;
            }
            Opcional(linha, "etiquetas", Juntar(card.Etiquetas));
            Opcional(linha, "componentes", Juntar(card.Componentes));
            Opcional(linha, "area", card.Area);
            Opcional(linha, "criador", card.Criador);
            Opcional(linha, "criado_em", card.CriadoEm);
            Opcional(linha, "atualizado_jira", card.AtualizadoJira);
            Opcional(linha, "concluido_em", card.ConcluidoEm);
            Opcional(linha, "link", card.Link);
            if (card.LidoEm is { } leitura)
            {
                linha["lido_em"] = Datas.Iso(leitura);
            }
            Opcional(linha, "projeto", card.Projeto);

            // The portal is set only when the card is created; later updates never move a card to
            // another portal.
            if (novo)
            {
                Opcional(linha, "portal", card.Portal);
                cards.Add(linha!);
            }
            else
            {
                // Every update of an existing card re-marks it pending and bumps the counter, even
                // when no field actually changed.
                linha!["enviado"] = 0;
                linha["alteracao"] = Inteiro(linha, "alteracao") + 1;
            }

            Salvar();
        }
    }

    /// <summary>
    /// Records one status move; a move id already stored returns without saving.
    /// </summary>
    public void Gravar(Movimento movimento)
    {
        ArgumentNullException.ThrowIfNull(movimento);

        lock (trava)
        {
            if (movimentos.Any(linha => Texto(linha, "id") == movimento.Id))
            {
                return;
            }

            JsonObject linha = new()
            {
                ["id"] = movimento.Id,
                ["chave"] = movimento.Chave,
                ["em"] = Datas.Iso(movimento.Em),
                ["enviado"] = 0,
                ["alteracao"] = 0
            };
            Opcional(linha, "de", movimento.De);
            Opcional(linha, "para", movimento.Para);
            Opcional(linha, "autor", movimento.Autor);
            Opcional(linha, "maquina", movimento.Maquina);
            Opcional(linha, "projeto", movimento.Projeto);
            Opcional(linha, "portal", movimento.Portal);

            movimentos.Add(linha);
            Salvar();
        }
    }

    /// <summary>Entra na saída como está; um id já presente é ignorado.</summary>
    public void Enfileirar(Evento evento)
    {
        ArgumentNullException.ThrowIfNull(evento);

        lock (trava)
        {
            EnfileirarDentro(evento);
            Salvar();
        }
    }

    /// <summary>Os mais antigos: FIFO.</summary>
    public IReadOnlyList<Evento> Pendentes(int limite = 200, string? portal = null)
    {
        // Walks `saida` in insertion order, skips sent or separated events and events of other
        // portals, and stops after `limite` matches. A null portal means all portals, and a zero
        // or negative limit returns an empty list.
        lock (trava)
        {
            return saida
                .Where(linha => Pendente(linha, portal))
                .Take(limite)
                .Select(EventoDe)
                .ToArray();
        }
    }

    /// <summary>
    /// Tira da fila única do Cliente os eventos já no servidor.
    ///
    /// Confirmado: marca como enviado. Separado: grava o motivo em
    /// <c>separado</c>, e o evento deixa de ser pendente. Ausente: nada.
    /// </summary>
    public void Fechar(
        IReadOnlyList<string> ids,
        string? motivo = null,
        DateTimeOffset? agora = null)
    {
        // Each id is looked up in `saida`, and ids not found there are skipped. A non-null
        // `motivo` marks the event separated (text cut to 300 characters) and leaves `enviado_em`
        // untouched. Otherwise `enviado_em` is set to `agora`, or to the current UTC time when
        // `agora` is null. Either mark removes the event from `Pendentes`.
        ArgumentNullException.ThrowIfNull(ids);

        lock (trava)
        {
            foreach (string id in ids)
            {
                JsonObject? linha = saida.FirstOrDefault(item => Texto(item, "id") == id);
                if (linha is null)
                {
                    continue;
                }

                if (motivo is not null)
                {
                    linha["separado"] = Limite(motivo, 300);
                }
                else
                {
                    linha["enviado_em"] = Datas.Iso(agora ?? DateTimeOffset.UtcNow);
                }
            }

            Salvar();
        }
    }

    public ContagemDaFila ContarFila(string? portal = null)
    {
        lock (trava)
        {
            int pendentes = 0;
            int separados = 0;

            // Only events not yet sent are counted, and each one goes to exactly one bucket.
            // Example: three unsent events, one with a separation reason, give 2 pending and 1
            // separated.
            foreach (JsonObject linha in saida.Where(
                linha => Nulo(linha, "enviado_em") && (portal is null || Texto(linha, "portal") == portal)))
            {
                if (!string.IsNullOrEmpty(Texto(linha, "separado")))
                {
                    separados++;
                }
                else
                {
                    pendentes++;
                }
            }

            return new ContagemDaFila(pendentes, separados);
        }
    }

    public IReadOnlyList<JsonObject> Execucoes()
    {
        lock (trava)
        {
            // Returns deep copies, so callers can read or change the rows without touching the
            // stored history.
            return execucoes.Select(linha => (JsonObject)linha.DeepClone()).ToArray();
        }
    }

    /// <summary>
    /// Painel de custo e andamento deste cliente, calculado sobre o mesmo
    /// arquivo que a fila de envio lê. Mostra o que o cliente sabe agora,
    /// inclusive o que ainda não foi enviado.
    /// </summary>
    /// <remarks>
    /// Os dias são buckets em UTC, como o painel do Base (<c>buildSummary</c>
    /// em retro.js): o limite é o meia-noite UTC de <c>dias - 1</c> dias atrás.
    /// </remarks>
    public JsonObject Resumo(DateTimeOffset agora, int dias = 30)
    {
        // A period below one day falls back to the 30-day default.
        if (dias < 1)
        {
            dias = 30;
        }

        // The start is midnight UTC of `dias - 1` days before today's UTC date. With `dias` = 30
        // and any time of day, the window covers today plus the 29 previous UTC days, which is 30
        // day buckets, and it ends at `agora` itself.
        DateTimeOffset desde = new DateTimeOffset(agora.UtcDateTime.Date.AddDays(1 - dias), TimeSpan.Zero);
        DateTimeOffset ate = agora.ToUniversalTime();

        List<JsonObject> selecionadas;
        List<JsonObject> fichas;
        List<JsonObject> mudancas;

        // Copies are taken under the lock, so all grouping and summing below runs without holding
        // `trava`. Cards and moves are copied whole; only runs are filtered by period here.
        lock (trava)
        {
            selecionadas = execucoes
                .Where(linha => NoPeriodo(linha, desde, ate))
                .Select(linha => (JsonObject)linha.DeepClone())
                .ToList();
            fichas = cards.Select(linha => (JsonObject)linha.DeepClone()).ToList();
            mudancas = movimentos.Select(linha => (JsonObject)linha.DeepClone()).ToList();
        }

        string inicio = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // With no runs in the period, the summary has no `total`, and the per-run groupings stay
        // empty. Time per status is still computed, because moves do not depend on runs.
        if (selecionadas.Count == 0)
        {
            return new JsonObject
            {
                ["vazio"] = true,
                ["dias"] = dias,
                ["desde"] = inicio,
                ["por_dia"] = new JsonArray(),
                ["por_etapa"] = new JsonArray(),
                ["por_modelo"] = new JsonArray(),
                ["por_agente"] = new JsonArray(),
                ["top_cards"] = new JsonArray(),
                ["tempo_por_status"] = Tempos(mudancas, desde, ate)
            };
        }

        // `SomaCusto` is null when no selected run has a cost, and the total then reports 0. The
        // per-group figures below report null in that case instead.
        double? custo = SomaCusto(selecionadas);
        return new JsonObject
        {
            ["vazio"] = false,
            ["dias"] = dias,
            ["desde"] = inicio,
            ["total"] = new JsonObject
            {
                ["execucoes"] = selecionadas.Count,
                ["custo"] = custo ?? 0,
                ["segundos"] = Arredondar(selecionadas.Sum(
                    linha => Numero(linha, "segundos") ?? 0)),
                ["cards"] = selecionadas
                    .Select(linha => Texto(linha, "chave"))
                    .Where(chave => !string.IsNullOrEmpty(chave))
                    .Distinct(StringComparer.Ordinal)
                    .Count(),
                ["falhas"] = selecionadas.Count(
                    linha => Texto(linha, "situacao") == "falhou")
            },
            ["por_dia"] = PorDia(selecionadas),
            ["por_etapa"] = PorEtapa(selecionadas),
            ["por_modelo"] = PorModelo(selecionadas),
            ["por_agente"] = PorAgente(selecionadas),
            ["top_cards"] = TopCards(selecionadas, fichas),
            ["tempo_por_status"] = Tempos(mudancas, desde, ate)
        };
    }

    /// <summary>
    /// Enfileira, oldest-first, o que este cliente ainda não mandou: tudo
    /// pendente, só o que pertence a <paramref name="projeto"/> e ao
    /// <paramref name="portal"/>, e no máximo <paramref name="limite"/> por
    /// tabela a cada volta. Fixa o portal atual antes de qualquer coisa, para
    /// que as linhas ainda sem portal entrem na seleção.
    /// </summary>
    public int EnfileirarHistorico(string projeto, string maquina, string portal, DateTimeOffset agora, int limite = 500)
    {
        // The portal is fixed first, so rows recorded before any portal was known get one and can
        // match the `portal` filter below.
        lock (trava)
        {
            FixarPortalDentro(portal);
            int enfileirados = 0;

            foreach ((string tipo, string chave, string corpo, List<JsonObject> itens) in Tabelas())
            {
                // A row qualifies when it is unsent, has no project or the given one, and carries
                // exactly this portal. The limit is applied per table, and a skipped row without
                // identity still uses up one of its slots.
                IEnumerable<JsonObject> doProjeto = itens
                    .Where(linha => Inteiro(linha, "enviado") == 0
                        && DoProjeto(linha, projeto)
                        && Texto(linha, "portal") == portal);

                foreach (JsonObject linha in doProjeto.Take(limite))
                {
                    // Cards are identified by `chave`, runs and moves by `id`, as listed in
                    // `Tabelas`.
                    string? identidade = Texto(linha, chave);
                    if (identidade is null)
                    {
                        continue;
                    }

                    int alteracao = Inteiro(linha, "alteracao");
                    // The event id is table, identity and counter, for example `cards:ABC-1:2`.
                    // Re-queuing an unchanged row yields the same id, which `EnfileirarDentro`
                    // ignores. A row changed after queuing gets a higher counter and a new id.
                    EnfileirarDentro(new Evento(
                        $"{tipo}:{identidade}:{alteracao.ToString(CultureInfo.InvariantCulture)}",
                        Corpo(linha, corpo, projeto, maquina),
                        agora,
                        portal));
                    // A alteração feita durante o trabalho assíncrono fica pendente.
                    if (Inteiro(linha, "alteracao") == alteracao)
                    {
                        // The row is marked sent only if its counter still equals the value read
                        // before the event was built.
                        linha["enviado"] = 1;
                    }
                    enfileirados++;
                }
            }

            Salvar();
            return enfileirados;
        }
    }

    /// <summary>Refila tudo: cada item volta a ser pendente um turno a mais.</summary>
    public int ReenviarTudo(string projeto, string portal)
    {
        lock (trava)
        {
            int refilados = 0;

            foreach ((_, _, _, List<JsonObject> itens) in Tabelas())
            {
                foreach (JsonObject linha in itens.Where(
                    linha => DoProjeto(linha, projeto) && Texto(linha, "portal") == portal))
                {
                    linha["enviado"] = 0;
                    // The bump makes every re-queued row produce a new event id. Otherwise the
                    // events already sitting in `saida` would cause the new ones to be dropped as
                    // duplicates.
                    linha["alteracao"] = Inteiro(linha, "alteracao") + 1;
                    refilados++;
                }
            }

            Salvar();
            return refilados;
        }
    }

    /// <summary>
    /// Dá às linhas e aos eventos ainda sem portal o portal guardado (ou este,
    /// se não houver outro guardado) e guarda este como o portal atual.
    /// </summary>
    public void FixarPortal(string portal)
    {
        lock (trava)
        {
            FixarPortalDentro(portal);
            Salvar();
        }
    }

    public string? Meta(string nome)
    {
        ArgumentNullException.ThrowIfNull(nome);
        lock (trava)
        {
            // Returns null both for a missing name and for a name whose value was never a JSON
            // string in the loaded file.
            return meta.TryGetValue(nome, out string? valor) ? valor : null;
        }
    }

    /// <summary>
    /// Stores or replaces one setting and saves at once.
    /// </summary>
    public void Meta(string nome, string valor)
    {
        ArgumentNullException.ThrowIfNull(nome);
        ArgumentNullException.ThrowIfNull(valor);
        lock (trava)
        {
            meta[nome] = valor;
            Salvar();
        }
    }

    /// <summary>
    /// Junta <paramref name="patch"/> ao registro guardado sob <paramref name="nome"/>
    /// e devolve o resultado.
    ///
    /// Os campos já existentes ficam no lugar e os novos entram no fim. Um valor
    /// nulo do <c>patch</c> grava o campo como nulo.
    /// </summary>
    public JsonObject MesclarMeta(string nome, JsonObject patch)
    {
        ArgumentNullException.ThrowIfNull(nome);
        ArgumentNullException.ThrowIfNull(patch);
        lock (trava)
        {
            string? atual = meta.TryGetValue(nome, out string? valor) ? valor : null;
            // A stored value that is not a JSON object, or not JSON at all, is replaced by an empty
            // object before merging.
            JsonObject mesclado = (atual is null ? null : CicloJson.Objeto(atual)) ?? new JsonObject();

            foreach (KeyValuePair<string, JsonNode?> campo in patch)
            {
                if (campo.Value is null || campo.Value.GetValueKind() is JsonValueKind.Null)
                {
                    // A patch field that is missing or JSON null is written as an explicit null,
                    // not removed.
                    mesclado[campo.Key] = TextoJson.Nulo();
                }
                else
                {
                    // Patch values are cloned before being added to `mesclado`, so the caller's patch
                    // object is never modified.
                    mesclado[campo.Key] = campo.Value.DeepClone();
                }
            }

            string texto = TextoJson.De(mesclado);
            meta[nome] = texto;
            Salvar();
            // Returns a new object parsed from the saved text, so later changes by the caller do
            // not reach `meta`.
            return JsonNode.Parse(texto) as JsonObject ?? new JsonObject();
        }
    }

    /// <summary>Mesmo mapeamento do servidor (<c>ferramentaParaAgente</c> em retro.js).</summary>
    public static string? AgenteDaFerramenta(string? ferramenta) => ferramenta switch
    {
        "Claude Code" or "claude" => "claude",
        "Grok Build" or "grok" => "grok",
        "Codex" or "codex" => "codex",
        _ => null
    };

    /// <summary>
    /// Caller must hold `trava`. The body is stored as UTF-8 text, and the event starts with
    /// neither a sent time nor a separation reason.
    /// </summary>
    private void EnfileirarDentro(Evento evento)
    {
        // Deduplication by id is what makes repeated calls to `EnfileirarHistorico` and
        // `Enfileirar` idempotent.
        if (saida.Any(linha => Texto(linha, "id") == evento.Id))
        {
            return;
        }

        saida.Add(new JsonObject
        {
            ["id"] = evento.Id,
            ["rota"] = "/eventos",
            ["corpo"] = Encoding.UTF8.GetString(evento.Corpo),
            ["criado_em"] = Datas.Iso(evento.CriadoEm),
            ["enviado_em"] = TextoJson.Nulo(),
            ["separado"] = TextoJson.Nulo(),
            ["portal"] = evento.Portal is null ? TextoJson.Nulo() : evento.Portal
        });
    }

    /// <summary>
    /// Caller must hold `trava`. An empty portal changes nothing, not even the stored current
    /// portal.
    /// </summary>
    private void FixarPortalDentro(string portal)
    {
        if (portal.Length == 0)
        {
            return;
        }

        // Rows without a portal get the portal that was current before this call. Example: stored
        // "A" and a call with "B" give the unassigned rows "A", and then "B" becomes current. With
        // nothing stored, or the same portal stored, they get the new one.
        meta.TryGetValue(PortalAtual, out string? guardado);
        string atual = string.IsNullOrEmpty(guardado) || guardado == portal
            ? portal
            : guardado!;

        foreach ((_, _, _, List<JsonObject> itens) in Tabelas())
        {
            foreach (JsonObject sem in itens.Where(linha => Nulo(linha, "portal")))
            {
                sem["portal"] = atual;
            }
        }

        // Os eventos na fila da saída ganham o mesmo portal.
        foreach (JsonObject sem in saida.Where(linha => Nulo(linha, "portal")))
        {
            sem["portal"] = atual;
        }

        // Saved as current only after the unassigned rows were stamped with the previous value.
        meta[PortalAtual] = portal;
    }

    /// <summary>
    /// Lists each table as (event id prefix, identity field, body type, rows). The order also sets
    /// the queue order in `EnfileirarHistorico`: cards first, then runs, then moves.
    /// </summary>
    private IEnumerable<(string tipo, string chave, string corpo, List<JsonObject> itens)> Tabelas()
    {
        yield return ("cards", "chave", "card", cards);
        yield return ("execucoes", "id", "execucao", execucoes);
        yield return ("movimentos", "id", "movimento", movimentos);
    }

    /// <summary>Campos da linha local que não são copiados para o corpo do evento.</summary>
    private static readonly string[] ForaDoEvento =
        ["enviado", "alteracao", "maquina", "projeto", "criador", "portal"];

    /// <summary>
    /// Builds an event body from a deep copy of the row. Local-only fields, nulls and empty strings
    /// are left out, then some fields are reshaped by type, and the body is returned as serialized
    /// bytes.
    /// </summary>
    private static byte[] Corpo(JsonObject linha, string tipo, string projeto, string maquina)
    {
        JsonObject corpo = new();
        foreach (KeyValuePair<string, JsonNode?> campo in linha)
        {
            if (Array.Exists(ForaDoEvento, nome => nome == campo.Key))
            {
                continue;
            }

            if (campo.Value is null || campo.Value.GetValueKind() is JsonValueKind.Null)
            {
                continue;
            }

            if (campo.Value.GetValueKind() is JsonValueKind.String && campo.Value.GetValue<string>().Length == 0)
            {
                continue;
            }

            corpo[campo.Key] = campo.Value.DeepClone();
        }

        if (tipo == "card")
        {
            // The card's own `tipo` moves to `tipo_card`, because `tipo` is overwritten below with
            // the event type.
            if (corpo["tipo"] is { } tipoDoCard)
            {
                corpo["tipo_card"] = tipoDoCard.DeepClone();
                corpo.Remove("tipo");
            }

            // Cards have no `id` column, so the body id is built from the key, for example
            // `card-ABC-1`.
            corpo["id"] = "card-" + (Texto(linha, "chave") ?? string.Empty);
        }
        else if (tipo == "execucao")
        {
            if (corpo["id"] is { } id)
            {
                corpo["execucao_id"] = id.DeepClone();
            }

            // `agente` in the body is derived from the tool name, not taken from the row. It is
            // removed when the tool is not one of the mapped ones.
            if (AgenteDaFerramenta(Texto(linha, "ferramenta")) is { } agente)
            {
                corpo["agente"] = agente;
            }
            else
            {
                corpo.Remove("agente");
            }
        }

        // Added last, so these three fields always win over any same-named field copied from the
        // row.
        corpo["tipo"] = tipo;
        corpo["projeto"] = projeto;
        corpo["maquina"] = maquina;

        return TextoJson.Bytes(corpo);
    }

    private void Carregar()
    {
        // When `Sessao.Ler` returns null, the history starts with empty lists and no settings.
        JsonObject? raiz = Sessao.Ler(pasta, Arquivo);
        if (raiz is null)
        {
            return;
        }

        Copiar(raiz["cards"] as JsonArray, cards);
        Copiar(raiz["execucoes"] as JsonArray, execucoes);
        Copiar(raiz["movimentos"] as JsonArray, movimentos);
        // Entries that are not JSON objects are skipped. A missing or non-array section leaves its
        // list empty.
        Copiar(raiz["saida"] as JsonArray, saida);

        if (raiz["meta"] is JsonObject raizMeta)
        {
            foreach (KeyValuePair<string, JsonNode?> campo in raizMeta)
            {
                // Only string values are loaded into `meta`; settings of any other JSON kind are
                // dropped here and are missing from the next save.
                if (campo.Value?.GetValueKind() is JsonValueKind.String)
                {
                    meta[campo.Key] = campo.Value.GetValue<string>();
                }
            }
        }
    }

    /// <summary>
    /// Rewrites the whole file on every change.
    /// </summary>
    private void Salvar()
    {
        JsonObject raiz = new()
        {
            ["cards"] = Copiar(cards),
            ["execucoes"] = Copiar(execucoes),
            ["movimentos"] = Copiar(movimentos),
            ["saida"] = Copiar(saida),
            ["meta"] = new JsonObject()
        };

        JsonObject metaLocal = (JsonObject)raiz["meta"]!;
        foreach (KeyValuePair<string, string> campo in meta)
        {
            metaLocal[campo.Key] = campo.Value;
        }

        Sessao.Gravar(pasta, Arquivo, raiz);
    }

    /// <summary>
    /// Loads rows as deep copies, so the in-memory lists do not share nodes with the parsed file
    /// tree.
    /// </summary>
    private static void Copiar(JsonArray? origem, List<JsonObject> destino)
    {
        if (origem is null)
        {
            return;
        }

        foreach (JsonNode? linha in origem)
        {
            if (linha is JsonObject copia)
            {
                destino.Add((JsonObject)copia.DeepClone());
            }
        }
    }

    private static JsonArray Copiar(List<JsonObject> linhas)
    {
        JsonArray saida = new();
        foreach (JsonObject linha in linhas)
        {
            saida.Add(linha.DeepClone());
        }
        return saida;
    }

    private static Evento EventoDe(JsonObject linha)
    {
        // Rebuilds an `Evento` from a stored row. A missing id becomes an empty string, and a
        // missing body becomes an empty JSON object.
        Datas.Tentar(Texto(linha, "criado_em"), out DateTimeOffset criado);
        return new Evento(
            Texto(linha, "id") ?? string.Empty,
            Encoding.UTF8.GetBytes(Texto(linha, "corpo") ?? "{}"),
            criado,
            Texto(linha, "portal"));
    }

    /// <summary>
    /// An event is pending while it has neither a sent time nor a separation reason. A null portal
    /// filter matches every event.
    /// </summary>
    private static bool Pendente(JsonObject linha, string? portal) =>
        Nulo(linha, "enviado_em")
        && Nulo(linha, "separado")
        && (portal is null || Texto(linha, "portal") == portal);

    /// <summary>Linha sem projeto vale para qualquer projeto.</summary>
    private static bool DoProjeto(JsonObject linha, string projeto)
    {
        string? dono = Texto(linha, "projeto");
        return dono is null || dono == projeto;
    }

    /// <summary>
    /// True for a missing field, a null node or a JSON null value alike.
    /// </summary>
    private static bool Nulo(JsonObject linha, string campo) =>
        !linha.ContainsKey(campo)
        || linha[campo] is null
        || linha[campo]!.GetValueKind() is JsonValueKind.Null;

    /// <summary>
    /// Returns text only for JSON strings, so a numeric field read here gives null.
    /// </summary>
    private static string? Texto(JsonObject linha, string campo) =>
        linha[campo]?.GetValueKind() is JsonValueKind.String
            ? linha[campo]!.GetValue<string>()
            : null;

    /// <summary>
    /// Missing fields, non-numbers and numbers that do not fit an `int` all read as 0.
    /// </summary>
    private static int Inteiro(JsonObject linha, string campo)
    {
        JsonNode? valor = linha[campo];
        if (valor is null)
        {
            return 0;
        }

        return valor.GetValueKind() is JsonValueKind.Number
            && valor.AsValue().TryGetValue(out int numero)
                ? numero
                : 0;
    }

    /// <summary>Pelo fim da execução, como o painel do Base.</summary>
    private static bool NoPeriodo(JsonObject linha, DateTimeOffset desde, DateTimeOffset ate) =>
        Datas.Tentar(Texto(linha, "termino"), out DateTimeOffset termino)
        && termino.ToUniversalTime() >= desde
        && termino.ToUniversalTime() <= ate;

    /// <summary>
    /// Tries a `double` first and an `int` as a fallback. Anything that is not a JSON number gives
    /// null.
    /// </summary>
    private static double? Numero(JsonObject linha, string campo) =>
        linha[campo] is JsonValue valor
            && valor.GetValueKind() is JsonValueKind.Number
            ? valor.TryGetValue(out double comDecimais)
                ? comDecimais
                : valor.TryGetValue(out int inteiro) ? inteiro : null
            : null;

    /// <summary>
    /// Emits JSON null when no row in the group has a cost, so "no cost known" stays distinct from
    /// a cost of 0.
    /// </summary>
    private static JsonNode CustoOuNulo(IEnumerable<JsonObject> linhas)
    {
        double? custo = SomaCusto(linhas);
        return custo.HasValue
            ? JsonValue.Create(custo.Value)!
            : TextoJson.Nulo();
    }

    /// <summary>
    /// Rows without `custo_usd` are skipped rather than counted as zero. Only when none has one is
    /// the result null.
    /// </summary>
    private static double? SomaCusto(IEnumerable<JsonObject> linhas)
    {
        bool algum = false;
        double soma = 0;
        foreach (JsonObject linha in linhas)
        {
            if (Numero(linha, "custo_usd") is { } custo)
            {
                algum = true;
                soma += custo;
            }
        }

        return algum ? soma : null;
    }

    /// <summary>
    /// Rounds to one decimal with halves away from zero, for example 0.25 becomes 0.3 and -0.25
    /// becomes -0.3.
    /// </summary>
    private static double Arredondar(double valor) => Math.Round(valor, 1, MidpointRounding.AwayFromZero);

    // Os agrupamentos abaixo espelham buildSummary em retro.js. Mude os dois em conjunto.
    // A ordem da saída é a ordem ordinal (byte a byte, StringComparer.Ordinal), igual
    // em qualquer cultura.

    private static string NomeDaFerramenta(string? valor) =>
        Ferramentas.Tentar(valor, out Ferramenta ferramenta) ? Ferramentas.Nome(ferramenta) : valor ?? string.Empty;

    /// <summary>
    /// Groups by UTC end day and tool name, giving one cost entry per pair, ordered by day and then
    /// tool.
    /// </summary>
    private static JsonArray PorDia(List<JsonObject> linhas)
    {
        JsonArray saida = new();
        foreach (IGrouping<(string Dia, string Ferramenta), JsonObject> grupo in linhas
            .GroupBy(linha => (Dia: DiaDe(linha), Ferramenta: NomeDaFerramenta(Texto(linha, "ferramenta"))))
            .OrderBy(grupo => grupo.Key.Dia, StringComparer.Ordinal)
            .ThenBy(grupo => grupo.Key.Ferramenta, StringComparer.Ordinal))
        {
            saida.Add(new JsonObject
            {
                ["dia"] = grupo.Key.Dia,
                ["ferramenta"] = grupo.Key.Ferramenta,
                ["custo"] = CustoOuNulo(grupo)
            });
        }
        return saida;
    }

    /// <summary>
    /// The average is the sum of seconds divided by the number of runs, where a missing `segundos`
    /// counts as 0. Example: 10, 20 and 31 seconds give 61 / 3 = 20.33, rounded to 20.3.
    /// </summary>
    private static JsonArray PorEtapa(List<JsonObject> linhas)
    {
        JsonArray saida = new();
        foreach (IGrouping<string, JsonObject> grupo in linhas
            .GroupBy(linha => Texto(linha, "etapa") ?? string.Empty)
            .OrderBy(grupo => grupo.Key, StringComparer.Ordinal))
        {
            double segundos = grupo.Sum(linha => Numero(linha, "segundos") ?? 0);
            int quantidade = grupo.Count();
            saida.Add(new JsonObject
            {
                ["etapa"] = grupo.Key,
                ["execucoes"] = quantidade,
                ["custo"] = CustoOuNulo(grupo),
                ["media_segundos"] = quantidade == 0
                    ? TextoJson.Nulo()
                    : JsonValue.Create(Arredondar(segundos / quantidade))!,
                ["falhas"] = grupo.Count(linha => Texto(linha, "situacao") == "falhou")
            });
        }
        return saida;
    }

    /// <summary>
    /// Groups by tool and model, where a missing model becomes an empty string. `tokens` adds input
    /// and output tokens only; cache tokens are not counted.
    /// </summary>
    private static JsonArray PorModelo(List<JsonObject> linhas)
    {
        JsonArray saida = new();
        foreach (IGrouping<(string Ferramenta, string Modelo), JsonObject> grupo in linhas
            .GroupBy(linha => (Ferramenta: NomeDaFerramenta(Texto(linha, "ferramenta")), Modelo: Texto(linha, "modelo") ?? string.Empty))
            .OrderBy(grupo => grupo.Key.Ferramenta, StringComparer.Ordinal)
            .ThenBy(grupo => grupo.Key.Modelo, StringComparer.Ordinal))
        {
            saida.Add(new JsonObject
            {
                ["ferramenta"] = grupo.Key.Ferramenta,
                ["modelo"] = grupo.Key.Modelo,
                ["execucoes"] = grupo.Count(),
                ["custo"] = CustoOuNulo(grupo),
                ["segundos"] = Arredondar(grupo.Sum(linha => Numero(linha, "segundos") ?? 0)),
                ["tokens"] = grupo.Sum(linha => Inteiro(linha, "tokens_entrada") + Inteiro(linha, "tokens_saida")),
                ["falhas"] = grupo.Count(linha => Texto(linha, "situacao") == "falhou")
            });
        }
        return saida;
    }

    /// <summary>
    /// Groups by the agent stored on the run row, not by the one derived from the tool when the
    /// body is built.
    /// </summary>
    private static JsonArray PorAgente(List<JsonObject> linhas)
    {
        JsonArray saida = new();
        foreach (IGrouping<(string Agente, string Ferramenta), JsonObject> grupo in linhas
            .GroupBy(linha => (Agente: Texto(linha, "agente") ?? string.Empty, Ferramenta: NomeDaFerramenta(Texto(linha, "ferramenta"))))
            .OrderBy(grupo => grupo.Key.Agente, StringComparer.Ordinal)
            .ThenBy(grupo => grupo.Key.Ferramenta, StringComparer.Ordinal))
        {
            saida.Add(new JsonObject
            {
                ["agente"] = grupo.Key.Agente,
                ["ferramenta"] = grupo.Key.Ferramenta,
                ["execucoes"] = grupo.Count(),
                ["custo"] = CustoOuNulo(grupo),
                ["segundos"] = Arredondar(grupo.Sum(linha => Numero(linha, "segundos") ?? 0)),
                ["falhas"] = grupo.Count(linha => Texto(linha, "situacao") == "falhou")
            });
        }
        return saida;
    }

    /// <summary>
    /// Takes the ten cards with the highest known cost. A card with no known cost sorts as
    /// `double.MinValue`, so it comes after every card with a cost, and runs without a card key are
    /// left out.
    /// </summary>
    private static JsonArray TopCards(List<JsonObject> linhas, List<JsonObject> fichas)
    {
        JsonArray saida = new();
        foreach (IGrouping<string, JsonObject> grupo in linhas
            .GroupBy(linha => Texto(linha, "chave") ?? string.Empty)
            .Where(grupo => grupo.Key.Length > 0)
            .OrderByDescending(grupo => SomaCusto(grupo) ?? double.MinValue)
            .ThenByDescending(grupo => grupo.Count())       // quando o custo é igual ou nulo
            .Take(10))
        {
            // Title, status and link come from the card row with the same key. When no such card
            // row exists they are null.
            JsonObject? ficha = fichas.FirstOrDefault(
                item => Texto(item, "chave") == grupo.Key);
            saida.Add(new JsonObject
            {
                ["chave"] = grupo.Key,
                ["titulo"] = TextoDe(ficha, "titulo") is { } titulo
                    ? JsonValue.Create(titulo)!
                    : TextoJson.Nulo(),
                ["status"] = TextoDe(ficha, "status") is { } status
                    ? JsonValue.Create(status)!
                    : TextoJson.Nulo(),
                ["link"] = TextoDe(ficha, "link") is { } link
                    ? JsonValue.Create(link)!
                    : TextoJson.Nulo(),
                ["execucoes"] = grupo.Count(),
                ["segundos"] = Arredondar(grupo.Sum(linha => Numero(linha, "segundos") ?? 0)),
                ["tokens"] = grupo.Sum(linha => Inteiro(linha, "tokens_entrada") + Inteiro(linha, "tokens_saida")),
                ["custo"] = CustoOuNulo(grupo),
                ["falhas"] = grupo.Count(linha => Texto(linha, "situacao") == "falhou")
            });
        }
        return saida;
    }

    /// <summary>
    /// Tempo médio em cada status, medido entre movimentos consecutivos do
    /// mesmo card que tocam o período. <c>media_horas</c> é arredondado.
    /// </summary>
    private static JsonArray Tempos(List<JsonObject> mudancas, DateTimeOffset desde, DateTimeOffset ate)
    {
        // Maps each status to the total hours spent in it and the number of passages, using
        // ordinal keys.
        Dictionary<string, (double Horas, int Quantidade)> tempos =
            new(StringComparer.Ordinal);

        foreach (IGrouping<string, JsonObject> porCard in mudancas
            .Where(item => Texto(item, "chave") is not null)
            .GroupBy(
                item => Texto(item, "chave")!,
                StringComparer.Ordinal))
        {
            List<(DateTimeOffset Em, string? Status)> percurso = new();
            foreach (JsonObject item in porCard)
            {
                if (Datas.Tentar(Texto(item, "em"), out DateTimeOffset em))
                {
                    // Each move is placed in its target status, or in its source status when the
                    // move has no target. Moves whose time cannot be parsed are dropped.
                    percurso.Add((em.ToUniversalTime(), Texto(item, "para") ?? Texto(item, "de")));
                }
            }
            percurso.Sort((um, outro) => um.Em.CompareTo(outro.Em));
            // Each pair of consecutive moves adds the time between them to the earlier move's
            // status. Example: moves at 10:00 and 13:00 add 3 hours to the status entered at
            // 10:00. The last move of a card adds nothing.
            for (int i = 1; i < percurso.Count; i++)
            {
                string? status = percurso[i - 1].Status;
                // A pair counts when it overlaps the period: the later move is at or after
                // `desde`, and the earlier move is at or before `ate`. The whole gap is then
                // added, including any part that lies outside the period.
                if (string.IsNullOrEmpty(status)
                    || percurso[i].Em < desde
                    || percurso[i - 1].Em > ate)
                {
                    continue;
                }
                double horas = Math.Max(0, (percurso[i].Em - percurso[i - 1].Em).TotalHours);
                var atual = tempos.GetValueOrDefault(status!);
                tempos[status!] = (atual.Horas + horas, atual.Quantidade + 1);
            }
        }

        JsonArray saida = new();
        foreach (KeyValuePair<string, (double Horas, int Quantidade)> par
            in tempos.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            saida.Add(new JsonObject
            {
                ["status"] = par.Key,
                ["media_horas"] = par.Value.Quantidade == 0
                    ? 0d : Arredondar(par.Value.Horas / par.Value.Quantidade),
                ["passagens"] = par.Value.Quantidade
            });
        }
        return saida;
    }

    /// <summary>
    /// UTC calendar day of `termino` as yyyy-MM-dd. The empty string is returned when the date
    /// cannot be parsed.
    /// </summary>
    private static string DiaDe(JsonObject linha) =>
        Datas.Tentar(Texto(linha, "termino"), out DateTimeOffset termino)
            ? termino.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;

    private static string? TextoDe(JsonObject? linha, string campo) =>
        linha is null ? null : Texto(linha, campo);

    /// <summary>
    /// Writes nothing for null or empty text, so an existing value in the row is kept.
    /// </summary>
    private static void Opcional(JsonObject linha, string campo, string? valor)
    {
        if (!string.IsNullOrEmpty(valor))
        {
            linha[campo] = valor;
        }
    }

    /// <summary>
    /// Null or empty lists give null, so `Opcional` leaves the field out instead of writing an
    /// empty string.
    /// </summary>
    private static string? Juntar(IReadOnlyList<string>? itens) =>
        itens is null || itens.Count == 0
            ? null
            : string.Join(", ", itens);

    /// <summary>
    /// Cuts by UTF-16 code units, so the cut can fall between the two halves of a surrogate pair.
    /// </summary>
    private static string Limite(string texto, int limite) =>
        texto.Length <= limite ? texto : texto[..limite];

    /// <summary>
    /// Lower-case, accent-free final statuses, compared against the output of `SemAcento`.
    /// </summary>
    private static readonly string[] Finais = ["feito", "concluido", "done", "cancelado"];

    /// <summary>
    /// Mesmo desenho que o backend (statusAberto em server/retro.js): sem
    /// status não dá para afirmar nada — "aberto" fica de fora e a linha
    /// segue. Acento é ignorado: "Concluído" e "Concluido" dão o mesmo resultado.
    /// </summary>
    private static int? Aberto(string? status)
    {
        // Example: "Concluído" normalises to "concluido" and gives 0; "Em andamento" gives 1; null
        // or blank gives null.
        string normal = SemAcento(status);
        return normal.Length == 0 ? null : Array.Exists(Finais, final => final == normal) ? 0 : 1;
    }

    private static string SemAcento(string? texto)
    {
        // FormD splits accented letters into a base letter plus a combining mark. The marks are
        // dropped, and the rest is recomposed, lower-cased and trimmed.
        string forma = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
        StringBuilder saida = new(forma.Length);
        foreach (char caractere in forma)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
            {
                saida.Append(caractere);
            }
        }

        return saida.ToString()
            .Normalize(NormalizationForm.FormC)
            .ToLowerInvariant()
            .Trim();
    }
}
