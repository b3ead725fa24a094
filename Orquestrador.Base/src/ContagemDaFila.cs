/*
 * Readonly struct, so tallies are copied by value and compared field by field.
 */
namespace Orquestrador.Base;

public readonly record struct ContagemDaFila(
    int Eventos,
    int Separados
);
