/*
 * The code and the display name of each agent tool, and the reverse lookup from a code.
 */
namespace Orquestrador.Base;

/// <summary>Códigos e nomes das ferramentas.</summary>
public static class Ferramentas
{
    /// <summary>O código da ferramenta: claude, grok ou codex.</summary>
    public static string Codigo(Ferramenta ferramenta) => ferramenta switch
    {
        Ferramenta.Claude => "claude",
        Ferramenta.Grok => "grok",
        _ => "codex",
    };

    /// <summary>O nome de exibição da ferramenta.</summary>
    public static string Nome(Ferramenta ferramenta) => ferramenta switch
    {
        Ferramenta.Claude => "Claude Code",
        Ferramenta.Grok => "Grok Build",
        _ => "Codex",
    };

    /// <summary>A ferramenta do código dado; false quando o texto não é um código.</summary>
    public static bool Tentar(string? codigo, out Ferramenta ferramenta)
    {
        foreach (Ferramenta cada in Enum.GetValues<Ferramenta>())
        {
            if (string.Equals(codigo, Codigo(cada), StringComparison.Ordinal))
            {
                ferramenta = cada;
                return true;
            }
        }

        ferramenta = default;
        return false;
    }
}
