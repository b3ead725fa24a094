/*
 * Lenient readers for the cycle's JSON: a missing field or one of another kind reads as null, an
 * empty list or zero instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>Leitura tolerante dos JSON do ciclo.</summary>
internal static class CicloJson
{
    /// <summary>O texto do campo, ou null quando falta ou não é texto.</summary>
    internal static string? Texto(JsonObject? objeto, string campo) =>
        objeto?[campo] is JsonValue valor && valor.GetValueKind() == JsonValueKind.String ? valor.GetValue<string>() : null;

    /// <summary>Os itens de texto de uma lista; vazia quando o nó não é lista.</summary>
    internal static List<string> Textos(JsonNode? no) =>
        no is JsonArray lista
            ? lista.OfType<JsonValue>().Where(item => item.GetValueKind() == JsonValueKind.String).Select(item => item.GetValue<string>()).ToList()
            : [];

    /// <summary>O inteiro do campo, ou 0 quando falta ou não é inteiro.</summary>
    internal static int Inteiro(JsonObject objeto, string campo) =>
        objeto[campo] is JsonValue valor && valor.GetValueKind() == JsonValueKind.Number && valor.TryGetValue(out int numero) ? numero : 0;

    /// <summary>O objeto JSON do texto, ou null quando o texto não é um objeto.</summary>
    internal static JsonObject? Objeto(string texto)
    {
        try
        {
            return JsonNode.Parse(texto) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
