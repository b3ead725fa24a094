namespace Orquestrador.Base;

/// <summary>O quanto um turno pede decisão da pessoa.</summary>
public enum Decisao
{
    /// <summary>Não pede decisão.</summary>
    Nada,

    /// <summary>A decisão pode ser pulada.</summary>
    Opcional,

    /// <summary>Só segue com a decisão.</summary>
    Obrigatoria,
}
