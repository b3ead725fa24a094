using System.Collections.Generic;

namespace Orquestrador.Base;

/// <summary>Manifesto raiz versionado do orquestrador — situação, projeto, agentes e execuções.</summary>
/// <param name="Versao">Versão do manifesto.</param>
/// <param name="Situacao">Situação da máquina.</param>
/// <param name="Projeto">Projeto atual.</param>
/// <param name="Agentes">Configuração dos agentes.</param>
/// <param name="EmExecucao">Execuções em andamento.</param>
public sealed record SituacaoDaMaquina(string Versao, string Situacao, string Projeto, AgentesConfig Agentes, IReadOnlyList<ExecucaoAtiva> EmExecucao);
