/*
 * Pairs one Jira card with its list of comments; both are required and neither may be null.
 */
namespace Orquestrador.Base;

/// <summary>O card do Jira junto com a lista dos seus comentários.</summary>
public sealed class CardCompleto
{
    public CardCompleto(CardDoJira card, IReadOnlyList<Comentario> comentarios)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(comentarios);
        Card = card;
        Comentarios = comentarios;
    }

    public CardDoJira Card { get; }
    public IReadOnlyList<Comentario> Comentarios { get; }
}
