namespace Orquestrador.Base;

/// <summary>
/// A oferta de nova versão: versão, versão mínima, endereço, SHA-256 e tamanho do pacote.
/// </summary>
 public sealed record Oferta(string Versao, string VersaoMinima, Uri Url, string Sha256, long Tamanho);
