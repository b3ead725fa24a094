/*
 * Reads the per-tool agent counts from a JSON settings object and formats them as one line of
 * text. Ler accepts only an object with exactly the three known fields, each a plain non-negative
 * integer that fits in int. It returns null for anything else.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// O número de agentes em execução por programa de IA.
/// </summary>
public sealed record AgentesConfig(int Grok, int Claude, int Codex)
{
    /// <summary>
    /// O que vale quando o arquivo não existe ou não se lê: um agente de cada
    /// programa de IA.
    /// </summary>
    public const int Padrao = 1;

    /// <summary>
    /// Só aceita objeto com os três campos de número e nada além disso; do
    /// contrário, null.
    /// </summary>
    public static AgentesConfig? Ler(JsonNode? json)
    {
        // The count test plus the three lookups below mean exactly these fields: an object with a
        // fourth field is refused by the count alone.
        if (json is not JsonObject objeto || objeto.Count != 3)
        {
            return null;
        }
        if (!Inteiro(objeto["grok"], out var grok) ||
            !Inteiro(objeto["claude"], out var claude) ||
            !Inteiro(objeto["codex"], out var codex))
        {
            return null;
        }
        return new AgentesConfig(grok, claude, codex);
    }

    /// <summary>"agentes: grok 2, claude 1, codex 3".</summary>
    public string Texto() =>
        "agentes: grok " + Grok.ToString(CultureInfo.InvariantCulture) +
        ", claude " + Claude.ToString(CultureInfo.InvariantCulture) +
        ", codex " + Codex.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Número JSON inteiro, sem sinal nem fração, e que cabe em int: 2.5, -1,
    /// 3000000000 ou "2" são todos recusados.
    /// </summary>
    private static bool Inteiro(JsonNode? no, out int numero)
    {
        numero = 0;
        if (no is not JsonValue valor || valor.GetValueKind() != System.Text.Json.JsonValueKind.Number)
        {
            return false;
        }
        // The number's text as written in the JSON is checked, so 2.0 and 1e2 fail the digit test
        // although they are whole numbers; TryParse then refuses values above int's limit.
        var digitos = valor.ToJsonString();
        if (digitos.Length == 0 || digitos.Any(c => !char.IsAsciiDigit(c)))
        {
            return false;
        }
        return int.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out numero);
    }
}
