namespace Orquestrador.Base;

/// <summary>O que entrou na tela pela ponte do navegador.</summary>
public enum Entrada
{
    /// <summary>A carta do turno clicada.</summary>
    Entrou,

    /// <summary>O cancelar da conversa nativa da pasta.</summary>
    Cancelada,

    /// <summary>A carta recusada.</summary>
    Recusada,

    /// <summary>Uma carta de uma máquina que não está pareada.</summary>
    NaoPareada,
}
