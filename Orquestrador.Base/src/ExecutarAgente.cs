namespace Orquestrador.Base;

/// <summary>Roda um agente com a ferramenta e o papel dados, o prompt e a pasta de trabalho.</summary>
public delegate Task<ResultadoDoAgente> ExecutarAgente(Ferramenta ferramenta, Papel papel, string prompt, string pasta);
