/*
 * Runs the machine's agents on a periodic tick and answers commands from outside. Passada is the
 * entry point: it stamps the cycle time, stops if the machine is paused or the concession check
 * fails, and otherwise starts in the background one Recolher sweep and one Rodar loop per
 * configured agent that is not already running. The tarefas dictionary also serves as the set of
 * running tasks, because each background task removes its own entry when it ends. The trava lock
 * guards that dictionary and the agents across threads. Executar maps portal commands onto Pausar,
 * Retomar, Passada and DefinirAgentes, and Situacao reports the current runs.
 */
using System.Globalization;

namespace Orquestrador.Base;

// O que um agente faz num passo está no ciclo de cada agente (AgenteDoCiclo). Aqui
// ficam a becape que devolve à fila o card que ficou sem dono (Recolher) e os comandos
// que vêm de fora: pausar, retomar, definir agentes e a situação da máquina.
public sealed class Ciclo : IDisposable
{
    private readonly ContextoDoCiclo contexto;
    /// <summary>
    /// Defaults to never blocking; when it returns true, Bloqueio reports "concessao_vencida".
    /// </summary>
    private readonly Func<bool> bloqueiaCardNovo;

    // Descartar fecha o cliente do Jira uma vez só; as voltas seguintes não fazem nada.
    private int descartado;

    /// <summary>
    /// Guards agentes and tarefas, which Passada, Situacao, Aguardar and the finally blocks of
    /// thread-pool tasks all touch.
    /// </summary>
    private readonly object trava = new();

    // Um AgenteDoCiclo por nome, para o ciclo todo, e a tarefa em voo de cada um.
    private readonly Dictionary<string, AgenteDoCiclo> agentes = new();
    /// <summary>
    /// The key "recolher" holds the sweep; every other key is an agent name such as "claude-1", so
    /// the two cannot collide.
    /// </summary>
    private readonly Dictionary<string, Task> tarefas = new();

    public Ciclo(ContextoDoCiclo contexto, Func<bool>? bloqueiaCardNovo = null)
    {
        ArgumentNullException.ThrowIfNull(contexto);
        this.contexto = contexto;
        this.bloqueiaCardNovo = bloqueiaCardNovo ?? (() => false);
    }

    public EstadoDoCiclo Estado => contexto.Estado;

    public void Dispose()
    {
        // Only the first caller sees 0, so concurrent or repeated Dispose calls dispose the Jira
        // client exactly once.
        if (Interlocked.Exchange(ref descartado, 1) != 0)
        {
            return;
        }
        contexto.Jira.Dispose();
        GC.SuppressFinalize(this);
    }

    // A pasta de prompts do primeiro projeto em projetos/ (em ordem de nome) que tenha
    // uma pasta prompts; null se não houver.
    public static string? PastaDosPrompts(string pastaDoApp)
    {
        ArgumentNullException.ThrowIfNull(pastaDoApp);
        var raiz = Path.Combine(pastaDoApp, "projetos");
        if (!Directory.Exists(raiz))
        {
            return null;
        }
        // Sorting ordinally makes the choice independent of directory listing order: if projetos/a
        // and projetos/b both have prompts, a/prompts wins.
        foreach (var pasta in Directory.GetDirectories(raiz).OrderBy(item => item, StringComparer.Ordinal))
        {
            var prompts = Path.Combine(pasta, "prompts");
            if (Directory.Exists(prompts))
            {
                return prompts;
            }
        }
        return null;
    }

    // Os agentes desta máquina, em `grok-1, claude-1, codex-1' — a ordem em que o ciclo
    // os chama.
    public IReadOnlyList<string> Nomes()
    {
        var a = contexto.Estado.Agentes;
        var lista = new List<string>();
        // For example, Grok 0, Claude 2 and Codex 1 give claude-1, claude-2, codex-1.
        Acrescentar(lista, "grok", a.Grok);
        Acrescentar(lista, "claude", a.Claude);
        Acrescentar(lista, "codex", a.Codex);
        return lista;
    }

    // O motivo pelo qual a fila não anda agora: pausa explícita, ou a concessão vencida.
    public string? Bloqueio()
    {
        if (contexto.Estado.Pausada is not null)
        {
            return "pausada";
        }
        // An explicit pause takes precedence, so a paused machine with an expired concession
        // reports "pausada".
        return bloqueiaCardNovo() ? "concessao_vencida" : null;
    }

    // O tick periódico: marca o ciclo e, sem bloqueio, põe em fundo a becape e um laço
    // para cada agente que ainda não está rodando.
    public Task Passada()
    {
        // The tick is stamped even when blocked, so the state shows the tick ran.
        contexto.Estado.MarcarCiclo(contexto.Agora());
        var motivo = Bloqueio();
        if (motivo != null)
        {
            contexto.Registrar("passada", new Dictionary<string, string> { ["bloqueio"] = motivo });
            return Task.CompletedTask;
        }
        lock (trava)
        {
            // At most one sweep runs at a time; a sweep still running from an earlier tick is not
            // duplicated.
            if (!tarefas.ContainsKey("recolher"))
            {
                tarefas["recolher"] = Task.Run(RecolherEmFundo);
            }
            foreach (var nome in Nomes())
            {
                // The tool comes from the text before the first hyphen, so "codex-2" looks up
                // "codex"; a name whose tool is not recognized is skipped without a log entry.
                if (tarefas.ContainsKey(nome) || !Ferramentas.Tentar(nome.Split('-')[0], out var ferramenta))
                {
                    continue;
                }
                // Um AgenteDoCiclo por nome, para o ciclo inteiro.
                if (!agentes.TryGetValue(nome, out var agente))
                {
                    agente = new AgenteDoCiclo(nome, ferramenta, contexto);
                    agentes[nome] = agente;
                }
                var atual = nome;
                // Task.Run returns at once, so a tick never waits for an agent's work.
                tarefas[nome] = Task.Run(() => Rodar(agente, atual));
            }
        }
        return Task.CompletedTask;
    }

    // Espera as tarefas em voo acabarem.
    public async Task Aguardar()
    {
        // This repeats until a snapshot finds no tasks, because new ones can start while it waits.
        // If a task faulted, WhenAll rethrows and Aguardar ends with that exception.
        while (true)
        {
            Task[] abertas;
            lock (trava)
            {
                if (tarefas.Count == 0)
                {
                    return;
                }
                abertas = tarefas.Values.ToArray();
            }
            await Task.WhenAll(abertas).ConfigureAwait(false);
        }
    }

    // A mensagem do erro, com a dica do escopo quando o Jira recusa o token (401/403).
    internal static string ComDica(Exception erro) =>
        erro is ErroDoJira { Codigo: 401 or 403 }
            ? $"{erro.Message} Confira se o token do Jira tem o escopo write:jira-work."
            : erro.Message;

    // Pausar: nenhum card novo é pego; o que já está na mão termina.
    public Task Pausar(string por, string motivo)
    {
        // An empty por is stored as "não informado" in the pause record, while the log entry below
        // keeps the raw value.
        contexto.Estado.PausarMaquina(new PausaDaMaquina(por.Length == 0 ? "não informado" : por, motivo, Datas.Iso(contexto.Agora())));
        contexto.Registrar("maquina_pausada", new Dictionary<string, string> { ["por"] = por });
        return Task.CompletedTask;
    }

    public async Task Retomar(string por)
    {
        // Clearing the pause and then calling Passada starts work at once, unless the concession
        // check still blocks.
        contexto.Estado.PausarMaquina(null);
        contexto.Registrar("maquina_retomada", new Dictionary<string, string> { ["por"] = por });
        await Passada().ConfigureAwait(false);
    }

    // Os agentes que esta máquina usa; sem bloqueio, uma passada começa na hora.
    public async Task<string> DefinirAgentes(AgentesConfig escolha, string por)
    {
        contexto.Estado.DefinirAgentes(escolha);
        var texto = escolha.Texto();
        contexto.Registrar("agentes", new Dictionary<string, string> { ["por"] = por, ["agentes"] = texto });
        // When blocked, Passada is skipped entirely, so no blocked "passada" entry is logged for
        // this change.
        if (Bloqueio() is null)
        {
            await Passada().ConfigureAwait(false);
        }
        return texto;
    }

    // Cada agente da máquina e o que ele está fazendo agora, do mais antigo ao mais novo.
    public Task<SituacaoDaMaquina> Situacao()
    {
        var ativos = new List<ExecucaoAtiva>();
        lock (trava)
        {
            foreach (var agente in agentes.Values)
            {
                var execucao = agente.Atual;
                if (execucao is not null)
                {
                    ativos.Add(execucao);
                }
            }
        }
        // Sorting by Inicio ascending puts the oldest run first.
        ativos.Sort((um, outro) => um.Inicio.CompareTo(outro.Inicio));
        // Pause wins over work, so a paused machine whose agent is finishing a card reports
        // "pausada".
        var estado = contexto.Estado.Pausada is not null ? "pausada" : ativos.Count == 0 ? "livre" : "trabalhando";
        return Task.FromResult(new SituacaoDaMaquina(
            contexto.Versao,
            estado,
            contexto.Projeto,
            contexto.Estado.Agentes,
            ativos));
    }

    public async Task<string> Executar(Comando comando)
    {
        ArgumentNullException.ThrowIfNull(comando);
        // Every action is attributed to "portal"; an unknown action, or "agentes" without a
        // choice, throws instead of returning a message.
        switch (comando.Acao)
        {
            case "pausar":
                await Pausar("portal", comando.Motivo ?? string.Empty).ConfigureAwait(false);
                return "Máquina pausada. O agente que está trabalhando termina o card atual; nenhum card novo será pego.";
            case "retomar":
                await Retomar("portal").ConfigureAwait(false);
                return "Máquina retomada. Um ciclo foi iniciado agora.";
            case "ciclo":
                await Passada().ConfigureAwait(false);
                return "Ciclo iniciado.";
            case "agentes":
                if (comando.Agentes is null)
                {
                    throw new InvalidOperationException("parâmetro fora da regra");
                }
                return await DefinirAgentes(comando.Agentes, "portal").ConfigureAwait(false);
            default:
                throw new InvalidOperationException("comando fora do contrato");
        }
    }

    private async Task RecolherEmFundo()
    {
        try
        {
            await Recolher().ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed even when Recolher throws, so the next Passada can start a new
            // sweep.
            lock (trava)
            {
                tarefas.Remove("recolher");
            }
        }
    }

    // Um agente em seu próprio laço: olha a fila e segue enquanto trabalhou, nada bloqueia
    // e ele ainda está entre os agentes da máquina.
    private async Task Rodar(AgenteDoCiclo agente, string nome)
    {
        try
        {
            ResultadoDaOlhada resultado;
            do
            {
                // An exception from Olhar ends this loop and propagates, and the finally block
                // still frees the name.
                resultado = await agente.Olhar().ConfigureAwait(false);
                contexto.Registrar("etapas", new Dictionary<string, string>
                {
                    ["agente"] = nome,
                    ["resultado"] = resultado.Chave is null ? resultado.Resultado : $"{resultado.Chave} {resultado.Resultado}",
                });
            }
            while (resultado.Trabalhou && Bloqueio() is null && Nomes().Contains(nome));
        }
        finally
        {
            lock (trava)
            {
                // Freeing the name lets the next Passada start a fresh loop for this agent.
                tarefas.Remove(nome);
            }
        }
    }

    // A becape: o card parado em andamento sem dono, em dev e em teste, volta para a fila
    // da etapa. Confere duas vezes, com a espera das regras no meio, para não tirar o
    // card de quem acabou de pegá-lo.
    public async Task<IReadOnlyList<string>> Recolher()
    {
        var devolvidos = new List<string>();
        // Each pair is a stage and the rule key of the queue its stalled cards return to.
        foreach (var (etapa, espera) in new[] { ("dev", "pronto_dev"), ("teste", "pronto_teste") })
        {
            try
            {
                var destino = await contexto.Fila(espera, etapa).ConfigureAwait(false);
                // This is skipped when the stage has no status or Fila fell back to the stage's
                // own status, since moving would leave the card where it is.
                if (!contexto.Regras.Status.TryGetValue(etapa, out var andamento) || Analise.Igual(destino, andamento))
                {
                    continue;
                }
                var candidatos = await SemDono(andamento, etapa).ConfigureAwait(false);
                if (candidatos.Count == 0)
                {
                    continue;
                }
                // Only cards found unowned both before and after the wait are moved. A card
                // reserved during the wait drops out of the second list, and one that became
                // unowned only in the second list waits for the next sweep.
                if (contexto.Regras.Espera > TimeSpan.Zero)
                {
                    await Task.Delay(contexto.Regras.Espera).ConfigureAwait(false);
                }
                foreach (var chave in await SemDono(andamento, etapa).ConfigureAwait(false))
                {
                    if (!candidatos.Contains(chave))
                    {
                        continue;
                    }
                    try
                    {
                        await contexto.Jira.Mover(chave, destino).ConfigureAwait(false);
                    }
                    catch (ErroDoJira)
                    {
                        // A card Jira refuses to move is skipped without logging, and the
                        // remaining cards are still tried.
                        continue;
                    }
                    contexto.Registrar("devolvido_a_fila", new Dictionary<string, string> { ["chave"] = chave, ["status"] = destino });
                    devolvidos.Add(chave);
                }
            }
            catch (Exception erro)
            {
                contexto.Registrar("erro", new Dictionary<string, string> { ["onde"] = "recolher", ["mensagem"] = ComDica(erro) });
            }
        }
        return devolvidos;
    }

    // Os cards no status dado, de tipo que entra na fila, sem reserva válida agora. Fora
    // de teste, o card de uma área com dono fica de fora.
    private async Task<List<string>> SemDono(string status, string etapa)
    {
        // Excluded types are normalized once, and a card with no type is compared as an empty
        // string.
        var ignorados = new HashSet<string>(contexto.Regras.TiposForaDaFila.Select(Jira.Normalizar), StringComparer.Ordinal);
        var livres = new List<string>();
        foreach (var card in await contexto.Jira.Buscar(null, 500).ConfigureAwait(false))
        {
            if (!Analise.Igual(card.Status, status) || ignorados.Contains(Jira.Normalizar(card.Tipo ?? string.Empty)))
            {
                continue;
            }
            // In the test stage, cards in owned areas are still candidates.
            if (etapa != "teste" && card.AreaComDono(contexto.Regras.AreasComDono) is not null)
            {
                continue;
            }
            // A null from Reserva.DonoAtual means no reservation holds at this moment, so the card
            // counts as unowned.
            if (await Reserva.DonoAtual(contexto.Jira, card.Chave, contexto.Agora()).ConfigureAwait(false) is null)
            {
                livres.Add(card.Chave);
            }
        }
        return livres;
    }

    private static void Acrescentar(List<string> lista, string ferramenta, int total)
    {
        for (var i = 1; i <= total; i++)
        {
            // InvariantCulture keeps the numbering in plain digits whatever the machine's culture.
            lista.Add($"{ferramenta}-{i.ToString(CultureInfo.InvariantCulture)}");
        }
    }
}
