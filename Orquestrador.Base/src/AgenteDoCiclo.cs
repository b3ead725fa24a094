/*
 * An agent bound to one AI tool that, on each pass, takes at most one card from a Jira board and
 * acts on it. It checks that the tool is installed and not paused, then tries review, development
 * and analysis in that order, stopping at the first that takes a card. Each card is reserved under
 * this agent's owner string and re-read before work. The reservation is checked again before every
 * status change and released at the end, whatever the outcome. Tool runs go through RodarAgente,
 * which tracks the active run, pauses the tool at usage limits and records history. Per-card
 * failure counts in the shared state decide when a card is parked in pending for a person.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Um agente do ciclo, montado por ferramenta. Olha a sua parte do Jira, pega o que é seu e devolve um
/// resultado. Guarda o que é pessoal — a ferramenta e o trabalho em curso — e recebe por dentro as
/// peças comuns, pra ser testado sem subir uma ferramenta de verdade.
/// </summary>
internal sealed partial class AgenteDoCiclo
{
    /// <summary>
    /// Shared pieces (Jira, Git, state store, rules, clock, log, tool runner), so tests can supply
    /// them instead of a real tool.
    /// </summary>
    private readonly ContextoDoCiclo contexto;
    /// <summary>
    /// Owner token for every reservation call on this agent's cards; computed once from the name,
    /// so reserve, check and release all match.
    /// </summary>
    private readonly string dono;
    /// <summary>
    /// Guards only the atual field, because Atual can be read from another thread while a run is
    /// awaiting the tool.
    /// </summary>
    private readonly object trava = new();
    /// <summary>
    /// Non-null only while RodarAgente is waiting on the tool; cleared in its finally block.
    /// </summary>
    private ExecucaoAtiva? atual;

    internal AgenteDoCiclo(string nome, Ferramenta ferramenta, ContextoDoCiclo contexto)
    {
        Nome = nome;
        Ferramenta = ferramenta;
        this.contexto = contexto;
        dono = contexto.Dono(nome);
    }

    internal string Nome { get; }
    internal Ferramenta Ferramenta { get; }

    /// <summary>
    /// Read under the same lock as the writes, so callers see either the whole current run or null.
    /// </summary>
    internal ExecucaoAtiva? Atual { get { lock (trava) { return atual; } } }

    /// <summary>
    /// Uma rodada deste agente: ver se a ferramenta pode andar e, então, revisar, desenvolver ou analisar
    /// o que for seu. Um erro vai pro registro da máquina.
    /// </summary>
    internal async Task<ResultadoDaOlhada> Olhar()
    {
        // A tool that is not installed does nothing, before any Jira query.
        if (!contexto.Instalada(Ferramenta)) return ResultadoDaOlhada.Nada;
        // A non-null value from EmPausa means the pause set by RodarAgente at a usage limit has
        // not yet expired, so the whole pass is skipped.
        if (contexto.Estado.EmPausa(Ferramenta, contexto.Agora()) is not null) return ResultadoDaOlhada.Nada;
        try
        {
            // Revisar and Desenvolver return null when their queue has nothing this agent may
            // take, which lets the pass fall through to the next stage. Analisar always returns a
            // result, so it runs only when the rules give this tool the analyst role.
            if (await Revisar().ConfigureAwait(false) is { } revisado) return revisado;
            if (await Desenvolver().ConfigureAwait(false) is { } desenvolvido) return desenvolvido;
            if (contexto.Regras.Faz(Ferramenta, Papel.Analista)) return await Analisar().ConfigureAwait(false);
            return ResultadoDaOlhada.Nada;
        }
        catch (Exception erro)
        {
            // Any exception that escapes a stage ends up here, including a missing status mapping
            // or a lost reservation not caught deeper. The reservation has already been released
            // by Liberando on the way out.
            string mensagem = Ciclo.ComDica(erro);
            contexto.Registrar("erro", new Dictionary<string, string> { ["onde"] = Nome, ["mensagem"] = mensagem });
            // No card key is reported, because the failing stage is not known here.
            return new ResultadoDaOlhada(null, "erro");
        }
    }

    // ---- Analista -------------------------------------------------------------------

    private async Task<ResultadoDaOlhada> Analisar()
    {
        // Up to 500 open cards. Only those that Analise.Classificar rates "elegivel" are
        // considered.
        IReadOnlyList<CardDoJira> fila = await contexto.Jira.Buscar(limite: 500).ConfigureAwait(false);
        List<CardDoJira> elegiveis = fila.Where(card => Analise.Classificar(card, contexto.Regras).Destino == "elegivel").ToList();
        // Logs the queue size and the eligible keys, comma-separated, before any reservation is
        // tried.
        contexto.Registrar("fila", new Dictionary<string, string>
        {
            ["abertos"] = fila.Count.ToString(CultureInfo.InvariantCulture),
            ["elegiveis"] = string.Join(',', elegiveis.Select(card => card.Chave)),
        });

        foreach (CardDoJira resumido in elegiveis)
        {
            string chave = resumido.Chave;
            // The full card with comments is read before the mark is computed, so the mark
            // reflects the same data the prompt would get.
            CardCompleto completo = await Relido(chave).ConfigureAwait(false);
            JsonObject dados = Analise.DadosParaPrompt(completo);
            // The mark fingerprints the prompt data. A stored analysis with the same mark was made
            // from an unchanged request.
            string marca = Analise.Marca(dados);

            // A análise guardada serve quando o que o card pede ainda é o mesmo de quando ela foi feita.
            DoCard guardado = contexto.Estado.Card(chave);
            // With an unchanged mark and nothing published yet, the tool is not run again. Either
            // a stored analysis is published, or the card has 3 or more failures and is skipped
            // until its content changes the mark.
            if (guardado.Marca == marca && guardado.Publicada is false && (guardado.Analise is not null || guardado.Falhas >= 3))
            {
                // The stored text must parse back to a JSON object, and the card must be reserved,
                // before publication is attempted.
                if (guardado.Analise is not null
                    && CicloJson.Objeto(guardado.Analise) is { } guardada
                    && await Reservar(chave).ConfigureAwait(false))
                {
                    await Liberando(chave, () => PublicarSeDono(completo, guardada)).ConfigureAwait(false);
                }
                // Publishing a stored analysis does not end the pass; the loop goes on to the next
                // eligible card.
                continue;
            }

            // False means another machine holds the card; Reservar has already logged it.
            if (await Reservar(chave).ConfigureAwait(false) is false) continue;
            // The card is read again after reserving, because it may have changed between the
            // listing and the reservation. If it is no longer eligible it is released and skipped.
            if (Analise.Classificar((await Relido(chave).ConfigureAwait(false)).Card, contexto.Regras).Destino != "elegivel")
            {
                // The release is attempted and any Jira error is ignored; the card is skipped
                // either way.
                try { await Reserva.Liberar(contexto.Jira, chave, dono).ConfigureAwait(false); }
                catch (ErroDoJira) { }
                contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = chave, ["resultado"] = "saiu_da_fila" });
                continue;
            }

            // The first card actually analysed ends the pass, so each pass runs the tool at most
            // once for analysis.
            return await Liberando(chave, () => Analisar(completo, dados, marca)).ConfigureAwait(false);
        }

        return ResultadoDaOlhada.Nada;
    }

    private async Task<ResultadoDaOlhada> Analisar(CardCompleto completo, JsonObject dados, string marca)
    {
        string chave = completo.Card.Chave;
        // The UX flag picks the prompt template and whether owned areas and installed tools are
        // sent.
        bool ux = Analise.EUx(completo.Card, contexto.Regras);

        // Fetches the remote first, so the agent's own read folder reflects the latest main line.
        await contexto.Git.Buscar().ConfigureAwait(false);
        string pasta = await contexto.Git.PastaDeLeitura(Git.PastaDoAgente("analise-main", dono)).ConfigureAwait(false);
        Dictionary<string, JsonNode?> variaveis = new()
        {
            ["CARD"] = dados,
        };
        if (ux is false)
        {
            variaveis["AREAS_COM_DONO"] = string.Join(", ", contexto.Regras.AreasComDono);
            // Lists the codes of tools installed on this machine, so the analysis can suggest an
            // executor that exists here.
            variaveis["EXECUTORES"] = string.Join(", ", Instaladas());
        }

        // Calls RodarAgente directly, not RodarEContar, so analyst failures are counted in the
        // card's Falhas field. The result must also pass Analise.Valida or it counts as a failure.
        Rodada resultado = await RodarAgente(
            papel: Papel.Analista,
            arquivo: ux ? "analista-ux.md" : "analista.md",
            variaveis: variaveis,
            completo: completo,
            pasta: pasta,
            validar: Analise.Valida).ConfigureAwait(false);

        switch (resultado)
        {
            case RodadaLimite:
                // At a usage limit the card state is left alone, so the card stays eligible for
                // the next window.
                return new ResultadoDaOlhada(chave, "aguardando_janela");

            case RodadaFalhou falha:
                // Consecutive count: a stored 2 becomes 3 here and parks the card.
                int falhas = contexto.Estado.Card(chave).Falhas + 1;
                // The mark is stored with the count, which keeps the rule at the top of Analisar
                // skipping this card while its content is unchanged.
                contexto.Estado.Atualizar(chave, item =>
                {
                    item.Marca = marca;
                    item.Analise = null;
                    item.Falhas = falhas;
                });
                if (falhas >= 3)
                {
                    try
                    {
                        // Only the first 300 characters of the failure reason go into the pending
                        // comment.
                        await Pendencia(completo,
                            "O Analista falhou "
                            + falhas.ToString(CultureInfo.InvariantCulture)
                            + " vezes seguidas neste card. Última falha: "
                            + Sufixo(falha.Motivo, 300)
                            + "\nResponda quando o card puder voltar à fila.").ConfigureAwait(false);
                        // Only after the card is moved to pending and commented on is the count
                        // reset and the card marked published.
                        contexto.Estado.Atualizar(chave, item => { item.Falhas = 0; item.Publicada = true; });
                    }
                    catch (Reserva.Perdida)
                    {
                        contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = chave, ["resultado"] = "perdida" });
                    }
                    catch (ErroDoJira recusado)
                    {
                        contexto.Registrar("erro", new Dictionary<string, string>
                        {
                            ["onde"] = "pendencia",
                            ["chave"] = chave,
                            ["mensagem"] = Ciclo.ComDica(recusado),
                        });
                    }
                }
                return new ResultadoDaOlhada(chave, "falhou");

            case RodadaOk ok:
                // The analysis is saved before publication and marked unpublished. If publication
                // fails, a later pass republishes the saved text without running the tool again.
                contexto.Estado.Atualizar(chave, item =>
                {
                    item.Marca = marca;
                    item.Analise = TextoJson.De(ok.Dados);
                    item.Falhas = 0;
                    item.Publicada = false;
                });
                contexto.Registrar("analise", new Dictionary<string, string>
                {
                    ["chave"] = chave,
                    ["decisao"] = CicloJson.Texto(ok.Dados, "decisao") ?? string.Empty,
                    ["executor"] = Ferramentas.Codigo(Ferramenta),
                    ["executor_sugerido"] = CicloJson.Texto(ok.Dados, "executor_sugerido") ?? string.Empty,
                });
                // The publish result is not checked: "analisado" is returned even when the card
                // could not be moved.
                await PublicarSeDono(completo, ok.Dados).ConfigureAwait(false);
                return new ResultadoDaOlhada(chave, "analisado");

            default:
                return new ResultadoDaOlhada(chave, "falhou");
        }
    }

    private async Task<bool> PublicarSeDono(CardCompleto completo, JsonObject analise)
    {
        string chave = completo.Card.Chave;
        // Ownership is confirmed before the status change; a lost reservation is logged and
        // nothing is published.
        try { await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false); }
        catch (Reserva.Perdida)
        {
            contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = chave, ["resultado"] = "perdida" });
            return false;
        }

        // A "falta_informacao" decision sends the card to the status mapped as "pendencia"; any
        // other decision uses the one mapped as "autorizacao".
        bool falta = string.Equals(CicloJson.Texto(analise, "decisao"), "falta_informacao", StringComparison.Ordinal);
        string status = contexto.Regras.Status.TryGetValue(falta ? "pendencia" : "autorizacao", out string? destino) ? destino : string.Empty;
        try
        {
            // A refused move is logged and Publicada stays false, so the next analyst pass retries
            // with the stored analysis.
            await contexto.Jira.Mover(chave, status).ConfigureAwait(false);
        }
        catch (ErroDoJira falha)
        {
            contexto.Registrar("erro", new Dictionary<string, string>
            {
                ["onde"] = "publicacao",
                ["chave"] = chave,
                ["mensagem"] = Ciclo.ComDica(falha),
            });
            return false;
        }
        try { await contexto.Jira.Comentar(chave, Analise.Comentario(analise, contexto.Regras.Maquina)).ConfigureAwait(false); }
        catch (ErroDoJira) { /* o comentário falhar não desfaz a mudança de status, que o Jira já aceitou */ }
        // Set only after Jira accepted the move, whether or not the comment went through.
        contexto.Estado.Atualizar(chave, item => item.Publicada = true);
        contexto.Registrar("publicacao", new Dictionary<string, string>
        {
            ["chave"] = chave,
            ["decisao"] = CicloJson.Texto(analise, "decisao") ?? string.Empty,
        });
        return true;
    }

    // ---- Desenvolvedor --------------------------------------------------------------

    private async Task<ResultadoDaOlhada?> Desenvolver()
    {
        (CardCompleto, Papel)? proximo = await Proximo("dev", "pronto_dev",
            card =>
            {
                // UX cards need the UX role and others the Dev role; a null return makes Proximo
                // skip a card this tool may not take.
                Papel papel = Analise.EUx(card, contexto.Regras) ? Papel.Ux : Papel.Dev;
                return contexto.Regras.Faz(Ferramenta, papel) ? papel : null;
            }).ConfigureAwait(false);
        // No candidate means Olhar goes on to analysis.
        if (proximo is not { } escolhido) return null;
        (CardCompleto candidato, Papel papelDaTarefa) = escolhido;

        // The card returned by Proximo is still reserved. Ocupando moves it to the "dev" status,
        // runs the chosen task and releases the reservation.
        return await Ocupando(candidato, "dev", () => papelDaTarefa == Papel.Ux
            ? MontarTela(candidato)
            : Desenvolver(candidato)).ConfigureAwait(false);
    }

    /// <summary>
    /// Lado UX: pede ao agente UX uma tela em código, com o link do Figma, trabalhando numa cópia do
    /// repositório reservada a ele neste computador.
    /// </summary>
    private async Task<ResultadoDaOlhada> MontarTela(CardCompleto completo)
    {
        string chave = completo.Card.Chave;
        await contexto.Git.Buscar().ConfigureAwait(false);
        // Each agent has its own copy of main, named by owner, so agents on one machine do not
        // share a working tree.
        string referencia = await contexto.Git.PastaDeLeitura(Git.PastaDoAgente("ux-main", dono)).ConfigureAwait(false);
        // RodarEContar resets or increments this card's UX failure counter, which Proximo reads to
        // park the card after 3 failures.
        Rodada resultado = await RodarEContar(Papel.Ux, "ux.md", new Dictionary<string, JsonNode?>(), completo, referencia).ConfigureAwait(false);

        // Both a failure and a usage limit return "falhou"; only a failure raises the counter.
        if (resultado is not RodadaOk ok) return new ResultadoDaOlhada(chave, "falhou");
        // Any result other than "concluido" parks the card in pending, using the agent's reason or
        // a fallback text.
        if (!string.Equals(CicloJson.Texto(ok.Dados, "resultado"), "concluido", StringComparison.Ordinal))
        {
            await Pendencia(completo, CicloJson.Texto(ok.Dados, "motivo") ?? "O agente parou sem informar o motivo.").ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }

        // Reservation checked again after the long tool run. A Perdida here is turned into
        // "reserva_perdida" by Ocupando.
        await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false);
        await contexto.Jira.Mover(chave, await contexto.Fila("pronto_teste", "teste").ConfigureAwait(false)).ConfigureAwait(false);
        string resumo = (CicloJson.Texto(ok.Dados, "resumo") ?? string.Empty).Trim();
        string destino = (CicloJson.Texto(ok.Dados, "link_figma") ?? string.Empty).Trim();
        // The status change is already done, so a failed comment only loses the note and the Figma
        // link.
        try
        {
            await contexto.Jira.Comentar(chave, "Tela montada pelo agente UX no "
                + Ferramentas.Nome(Ferramenta)
                + " (máquina "
                + contexto.Regras.Maquina
                + "). "
                + Analise.MarcaDoExecutor(Ferramenta)
                + "\n\n"
                + resumo
                + "\n\nFigma: "
                + destino).ConfigureAwait(false);
        }
        catch (ErroDoJira) { /* o resultado do agente já conta no ciclo */ }
        return new ResultadoDaOlhada(chave, "tela_entregue");
    }

    // ---- Revisor e teste ------------------------------------------------------------

    private async Task<ResultadoDaOlhada?> Revisar()
    {
        (CardCompleto, Papel)? proximo = await Proximo("teste", "pronto_teste",
            card =>
            {
                Papel papel = Analise.EUx(card, contexto.Regras) ? Papel.RevisorUx : Papel.Revisor;
                return contexto.Regras.Faz(Ferramenta, papel) ? papel : null;
            }, DeOutroModelo).ConfigureAwait(false);
        if (proximo is not { } escolhido) return null;
        (CardCompleto candidato, Papel papelDaTarefa) = escolhido;

        // RevisorUx cards go to RevisarTela, all others to the code review.
        return await Ocupando(candidato, "teste", () => papelDaTarefa == Papel.RevisorUx
            ? RevisarTela(candidato)
            : Revisar(candidato)).ConfigureAwait(false);
    }

    private async Task<bool> DeOutroModelo(CardDoJira card)
    {
        // Quem escreveu o código não revisa o próprio trabalho.
        Ferramenta? autor = Revisao.Autor(await contexto.Jira.Comentarios(card.Chave, 100).ConfigureAwait(false));
        return autor != Ferramenta;
    }

    private async Task<ResultadoDaOlhada> Revisar(CardCompleto completo)
    {
        CardDoJira card = completo.Card;
        // A missing "feito" mapping throws before any Git or tool work; Olhar logs the error and
        // the reservation is still released.
        if (!contexto.Regras.Status.TryGetValue("feito", out string? feito))
        {
            throw new InvalidOperationException("a projeção do Portal não tem o status 'feito'");
        }
        await contexto.Git.Buscar().ConfigureAwait(false);
        // The branch is looked up by card key on the remote. With no branch the card goes to
        // pending and the tool is not run.
        string? branch = await contexto.Git.BranchRemota(card.Chave).ConfigureAwait(false);
        if (branch is null)
        {
            await Pendencia(completo, "O card está em teste, mas não há branch dele no repositório.").ConfigureAwait(false);
            return new ResultadoDaOlhada(card.Chave, "pendencia");
        }
        // The review folder is named after the card and checked out at its branch.
        string pasta = await contexto.Git.PastaDeLeitura("revisao-" + card.Chave, branch).ConfigureAwait(false);

        Dictionary<string, JsonNode?> variaveis = new()
        {
            ["BRANCH"] = branch,
            ["BASE"] = contexto.Git.Remoto + "/" + contexto.Git.Ramo,
            ["AREAS_COM_DONO"] = string.Join(", ", contexto.Regras.AreasComDono),
            ["AREA_DO_CARD"] = card.AreaComDono(contexto.Regras.AreasComDono) ?? "nenhuma (card do Dev Geral)",
        };
        Rodada resultado = await RodarEContar(Papel.Revisor, "revisor-teste.md", variaveis, completo, pasta).ConfigureAwait(false);

        // A failure or a usage limit leaves the card where it is and returns "falhou".
        if (resultado is not RodadaOk ok)
        {
            return new ResultadoDaOlhada(card.Chave, "falhou");
        }
        string resumo = (CicloJson.Texto(ok.Dados, "resumo") ?? string.Empty).Trim();
        List<string> achados = CicloJson.Textos(ok.Dados["achados"]);
        // Only an exact "aprovado" verdict merges; any other verdict goes to Reprovar with the
        // reviewer's findings.
        if (string.Equals(CicloJson.Texto(ok.Dados, "veredito"), "aprovado", StringComparison.Ordinal))
        {
            await Reserva.Conferir(contexto.Jira, card.Chave, dono, contexto.Agora()).ConfigureAwait(false);
            // Unir returns null on success or a failure text otherwise.
            string? falha = await contexto.Git.Unir(branch, card.Chave, card.Titulo).ConfigureAwait(false);
            if (falha is null)
            {
                // Checked a second time, because the merge itself may take long enough for the
                // reservation to lapse.
                await Reserva.Conferir(contexto.Jira, card.Chave, dono, contexto.Agora()).ConfigureAwait(false);
                await contexto.Jira.Mover(card.Chave, feito).ConfigureAwait(false);
                string? testes = CicloJson.Texto(ok.Dados, "testes");
                try
                {
                    await contexto.Jira.Comentar(card.Chave, "Aprovado pelo Revisor e Teste no "
                        + Ferramentas.Nome(Ferramenta)
                        + " (máquina "
                        + contexto.Regras.Maquina
                        + ") e unido à "
                        + contexto.Git.Ramo
                        + ".\n\n"
                        + resumo
                        + "\n\nTestes: "
                        + (string.IsNullOrEmpty(testes) ? "não informado" : testes)).ConfigureAwait(false);
                }
                catch (ErroDoJira) { /* o resultado do agente já conta no ciclo */ }
                contexto.Registrar("uniao", new Dictionary<string, string> { ["chave"] = card.Chave, ["branch"] = branch });
                return new ResultadoDaOlhada(card.Chave, "aprovado");
            }
            // A failed merge replaces the findings with its own message, so the card goes back to
            // development as a rejection.
            achados = [falha];
        }
        return await Reprovar(completo, resumo, achados).ConfigureAwait(false);
    }

    /// <summary>
    /// Lado UX: manda o agente revisor UX conferir a tela, numa cópia do repositório reservada a ele.
    /// </summary>
    private async Task<ResultadoDaOlhada> RevisarTela(CardCompleto completo)
    {
        string chave = completo.Card.Chave;
        await contexto.Git.Buscar().ConfigureAwait(false);
        string referencia = await contexto.Git.PastaDeLeitura(Git.PastaDoAgente("revisao-ux", dono)).ConfigureAwait(false);
        Rodada resultado = await RodarEContar(Papel.RevisorUx, "revisor-ux.md", new Dictionary<string, JsonNode?>(), completo, referencia).ConfigureAwait(false);

        if (resultado is not RodadaOk ok)
        {
            return new ResultadoDaOlhada(chave, "falhou");
        }
        string resumo = (CicloJson.Texto(ok.Dados, "resumo") ?? string.Empty).Trim();
        List<string> achados = CicloJson.Textos(ok.Dados["achados"]);
        // "bloqueado" means the reviewer could not check the screen, which calls for a person
        // rather than a rejection.
        if (string.Equals(CicloJson.Texto(ok.Dados, "veredito"), "bloqueado", StringComparison.Ordinal))
        {
            // The findings are joined with "; " when there are any, otherwise the summary is used;
            // for example ["a","b"] gives "a; b".
            string motivo = achados.Count == 0 ? resumo : string.Join("; ", achados);
            await Pendencia(completo, "O Revisor e Teste não conseguiu conferir a tela: "
                + (motivo.Length == 0 ? "motivo não informado" : motivo)).ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }
        // Any verdict other than "bloqueado" or "aprovado" counts as a rejection.
        if (!string.Equals(CicloJson.Texto(ok.Dados, "veredito"), "aprovado", StringComparison.Ordinal))
        {
            return await Reprovar(completo, resumo, achados).ConfigureAwait(false);
        }
        await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false);
        // With no "validacao" mapping the approved screen goes to pending, asking for the status
        // to be created.
        if (!contexto.Regras.Status.TryGetValue("validacao", out string? destino))
        {
            await Pendencia(completo, "A tela foi aprovada pelo Revisor e Teste, mas o Jira não aceitou o status \"validacao\". Crie esse status no quadro do projeto e responda para o card voltar.").ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }
        try
        {
            await contexto.Jira.Mover(chave, destino).ConfigureAwait(false);
        }
        catch (ErroDoJira)
        {
            // A Jira refusal of the mapped status also parks the card, naming the status it tried.
            await Pendencia(completo, "A tela foi aprovada pelo Revisor e Teste, mas o Jira não aceitou o status \"" + destino + "\". Crie esse status no quadro do projeto e responda para o card voltar.").ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }
        try
        {
            await contexto.Jira.Comentar(chave, "Tela conferida pelo Revisor e Teste no " + Ferramentas.Nome(Ferramenta) + " (máquina " + contexto.Regras.Maquina + ").\n\n" + resumo + "\n\nAguardando a validação da tela por um aprovador ou validador de tela.").ConfigureAwait(false);
        }
        catch (ErroDoJira) { /* o resultado do agente já conta no ciclo */ }
        return new ResultadoDaOlhada(chave, "tela_revisada");
    }

    /// <summary>
    /// Devolve o card ao desenvolvimento com os achados, ou o deixa em pendência quando as reprovações
    /// chegam ao máximo do projeto.
    /// </summary>
    private async Task<ResultadoDaOlhada> Reprovar(CardCompleto completo, string resumo, List<string> achados)
    {
        string chave = completo.Card.Chave;
        // Earlier rejections are counted from the marker in the comments read when the card was
        // reserved.
        int reprovacoes = completo.Comentarios.Count(item => item.Texto.Contains("[orq-revisao reprovada]", StringComparison.Ordinal));
        // Findings become a numbered list, for example ["x","y"] gives "1. x\n2. y"; with none,
        // the summary stands in.
        string texto = achados.Count == 0
            ? resumo
            : string.Join('\n', achados.Select((item, indice) => (indice + 1).ToString(CultureInfo.InvariantCulture) + ". " + item));
        // For example, with MaxRevisoes 3 and two earlier markers, 2 + 1 >= 3 sends the card to
        // pending instead of back to development.
        if (reprovacoes + 1 >= contexto.Regras.MaxRevisoes)
        {
            await Pendencia(completo, "O card foi reprovado "
                + (reprovacoes + 1).ToString(CultureInfo.InvariantCulture)
                + " vezes pelo Revisor e Teste. Últimos achados:\n"
                + texto).ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }
        await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false);
        // The card goes back to the development waiting queue, where Proximo will offer it again.
        await contexto.Jira.Mover(chave, await contexto.Fila("pronto_dev", "dev").ConfigureAwait(false)).ConfigureAwait(false);
        try
        {
            // The marker in this comment is what the count above finds next time. If the comment
            // fails, this rejection is not counted.
            await contexto.Jira.Comentar(chave, "Reprovado pelo Revisor e Teste (máquina "
                + contexto.Regras.Maquina
                + "). [orq-revisao reprovada]\n\n"
                + resumo
                + "\n\nAchados a corrigir:\n"
                + texto).ConfigureAwait(false);
        }
        catch (ErroDoJira) { /* o resultado do agente já conta no ciclo */ }
        return new ResultadoDaOlhada(chave, "reprovado");
    }

    // ---- Fila -----------------------------------------------------------------------

    /// <summary>
    /// O próximo card da fila de espera da etapa que este agente pode pegar, já reservado e relido.
    /// Um card que falhou demais no papel vira pendência em vez de ser entregue.
    /// </summary>
    private async Task<(CardCompleto, Papel)?> Proximo(string etapa, string espera, Func<CardDoJira, Papel?> papelDe, Func<CardDoJira, Task<bool>>? aceita = null)
    {
        // The status name of the stage's waiting queue, resolved by the context from the waiting
        // key and the stage.
        string fila = await contexto.Fila(espera, etapa).ConfigureAwait(false);
        // Card types outside the queue, normalised the same way as each card's type below, so the
        // comparison is ordinal.
        HashSet<string> ignorados = new(contexto.Regras.TiposForaDaFila.Select(Jira.Normalizar), StringComparer.Ordinal);
        IReadOnlyList<CardDoJira> cards = await contexto.Jira.Buscar(limite: 500).ConfigureAwait(false);
        foreach (CardDoJira resumido in cards)
        {
            if (!Analise.Igual(resumido.Status, fila)) continue;
            if (ignorados.Contains(Jira.Normalizar(resumido.Tipo ?? string.Empty))) continue;
            // Outside the test stage, cards from owned areas are skipped; review takes them
            // whatever their area.
            if (etapa != "teste" && resumido.AreaComDono(contexto.Regras.AreasComDono) is not null) continue;
            Papel? papel = papelDe(resumido);
            if (papel is null) continue;
            // The optional filter runs before the reservation, so rejected cards are never
            // reserved.
            if (aceita is not null && !await aceita(resumido).ConfigureAwait(false)) continue;
            if (!await Reservar(resumido.Chave).ConfigureAwait(false)) continue;

            // The card is read again after reserving, because it may have been moved while the
            // reservation was being made. A failed read releases the reservation before it rises.
            CardCompleto completo;
            try { completo = await Relido(resumido.Chave).ConfigureAwait(false); }
            catch { await Soltar(resumido.Chave).ConfigureAwait(false); throw; }
            if (!Analise.Igual(completo.Card.Status, fila))
            {
                try { await Reserva.Liberar(contexto.Jira, resumido.Chave, dono).ConfigureAwait(false); }
                catch (ErroDoJira) { }
                contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = resumido.Chave, ["resultado"] = "saiu_da_fila" });
                continue;
            }

            bool perdida = false;
            // Ownership is confirmed on the fresh card; a lost reservation is released, logged and
            // the next card is tried.
            try { await Reserva.Conferir(contexto.Jira, resumido.Chave, dono, contexto.Agora()).ConfigureAwait(false); }
            catch (Reserva.Perdida) { perdida = true; }
            catch { await Soltar(resumido.Chave).ConfigureAwait(false); throw; }
            if (perdida)
            {
                try { await Reserva.Liberar(contexto.Jira, resumido.Chave, dono).ConfigureAwait(false); }
                catch (ErroDoJira) { }
                contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = resumido.Chave, ["resultado"] = "perdida" });
                continue;
            }

            // A card whose counter for this role reached 3 is parked in pending, its counter reset
            // and the reservation released, and the search goes on.
            if (contexto.Estado.Card(resumido.Chave).FalhasDe(papel.Value) >= 3)
            {
                await Liberando(resumido.Chave, async () =>
                {
                    await Pendencia(completo, "O agente falhou 3 vezes seguidas neste card. Veja o log da máquina e responda quando o card puder voltar à fila.").ConfigureAwait(false);
                    contexto.Estado.Atualizar(resumido.Chave, card => card.Contar(papel.Value, 0));
                    return true;
                }).ConfigureAwait(false);
                continue;
            }

            // The card is returned still reserved; the caller must release it, which Ocupando does
            // through Liberando.
            return (completo, papel.Value);
        }
        return null;
    }

    /// <summary>
    /// Põe o card no status da etapa, roda o trabalho e solta a reserva no fim, aconteça o que acontecer.
    /// </summary>
    private async Task<ResultadoDaOlhada> Ocupando(CardCompleto completo, string etapa, Func<Task<ResultadoDaOlhada>> trabalho)
    {
        string chave = completo.Card.Chave;
        return await Liberando(chave, async () =>
        {
            // The card is moved only when the stage has a mapped status and the card is not
            // already in it.
            if (contexto.Regras.Status.TryGetValue(etapa, out string? status) && !Analise.Igual(completo.Card.Status, status))
            {
                await contexto.Jira.Mover(chave, status).ConfigureAwait(false);
            }
            try
            {
                return await trabalho().ConfigureAwait(false);
            }
            catch (Reserva.Perdida)
            {
                // A lost reservation anywhere in the task ends it quietly with "reserva_perdida";
                // other exceptions go through Liberando up to Olhar.
                contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = chave, ["resultado"] = "perdida" });
                return new ResultadoDaOlhada(chave, "reserva_perdida");
            }
        }).ConfigureAwait(false);
    }

    // ---- Montagem do contexto -------------------------------------------------------

    private async Task<Rodada> RodarEContar(Papel papel, string arquivo, IReadOnlyDictionary<string, JsonNode?> variaveis, CardCompleto completo, string pasta)
    {
        string chave = completo.Card.Chave;
        // No format check here; any JSON object counts as success.
        Rodada resultado = await RodarAgente(papel, arquivo, variaveis, completo, pasta, _ => true).ConfigureAwait(false);

        switch (resultado)
        {
            case RodadaOk:
                // Success resets this role's consecutive count to 0; a failure adds one; a usage
                // limit leaves it unchanged.
                contexto.Estado.Atualizar(chave, card => card.Contar(papel, 0));
                break;
            case RodadaFalhou:
                contexto.Estado.Atualizar(chave, card => card.Contar(papel, card.FalhasDe(papel) + 1));
                break;
        }
        return resultado;
    }

    private async Task<Rodada> RodarAgente(Papel papel, string arquivo, IReadOnlyDictionary<string, JsonNode?> variaveis, CardCompleto completo, string pasta, Func<JsonObject, bool> validar)
    {
        string chave = completo.Card.Chave;
        // The run id links the active-run record to the history entry written at the end.
        Guid id = Guid.NewGuid();
        ExecucaoAtiva execucao = new(id.ToString("D"), Ferramentas.Codigo(Ferramenta), chave, Papeis.Codigo(papel), contexto.Agora());
        // Published under the lock before any work, so Atual shows the run while the tool is
        // running.
        lock (trava) atual = execucao;

        Consumo consumo = new();
        string situacao = "concluida";
        string? detalhe = null;
        Rodada rodada;
        try
        {
            // CARD is always rebuilt from the card just read, replacing any value the caller
            // passed.
            Dictionary<string, JsonNode?> alocado = new(variaveis) { ["CARD"] = Analise.DadosParaPrompt(completo) };
            string prompt = Analise.MontarPrompt(contexto.Prompt(arquivo), alocado);
            ResultadoDoAgente resultado = await contexto.Executar(Ferramenta, papel, prompt, pasta).ConfigureAwait(false);
            consumo = resultado.Consumo;
            // A result in the wrong format becomes a FalhaDoAgente that carries the usage, so the
            // tokens still reach the history.
            if (!validar(resultado.Dados))
            {
                throw new FalhaDoAgente("a análise veio fora do formato combinado", consumo);
            }
            rodada = new RodadaOk(resultado.Dados);
        }
        catch (LimiteAtingido limite)
        {
            // The limit's resume time is used when it has one. Otherwise the pause lasts
            // PausaPadraoMin from now; for example 30 minutes at 14:00 pauses until 14:30.
            DateTimeOffset ate = limite.Retomada ?? contexto.Agora().AddMinutes(contexto.Regras.PausaPadraoMin);
            // The pause is kept in the shared state, so Olhar skips every later pass with this
            // tool until it expires.
            contexto.Estado.Pausar(Ferramenta, ate);
            contexto.Registrar("pausa", new Dictionary<string, string>
            {
                ["executor"] = Ferramentas.Codigo(Ferramenta),
                ["ate"] = Datas.Iso(ate),
                ["motivo"] = limite.Message,
            });
            situacao = "limite";
            detalhe = limite.Message;
            rodada = new RodadaLimite();
        }
        catch (Exception erro)
        {
            // Any other exception is wrapped with no usage data, so every failure takes the same
            // path.
            FalhaDoAgente falha = erro as FalhaDoAgente ?? new FalhaDoAgente(erro.Message, null);
            consumo = falha.Consumo;
            contexto.Registrar("erro", new Dictionary<string, string> { ["onde"] = Papeis.Codigo(papel), ["chave"] = chave, ["mensagem"] = falha.Message });
            situacao = "falhou";
            detalhe = falha.Message;
            rodada = new RodadaFalhou(falha.Message);
        }
        finally
        {
            // Cleared in finally so Atual never shows a finished run, whatever the outcome.
            lock (trava) atual = null;
        }

        contexto.Registrar("agente", new Dictionary<string, string>
        {
            ["papel"] = Papeis.Codigo(papel),
            ["executor"] = Ferramentas.Codigo(Ferramenta),
            ["chave"] = chave,
            ["situacao"] = situacao,
        });
        DateTimeOffset termino = contexto.Agora();
        // Duration in seconds, clamped at 0 and rounded to one decimal away from zero; for example
        // 12.35 gives 12.4.
        double segundos = Math.Round(Math.Max(0, (termino - execucao.Inicio).TotalSeconds), 1, MidpointRounding.AwayFromZero);
        // An error while writing history is swallowed and the outcome of the run is still
        // returned.
        try
        {
            contexto.Historico.Gravar(new Execucao
            {
                Id = execucao.ExecucaoId,
                Maquina = contexto.Regras.Maquina,
                Chave = chave,
                Etapa = Papeis.Etapa(papel),
                Papel = Papeis.Codigo(papel),
                Agente = Papeis.Agente(papel),
                Ferramenta = Ferramentas.Nome(Ferramenta),
                Modelo = consumo.Modelo,
                Inicio = execucao.Inicio,
                Termino = termino,
                Segundos = segundos,
                CustoUsd = consumo.CustoUsd,
                TokensEntrada = consumo.TokensEntrada,
                TokensSaida = consumo.TokensSaida,
                TokensCacheLeitura = consumo.TokensCacheLeitura,
                TokensCacheEscrita = consumo.TokensCacheEscrita,
                Turnos = consumo.Turnos,
                Situacao = situacao,
                Detalhe = detalhe,
                Versao = contexto.Versao,
                Projeto = contexto.Projeto,
            });
        }
        catch (Exception) { /* o histórico não pode derrubar a rodada */ }
        return rodada;
    }

    // ---- Apoio ----------------------------------------------------------------------

    /// <summary>Para o card em pendência, com o motivo num comentário, pra uma pessoa responder.</summary>
    private async Task Pendencia(CardCompleto completo, string motivo)
    {
        string chave = completo.Card.Chave;
        // Ownership is checked before the move, so a card lost to another machine is never parked;
        // Reserva.Perdida reaches the caller.
        await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false);
        // Unlike most moves, a missing "pendencia" mapping throws, so the card is never left
        // without a status change.
        if (!contexto.Regras.Status.TryGetValue("pendencia", out string? status))
        {
            throw new InvalidOperationException("a projeção do Portal não tem o status 'pendencia'");
        }
        await contexto.Jira.Mover(chave, status).ConfigureAwait(false);
        // A failure in this comment is not caught here, unlike the other comments in this class.
        await contexto.Jira.Comentar(chave, "Orquestrador (máquina " + contexto.Regras.Maquina + "): o card parou.\n\n" + motivo).ConfigureAwait(false);
    }

    private async Task<bool> Reservar(string chave)
    {
        // The reservation uses the rules' validity in minutes, the current time and the rules'
        // wait setting.
        bool reservado = await Reserva.Reservar(contexto.Jira, chave, dono, contexto.Regras.ValidadeMin, contexto.Agora(), contexto.Regras.Espera).ConfigureAwait(false);
        if (!reservado)
        {
            contexto.Registrar("reserva", new Dictionary<string, string> { ["chave"] = chave, ["resultado"] = "de_outra_maquina" });
        }
        return reservado;
    }

    /// <summary>
    /// Releases the reservation after the body whether it returns or throws, and rethrows the
    /// original exception unchanged.
    /// </summary>
    private async Task<T> Liberando<T>(string chave, Func<Task<T>> corpo)
    {
        try
        {
            T resultado = await corpo().ConfigureAwait(false);
            await Soltar(chave).ConfigureAwait(false);
            return resultado;
        }
        catch
        {
            await Soltar(chave).ConfigureAwait(false);
            throw;
        }
    }

    private async Task Soltar(string chave)
    {
        // A Jira error while releasing is ignored, so it never replaces the body's own result or
        // exception.
        try { await Reserva.Liberar(contexto.Jira, chave, dono).ConfigureAwait(false); }
        catch (ErroDoJira) { }
    }

    /// <summary>
    /// One Jira call returns both the card and its comments.
    /// </summary>
    private async Task<CardCompleto> Relido(string chave)
    {
        (CardDoJira card, IReadOnlyList<Comentario> comentarios) = await contexto.Jira.Ficha(chave).ConfigureAwait(false);
        return new CardCompleto(card, comentarios);
    }

    /// <summary>
    /// Logs under "dev", increments the card's dev failure field and returns "falhou".
    /// </summary>
    private ResultadoDaOlhada FalhaDoDev(string chave, string mensagem)
    {
        contexto.Registrar("erro", new Dictionary<string, string> { ["onde"] = "dev", ["chave"] = chave, ["mensagem"] = mensagem });
        contexto.Estado.Atualizar(chave, card => card.FalhasDev++);
        return new ResultadoDaOlhada(chave, "falhou");
    }

    private IEnumerable<string> Instaladas()
    {
        // Tools are checked in a fixed order, so the list sent to the analyst is stable.
        foreach (Ferramenta ferramenta in new[] { Ferramenta.Claude, Ferramenta.Grok, Ferramenta.Codex })
        {
            if (contexto.Instalada(ferramenta)) yield return Ferramentas.Codigo(ferramenta);
        }
    }

    /// <summary>
    /// Keeps the first limit characters; for example a 500-character reason with a limit of 300
    /// keeps the first 300.
    /// </summary>
    private static string Sufixo(string texto, int limite) => texto.Length > limite ? texto[..limite] : texto;

    /// <summary>
    /// Closed set of run outcomes: success with data, failure with a reason, or a usage limit.
    /// Callers switch on the subtype.
    /// </summary>
    private abstract class Rodada
    {
        protected Rodada() { }
    }

    private sealed class RodadaOk : Rodada
    {
        internal RodadaOk(JsonObject dados) { Dados = dados; }
        /// <summary>
        /// The validated JSON object returned by the tool.
        /// </summary>
        internal JsonObject Dados { get; }
    }

    private sealed class RodadaFalhou : Rodada
    {
        internal RodadaFalhou(string motivo) { Motivo = motivo; }
        /// <summary>
        /// The failure message, also written to the log and the history.
        /// </summary>
        internal string Motivo { get; }
    }

    /// <summary>
    /// Carries no data, because the pause is already saved in the state when this is returned.
    /// </summary>
    private sealed class RodadaLimite : Rodada
    {
    }
}
