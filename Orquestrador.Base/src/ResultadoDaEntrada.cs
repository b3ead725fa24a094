/*
 * Immutable result pairing an Entrada value with optional text, null by default.
 */
namespace Orquestrador.Base
{
    public sealed record ResultadoDaEntrada(Entrada Tipo, string? Texto = null);
}
