/*
 * Turns a rich-text document tree of typed JSON nodes into plain text, and builds such a tree back
 * from plain text. ParaTexto hands the root to Andar, which walks block nodes recursively and
 * appends one string per output line to a shared list. Andar passes the inline content of each
 * block to EmLinha, and both read scalar leaves through Texto. List markers travel down the
 * recursion as a growing prefix string, and an empty prefix means top level, where each block is
 * followed by a blank line. DeTexto goes the other way: it reads one line at a time and groups
 * consecutive '- ' lines into one bullet list.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Converte entre o formato do Jira Cloud e texto puro com <c>\n</c>.
/// </summary>
/// <remarks>
/// O caminho é andar os nós do <c>type</c>: texto só mora em nó <c>text</c>,
/// bullet é <c>listItem</c> filho de <c>bulletList</c>, e nenhum desses cruza
/// nó. Percorrer resolve a família inteira, não o caso visto.
/// </remarks>
 public static class Adf
{
    /// <summary>Texto de um documento. Nó que não é objeto vira string vazia.</summary>
    public static string ParaTexto(JsonNode? no)
    {
        // Null, arrays and scalar values all fail this pattern, so any input that is not an object
        // gives an empty string rather than an exception.
        if (no is not JsonObject doc)
        {
            return string.Empty;
        }

        var linhas = new System.Collections.Generic.List<string>();
        // Andar starts with an empty prefix, so every top-level block is followed by an empty
        // entry, which later becomes the blank line between blocks.
        Andar(doc, linhas, string.Empty);

        // TrimEnd applies to each entry as a whole, so trailing spaces go, but a newline that a
        // hardBreak put in the middle of an entry stays.
        var texto = string.Join("\n", linhas.Select(static linha => linha.TrimEnd()));

        // Duas quebras no máximo: linhas vazias seguidas viram um só separador entre blocos.
        while (texto.Contains("\n\n\n", StringComparison.Ordinal))
        {
            // One Replace pass is not enough, since four newlines become three; the loop repeats
            // until none are left, e.g. \n\n\n\n goes to \n\n\n and then to \n\n.
            texto = texto.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }

        // Trim removes the blank entry added after the last block. For example, paragraph 'a'
        // followed by a list with x and y gives the entries a, empty, '- x', '- y', empty, and the
        // result is 'a\n\n- x\n- y'.
        return texto.Trim();
    }

    /// <summary>
    /// Texto puro de volta para o formato que o Jira Cloud aceita num
    /// comentário ou na descrição, como documento com <c>version: 1</c>.
    /// </summary>
    /// <remarks>
    /// Linha vazia não vira parágrafo: só fecha a lista que estiver aberta.
    /// Só o essencial: parágrafo e bullet. Aceita <c>\r\n</c> porque texto de clipboard no
    /// Windows nunca vem com <c>\n</c> só.
    /// <paramref name="texto"/> é obrigatório: nulo lança <see cref="ArgumentNullException"/>.
    /// </remarks>
    public static JsonObject DeTexto(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);
        var conteudo = new JsonArray();
        var itens = new JsonArray();

        // Local function that captures conteudo and itens. It does nothing when no item is
        // pending, so calling it on every blank or plain line never adds an empty list.
        void FecharLista()
        {
            if (itens.Count == 0)
            {
                return;
            }
            conteudo.Add(new JsonObject { ["type"] = "bulletList", ["content"] = itens });
            // A fresh array is needed because the previous one now belongs to the list just added;
            // reusing it would put later items into that same list.
            itens = new JsonArray();
        }

        // \r\n is replaced first so it counts as one break and not two, and a lone \r left after
        // that is also a break. For example, 'a\r\n- x\r\n- y\r\n\r\nb' gives paragraph a, a list
        // with x and y, then paragraph b.
        var linhas = texto.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        foreach (var bruta in linhas)
        {
            var linha = bruta.Trim();
            if (linha.Length == 0)
            {
                // Linha vazia fecha a lista aberta e não gera nó.
                FecharLista();
                continue;
            }

            // The check runs after Trim, so indented '- ' lines are bullets too, while '-x'
            // without the space stays a paragraph. The marker and the spaces after it are dropped
            // from the item text.
            if (linha.StartsWith("- ", StringComparison.Ordinal))
            {
                itens.Add(new JsonObject
                {
                    ["type"] = "listItem",
                    ["content"] = new JsonArray { Paragrafo(linha[2..].Trim()) },
                });
                continue;
            }

            // A plain line ends any open list before its own paragraph, so paragraphs and lists
            // keep the order they have in the text.
            FecharLista();
            conteudo.Add(Paragrafo(linha));
        }

        // Closes a list that runs to the end of the text; without this call those trailing items
        // would be lost.
        FecharLista();

        return new JsonObject
        {
            ["type"] = "doc",
            ["version"] = 1,
            ["content"] = conteudo,
        };
    }

    /// <summary>
    /// Builds one paragraph holding a single text node with the given string; it is used both for
    /// plain lines and inside each list item.
    /// </summary>
    private static JsonObject Paragrafo(string texto) => new()
    {
        ["type"] = "paragraph",
        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = texto } },
    };

    /// <summary>
    /// Keeps only the object entries of content. A missing content, a content that is not an array,
    /// or scalar entries give an empty or shorter list instead of an error.
    /// </summary>
    private static List<JsonObject> Filhos(JsonObject no)
    {
        var filhos = new List<JsonObject>();
        if (no["content"] is JsonArray conteudo)
        {
            foreach (var item in conteudo)
            {
                if (item is JsonObject filho)
                {
                    filhos.Add(filho);
                }
            }
        }
        return filhos;
    }

    /// <summary>
    /// Flattens a node into the text of one line. Known inline types map to their text or
    /// attribute, and any other type concatenates its children recursively, so marks and nesting
    /// never split a line.
    /// </summary>
    private static string EmLinha(JsonObject no)
    {
        var attrs = no["attrs"] as JsonObject;
        switch (Texto(no["type"]))
        {
            case "text":
                var texto = Texto(no["text"]) ?? string.Empty;
                // Marca de link carrega a URL em attrs.href. Se o texto visível
                // não contém a URL, ela vai junto entre parênteses para não se perder.
                if (no["marks"] is JsonArray marcas)
                {
                    foreach (var marca in marcas)
                    {
                        if (marca is not JsonObject mark || Texto(mark["type"]) != "link")
                        {
                            continue;
                        }
                        // Only the first link mark whose href is missing from the visible text is
                        // appended. For example, text 'docs' with href 'u' gives 'docs (u)', while
                        // text that already contains the href stays as it is.
                        var endereco = Texto((mark["attrs"] as JsonObject)?["href"]);
                        if (!string.IsNullOrEmpty(endereco) && !texto.Contains(endereco, StringComparison.Ordinal))
                        {
                            return texto + " (" + endereco + ")";
                        }
                    }
                }
                return texto;
            case "hardBreak":
                return "\n";
            case "mention":
                // A mention without a text attribute falls back to a fixed placeholder, so the
                // mention is not silently dropped.
                return Texto(attrs?["text"]) ?? "@alguém";
            case "date":
            case "emoji":
            case "status":
                // The first non-empty value among the ChavesDeValor keys wins, and a numeric value
                // comes back as invariant digits through Texto.
                foreach (var chave in ChavesDeValor)
                {
                    var valor = Texto(attrs?[chave]);
                    if (!string.IsNullOrEmpty(valor))
                    {
                        return valor;
                    }
                }
                return string.Empty;
            case "blockCard":
            case "inlineCard":
                // Cartão é uma URL mostrada como prévia; o texto é a própria URL.
                return Texto(attrs?["url"]) ?? string.Empty;
            default:
                // An unknown node contributes the text of its children, and a node without
                // children contributes nothing.
                return string.Concat(Filhos(no).Select(EmLinha));
        }
    }

    /// <summary>
    /// Appends lines to linhas in document order. prefixo carries the markers and indentation of
    /// all enclosing lists, and an empty prefixo is what marks top level.
    /// </summary>
    private static void Andar(JsonObject no, List<string> linhas, string prefixo)
    {
        switch (Texto(no["type"]))
        {
            case "paragraph":
            case "codeBlock":
            case "heading":
                linhas.Add(prefixo + EmLinha(no));
                // Only top-level blocks get a blank line after them, so a paragraph inside a list
                // item stays directly under its marker.
                if (prefixo.Length == 0)
                {
                    linhas.Add(string.Empty);
                }
                return;

            case "bulletList":
            case "orderedList":
                var numerada = Texto(no["type"]) == "orderedList";
                var n = 0;
                foreach (var item in Filhos(no))
                {
                    n++;
                    // Numbering restarts at 1 for each list, and the marker is appended to the
                    // outer prefix. For example, a bullet item whose first child is a paragraph
                    // and whose second child is a numbered list gives '- text' and then '  1.
                    // sub'.
                    var marca = numerada ? n.ToString(CultureInfo.InvariantCulture) + ". " : "- ";
                    Andar(item, linhas, prefixo + marca);
                }
                // A nested list adds no blank line, so the enclosing list stays contiguous.
                if (prefixo.Length == 0)
                {
                    linhas.Add(string.Empty);
                }
                return;

            case "listItem":
                var primeiro = 0;
                foreach (var filho in Filhos(no))
                {
                    // O marcador da lista sobe na primeira linha do item,
                    // os demais ficam alinhados embaixo dele.
                    var inicio = primeiro == 0 ? prefixo : new string(' ', prefixo.Length);
                    Andar(filho, linhas, inicio);
                    primeiro++;
                }
                return;

            // Table rows ignore prefixo and add no blank line. Each cell is flattened by EmLinha,
            // so the paragraphs of a cell run together in one string.
            case "tableRow":
                // Uma linha de texto por linha da tabela, células separadas por
                // barra e sem borda.
                linhas.Add(string.Join(" | ", Filhos(no).Select(static filho => EmLinha(filho).Trim())));
                return;

            case "rule":
                linhas.Add("---");
                return;

            case "blockCard":
            case "inlineCard":
            case "text":
                // Nó solto, fora de parágrafo: vira uma linha própria.
                linhas.Add(prefixo + EmLinha(no));
                return;

            // Containers such as the root doc, tables and cells pass their prefix on unchanged, so
            // their blocks come out as if they stood at that level.
            default:
                foreach (var filho in Filhos(no))
                {
                    Andar(filho, linhas, prefixo);
                }
                return;
        }
    }
    /// <summary>
    /// Reads a scalar leaf as text: strings as they are, and integers and other numbers in
    /// invariant culture, e.g. 42 gives '42'. Objects, arrays, null and booleans give null.
    /// </summary>
    private static string? Texto(JsonNode? valor)
    {
        if (valor is not JsonValue folha)
        {
            return null;
        }
        if (folha.TryGetValue<string>(out var texto))
        {
            return texto;
        }
        if (folha.TryGetValue<long>(out var inteiro))
        {
            return inteiro.ToString(CultureInfo.InvariantCulture);
        }
        if (folha.TryGetValue<double>(out var real))
        {
            return real.ToString(CultureInfo.InvariantCulture);
        }
        // Outros valores (booleano, por exemplo) não viram texto.
        return null;
    }

    // Em que chave cada nó guarda o valor que importa, na ordem em que se procura.
    private static readonly string[] ChavesDeValor = { "text", "shortName", "timestamp" };
}
