/*
 * One HTTP request as the signed-call listener read it: method, path, raw body and headers, the
 * header names matched in any letter case.
 */
namespace Orquestrador.Base;

/// <summary>Um pedido HTTP recebido pela escuta das chamadas.</summary>
public sealed class PedidoHttp
{
    private readonly Dictionary<string, string> cabecalhos;

    public PedidoHttp(string metodo, string caminho, IReadOnlyDictionary<string, string> cabecalhos, byte[] corpo)
    {
        ArgumentNullException.ThrowIfNull(metodo);
        ArgumentNullException.ThrowIfNull(caminho);
        ArgumentNullException.ThrowIfNull(cabecalhos);
        ArgumentNullException.ThrowIfNull(corpo);
        Metodo = metodo;
        Caminho = caminho;
        Corpo = corpo;
        this.cabecalhos = new Dictionary<string, string>(cabecalhos, StringComparer.OrdinalIgnoreCase);
    }

    public string Metodo { get; }
    public string Caminho { get; }
    public byte[] Corpo { get; }

    /// <summary>O valor do cabeçalho, ou null quando ele não veio.</summary>
    public string? Cabecalho(string nome) => cabecalhos.TryGetValue(nome, out string? valor) ? valor : null;
}
