/*
 * Turns a JsonNode into one fixed JSON text by walking the tree itself: objects are written with
 * their keys in ordinal order, arrays in their own order, and leaf values through their own
 * WriteTo. Everything goes through one writer with relaxed escaping and no indentation. De builds
 * the string, and Bytes encodes that string again as UTF-8.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Os bytes do JSON de um estado, numa forma fixa casada byte a byte — uma linha só, sem espaço depois
/// dos dois-pontos nem das vírgulas, as aspas, as barras e os acentos acima dos sete bits sem escape:
/// <c>JsonSerializer.SerializeToNode(obj).ToJsonString()</c> escapa esses caracteres e por isso não serve.
///
/// Internal. É o jeito de pôr a conta dos hashes de <c>Estado</c> e o <c>JSON da resposta</c> num só lugar.
///
/// Ordena as chaves de todo objeto pelo código UTF-16 do nome (<see cref="StringComparer.Ordinal"/>) —
/// sem isso a conta dos hashes e as respostas dos serviços mudavam de jeito conforme a ordem de inserção.
/// </summary>
internal static class TextoJson
{
    /// <summary>Sem o <see cref="JavaScriptEncoder.UnsafeRelaxedJsonEscaping"/> os caracteres saem escapados e os bytes não batem mais.</summary>
    private static readonly JsonWriterOptions Opcoes = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };

    /// <summary>O texto do nó, na forma dita — <c>null</c> sai literal.</summary>
    internal static string De(JsonNode no)
    {
        using MemoryStream ms = new();
        // The writer lives in its own block so that disposing it flushes into ms before ToArray
        // reads the bytes; without it the text could come out cut short.
        using (Utf8JsonWriter escritor = new(ms, Opcoes))
        {
            Escrever(escritor, no);
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>O nó em bytes UTF-8 na mesma forma do <see cref="De"/>, sem BOM.</summary>
    internal static byte[] Bytes(JsonNode no) => Encoding.UTF8.GetBytes(De(no));

    /// <summary>Um nó que sua escrita na forma dita sai <c>null</c>.</summary>
    internal static JsonNode Nulo() => JsonNode.Parse("null")!;

    private static void Escrever(Utf8JsonWriter escritor, JsonNode? no)
    {
        // Null values inside an object or array arrive here and are written as the literal null.
        if (no is null)
        {
            escritor.WriteNullValue();
            return;
        }

        if (no is JsonObject objeto)
        {
            escritor.WriteStartObject();
            // Ordinal order compares UTF-16 code units, so "B" (0x42) comes before "a" (0x61)
            // whatever order the keys were inserted in.
            foreach (KeyValuePair<string, JsonNode?> campo in objeto.OrderBy(c => c.Key, StringComparer.Ordinal))
            {
                escritor.WritePropertyName(campo.Key);
                Escrever(escritor, campo.Value);
            }

            escritor.WriteEndObject();
        }
        else if (no is JsonArray lista)
        {
            escritor.WriteStartArray();
            foreach (JsonNode? item in lista)
            {
                Escrever(escritor, item);
            }

            escritor.WriteEndArray();
        }
        else
        {
            // Leaf values are written with this same writer, so they take its relaxed encoder too.
            no.WriteTo(escritor);
        }
    }
}
