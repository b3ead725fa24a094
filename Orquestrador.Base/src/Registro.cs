/*
 * Plain mutable records for what the orchestrator logs: an agent run with its timing, token counts
 * and outcome, a tracker card as read, and a status move of a card. They hold no logic, and each
 * carries project and portal fields to tell sources apart. A few properties start with defaults,
 * and the rest stay unset until filled in.
 */
namespace Orquestrador.Base;

/// <summary>
/// One agent run: when it started and ended, the model used, token use and cost, turns taken, and
/// how it finished.
/// </summary>
public sealed class Execucao
{
    public string Id { get; set; } = "";
    public string Chave { get; set; }
    public string Modelo { get; set; }
    public DateTimeOffset Inicio { get; set; }
    public DateTimeOffset Termino { get; set; }
    public double Segundos { get; set; }
    /// <summary>
    /// Nullable, so a run can be stored with no cost or cache token count at all.
    /// </summary>
    public double? CustoUsd { get; set; }
    public int TokensEntrada { get; set; }
    public int TokensSaida { get; set; }
    public int? TokensCacheLeitura { get; set; }
    public int? TokensCacheEscrita { get; set; }
    public int Turnos { get; set; }
    public string Resultado { get; set; }
    public string Detalhe { get; set; }
    /// <summary>
    /// New records default to a finished state and to the orchestrator as their origin unless set
    /// otherwise.
    /// </summary>
    public string Situacao { get; set; } = "concluida";
    public string Origem { get; set; } = "orquestrador";
    public string Versao { get; set; }
    public string Maquina { get; set; } = "";

    public string Etapa { get; set; } = "";
    public string Papel { get; set; } = "";
    public string Agente { get; set; } = "";
    public string Ferramenta { get; set; } = "";

    // Projeto e portal do processo.
    public string Projeto { get; set; }
    public string Portal { get; set; }
}
/// <summary>
/// A card as read from the tracker; its dates are kept as text, and LidoEm records when it was
/// read.
/// </summary>
public sealed class Card
{
    public string Chave { get; set; } = "";
    public string Titulo { get; set; }
    public string Tipo { get; set; }
    public string Status { get; set; }
    public IReadOnlyList<string> Etiquetas { get; set; }
    public IReadOnlyList<string> Componentes { get; set; }
    public string Area { get; set; }
    public string Criador { get; set; }
    public string CriadoEm { get; set; }
    public string AtualizadoJira { get; set; }
    public string ConcluidoEm { get; set; }
    public string Link { get; set; }
    public DateTimeOffset? LidoEm { get; set; }

    // Projeto e portal do quadro.
    public string Projeto { get; set; }
    public string Portal { get; set; }
}
/// <summary>
/// A move of one card from status De to status Para, with when, who and on which machine it
/// happened.
/// </summary>
public sealed class Movimento
{
    public string Id { get; set; } = "";
    public string Chave { get; set; } = "";
    public string De { get; set; }
    public string Para { get; set; }
    public DateTimeOffset Em { get; set; }
    public string Autor { get; set; }
    public string Maquina { get; set; }

    // Projeto e portal do processo.
    public string Projeto { get; set; }
    public string Portal { get; set; }
}
