/*
 * What one agent run consumed: model, cost, tokens, turns and the reason it stopped. Filled field
 * by field by the tool readers, then copied into the history.
 */
namespace Orquestrador.Base;

/// <summary>O consumo de uma execução do agente.</summary>
public sealed class Consumo
{
    public string? Modelo { get; set; }
    public double CustoUsd { get; set; }
    public int TokensEntrada { get; set; }
    public int TokensSaida { get; set; }
    public int Turnos { get; set; }
    public int? TokensCacheLeitura { get; set; }
    public int? TokensCacheEscrita { get; set; }
    public string? Parada { get; set; }
}
