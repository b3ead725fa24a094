/*
 * Names the three command-line tools an agent can be run with.
 */
namespace Orquestrador.Base;

/// <summary>A ferramenta de linha de comando que roda o agente.</summary>
public enum Ferramenta
{
    Claude,
    Grok,
    Codex,
}
