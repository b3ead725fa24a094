/*
 * The send half of Ligacao: one request carrying one batch of queued events to the Portal, and the
 * closing in the history of what the Portal confirmed or refused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

public sealed partial class Ligacao
{
    /// <summary>A rota dos eventos, sob o prefixo das integrações.</summary>
    private const string RotaDosEventos = "/eventos";

    /// <summary>
    /// Manda um lote ao Portal e fecha na fila o que ele confirmou ou recusou. Responde se o pedido
    /// passou; um erro do Portal sobe como <see cref="ErroDoPortal"/>.
    /// </summary>
    private async Task<bool> Mandar(IReadOnlyList<Item> itens, Subida subida)
    {
        // O corte vai antes do pedido: se ele falhar, a próxima passada manda o mesmo lote.
        GuardarCorte(itens);
        subida.Orcamento--;
        var eventos = new JsonArray();
        foreach (var item in itens)
        {
            JsonNode? corpo;
            try
            {
                corpo = JsonNode.Parse(item.Corpo);
            }
            catch (JsonException)
            {
                corpo = System.Text.Encoding.UTF8.GetString(item.Corpo);
            }
            eventos.Add(corpo);
        }
        var resposta = await Postar(RotaDosEventos, TextoJson.Bytes(new JsonObject { ["eventos"] = eventos })).ConfigureAwait(false);
        subida.Ultima = resposta;

        // O Portal responde pelo id do evento; a fila fecha pelo id dela.
        var filaDe = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in itens)
        {
            filaDe.TryAdd(item.Id, item.Fila);
        }
        var confirmados = new HashSet<string>(StringComparer.Ordinal);
        JuntarIds(resposta["aceitos"] as JsonArray, confirmados);
        JuntarIds(resposta["ja_conhecidos"] as JsonArray, confirmados);
        historico.Fechar(confirmados.Where(filaDe.ContainsKey).Select(id => filaDe[id]).ToList(), null, agora());
        if (resposta["recusados"] is JsonArray recusados)
        {
            foreach (var recusado in recusados.OfType<JsonObject>())
            {
                if (Texto(recusado, "id") is { } id && filaDe.TryGetValue(id, out var fila))
                {
                    historico.Fechar([fila], Texto(recusado, "motivo") ?? "recusado pelo Portal");
                }
            }
        }
        return true;
    }
}
