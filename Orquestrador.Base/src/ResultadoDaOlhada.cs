/*
 * Pairs the key of the card a look handled, if any, with an outcome word; Nada is the result
 * without a key.
 */
using System.Buffers;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>O que uma olhada fez num papel.</summary>
public readonly record struct ResultadoDaOlhada(string? Chave, string Resultado)
{
    public static ResultadoDaOlhada Nada { get; } = new(null, "nada");

    // Uma janela que não abre não é progresso: sem isto o ciclo finge avanço e repete a mesma olhada.
    public bool Trabalhou => Chave is not null && Resultado is not "falhou" and not "aguardando_janela";
}
