/*
 * Finds which tool did a card's work from the executor mark in its comments, so that the same
 * tool never reviews it.
 */
namespace Orquestrador.Base;

/// <summary>Quem fez o trabalho do card, pela marca do executor.</summary>
public static class Revisao
{
    /// <summary>A ferramenta do comentário mais novo com a marca do executor, ou null; os comentários vêm do mais novo ao mais antigo.</summary>
    public static Ferramenta? Autor(IReadOnlyList<Comentario> comentarios)
    {
        ArgumentNullException.ThrowIfNull(comentarios);
        foreach (Comentario comentario in comentarios)
        {
            foreach (Ferramenta ferramenta in Enum.GetValues<Ferramenta>())
            {
                if (comentario.Texto.Contains(Analise.MarcaDoExecutor(ferramenta), StringComparison.Ordinal))
                {
                    return ferramenta;
                }
            }
        }

        return null;
    }
}
