/*
 * Stores, reads and deletes secret values, each kept under a name.
 */
namespace Orquestrador.Base;

/// <summary>Guarda valores secretos por nome.</summary>
public interface ICofre
{
    void Guardar(string nome, string valor);

    string Obter(string nome);

    void Apagar(string nome);
}
