/*
 * Immutable records for accounts, people, cards and comments; only the card has logic, finding its
 * owning area by matching normalized labels, then components, against the registered area list.
 */
namespace Orquestrador.Base;

/// <summary>Conta do Jira: id, nome apresentado e e-mail.</summary>
public sealed record ContaDoJira(string Id, string Nome, string Email);

/// <summary>Pessoa referenciada por um card (responsável ou relator).</summary>
public sealed record PessoaDoJira(string Id, string Nome);

/// <summary>Card do Jira na forma que os relatórios e telas consomem.</summary>
public sealed record CardDoJira(
    string Chave, string Titulo, string Descricao, string Status, string Tipo,
    PessoaDoJira Responsavel, PessoaDoJira Solicitante,
    IReadOnlyList<string> Etiquetas, IReadOnlyList<string> Componentes,
    string Pai, string Atualizado, string Criado, string Link)
{
    /// <summary>
    /// Área cadastrada dona do card: a primeira etiqueta, e depois o
    /// primeiro componente, cujo nome normalizado coincide com o nome
    /// normalizado de uma área. Quando nenhum coincide, o card é órfão e o
    /// resultado é nulo.
    /// </summary>
    public string? AreaComDono(IReadOnlyList<string> areas)
    {
        ArgumentNullException.ThrowIfNull(areas);

        // Maps each normalized area name to the area as registered, so the owner comes back in its
        // original spelling; if two areas normalize alike, the later one wins.
        var cadastrada = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var area in areas)
            cadastrada[Jira.Normalizar(area)] = area;

        // Labels are checked before components, each in list order, and the first hit returns, so
        // a matching label outranks every matching component.
        foreach (var rotulo in Etiquetas.Concat(Componentes))
            if (cadastrada.TryGetValue(Jira.Normalizar(rotulo), out var dono))
                return dono;
        // Also reached whenever areas is empty.
        return null;
    }
}

/// <summary>Comentário de um card, com autor e data de criação.</summary>
public sealed record Comentario(string Id, string Autor, string Criado, string Texto);
