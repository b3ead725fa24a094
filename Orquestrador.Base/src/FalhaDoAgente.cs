/*
 * Failure of an agent run, carrying whatever the run consumed before it failed; the consumption
 * is never null, an empty one standing in when none is given.
 */
namespace Orquestrador.Base;

/// <summary>A execução do agente falhou.</summary>
public sealed class FalhaDoAgente : Exception
{
    public FalhaDoAgente(string mensagem)
        : this(mensagem, null)
    {
    }

    public FalhaDoAgente(string mensagem, Consumo? consumo)
        : base(mensagem)
    {
        Consumo = consumo ?? new Consumo();
    }

    public Consumo Consumo { get; }
}
