namespace Orquestrador.Base;

/// <summary>Comando sobre a máquina.</summary>
/// <param name="Acao">Ação pedida.</param>
/// <param name="Agentes">Configuração dos agentes.</param>
/// <param name="Motivo">Motivo do comando.</param>
public sealed record Comando(string Acao, AgentesConfig Agentes, string Motivo);
