/*
 * The final JSON object an agent answered with, paired with what the run consumed.
 */
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>O JSON final que o agente devolveu e o consumo da execução.</summary>
public sealed record ResultadoDoAgente(JsonObject Dados, Consumo Consumo);
