/*
 * Lists the five roles an agent can take in a turn.
 */
namespace Orquestrador.Base;

/// <summary>O papel que o agente cumpre no turno.</summary>
public enum Papel
{
    Analista,
    Dev,
    Ux,
    Revisor,
    RevisorUx,
}
