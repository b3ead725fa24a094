/*
 * Fixed staging addresses and ports, held as constants with no shared state.
 */
namespace Orquestrador.Base;

/// <summary>Endereços e portas do ambiente de homologação.</summary>
public static class Homologacao
{
    public const string Ambiente = "homologacao";
    public const int Porta = 8765;

    /// <summary>A porta em que o núcleo liga o listener das chamadas externas.</summary>
    public const int PortaDasChamadas = 8766;

    public const string IpDoPortal = "";
    public static readonly Uri Portal = new("https://agentshub-hml.portal.example");
    /// <summary>
    /// Repeats the value of Porta, so both must change together.
    /// </summary>
    public static readonly Uri Nucleo = new("http://127.0.0.1:8765/");
}
