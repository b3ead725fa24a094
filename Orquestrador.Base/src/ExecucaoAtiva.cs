using System;

namespace Orquestrador.Base;

/// <summary>Rodada de trabalho que está em andamento no momento.</summary>
/// <param name="ExecucaoId">Identificador da execução.</param>
/// <param name="Agente">Agente que executa.</param>
/// <param name="Card">Card em trabalho.</param>
/// <param name="Papel">Papel do agente.</param>
/// <param name="Inicio">Momento de início.</param>
public sealed record ExecucaoAtiva(string ExecucaoId, string Agente, string Card, string Papel, DateTimeOffset Inicio);
