/*
 * The tool's account hit its usage limit; Retomada is when it may run again, null when the notice
 * gave no reset time.
 */
namespace Orquestrador.Base;

/// <summary>A ferramenta bateu no limite de uso da conta.</summary>
public sealed class LimiteAtingido : Exception
{
    public LimiteAtingido(Ferramenta ferramenta, DateTimeOffset? retomada, string mensagem)
        : base(mensagem)
    {
        Ferramenta = ferramenta;
        Retomada = retomada;
    }

    public Ferramenta Ferramenta { get; }
    public DateTimeOffset? Retomada { get; }
}
