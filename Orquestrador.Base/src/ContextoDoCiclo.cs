/*
 * Bundles what one agent's cycle needs into one immutable object built once and shared by Ciclo
 * and each AgenteDoCiclo: the rules, the project, the Jira and Git clients, the shared cycle
 * state, the agent runner, prompt lookup, history, tool detection, a clock and an event logger. It
 * also derives three values from the rules: the browse link of a card, the owner string written on
 * a card, and the status a stage sends a card to. Fila checks that last one against the statuses
 * the Jira project actually has.
 */
namespace Orquestrador.Base;

// O que um agente usa para falar com o mundo: o que as regras mandam, onde o projeto
// está, o cliente do Jira, se uma ferramenta está instalada, e o que ele disse pela
// última vez.
public sealed class ContextoDoCiclo
{
    public ContextoDoCiclo(
        RegrasDoCiclo regras,
        string projeto,
        string versao,
        Jira jira,
        Git git,
        EstadoDoCiclo estado,
        ExecutarAgente executar,
        Func<string, string> prompt,
        Historico historico,
        Func<Ferramenta, bool> instalada,
        Func<DateTimeOffset> agora,
        Action<string, IReadOnlyDictionary<string, string>>? registrar = null)
    {
        // Every dependency except the logger is required, so a missing one fails construction with
        // ArgumentNullException instead of failing later inside a cycle.
        ArgumentNullException.ThrowIfNull(regras);
        ArgumentNullException.ThrowIfNull(projeto);
        ArgumentNullException.ThrowIfNull(versao);
        ArgumentNullException.ThrowIfNull(jira);
        ArgumentNullException.ThrowIfNull(git);
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(executar);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(historico);
        ArgumentNullException.ThrowIfNull(instalada);
        ArgumentNullException.ThrowIfNull(agora);
        Regras = regras;
        Projeto = projeto;
        Versao = versao;
        Jira = jira;
        Git = git;
        Estado = estado;
        Executar = executar;
        Prompt = prompt;
        Historico = historico;
        Instalada = instalada;
        Agora = agora;
        // A missing logger becomes a no-op, so callers can always invoke Registrar without a null
        // check.
        Registrar = registrar ?? ((_, _) => { });
    }

    public RegrasDoCiclo Regras { get; }

    public string Projeto { get; }

    public string Versao { get; }

    public Jira Jira { get; }

    public Git Git { get; }

    public EstadoDoCiclo Estado { get; }

    public ExecutarAgente Executar { get; }

    public Func<string, string> Prompt { get; }

    public Historico Historico { get; }

    public Func<Ferramenta, bool> Instalada { get; }

    public Func<DateTimeOffset> Agora { get; }

    public Action<string, IReadOnlyDictionary<string, string>> Registrar { get; }

    // O link que o quadro mostra a quem lê ('{site}/browse/{chave}'); null quando as
    // regras não têm site.
    public string? Link(string chave) =>
        Regras.Site.Length == 0 ? null : $"{Regras.Site}/browse/{chave}";

    // O que um agente escreve no dono de um card: a máquina e o agente juntos.
    public string Dono(string nome) => $"{Regras.Maquina}/{nome}";

    // Para onde a etapa leva o card: o destino à frente, a menos que o quadro do projeto
    // não o tenha.
    public async Task<string> Fila(string espera, string etapa)
    {
        var projeto = new HashSet<string>(StringComparer.Ordinal);
        // Statuses are fetched again on every call, and both sides are passed through
        // Jira.Normalizar so the comparison ignores whatever that normalization removes.
        foreach (var status in await Jira.StatusDoProjeto().ConfigureAwait(false))
        {
            projeto.Add(Jira.Normalizar(status));
        }
        // For example, if the rule for espera names a status the project lacks, or espera has no
        // rule, the stage's own status is returned, and Recolher reads that as nothing to move.
        if (Regras.Status.TryGetValue(espera, out var destino) && projeto.Contains(Jira.Normalizar(destino)))
        {
            return destino;
        }
        if (!Regras.Status.TryGetValue(etapa, out var atual))
        {
            throw new InvalidOperationException(
                $"a projeção do Portal não tem o status '{etapa}'");
        }
        return atual;
    }
}
