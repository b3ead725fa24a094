/*
 * Job: run claude/grok/codex and read what they print. Interpretar on each tool's own output format,
 * a usage-limit notice, a timeout, an answer without the final JSON block and one whose block is not JSON.
 */
using Orquestrador.Base;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// Feeds Executores.Interpretar hand-built tool output and checks what it returns or throws. Each
/// tool wraps its output differently: claude as a stream with a result line, grok as one object,
/// codex as events. In every case the final ```json block in the message text becomes Dados, and
/// the usage fields become Consumo. Failures come back as LimiteAtingido with a resume time, or as
/// FalhaDoAgente, which still carries Consumo when the output was read.
/// </summary>
public class ExecutoresTestes
{
    /// <summary>
    /// A fixed now, so a reset stated as "3pm (UTC)" resolves to a known instant.
    /// </summary>
    private static readonly DateTimeOffset Agora = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The agent's message with a ```json block, already escaped so it can sit inside a JSON string
    /// value in each tool's output.
    /// </summary>
    private const string Resposta = "Pronto.\\n```json\\n{\\\"decisao\\\": \\\"pronto\\\"}\\n```";

    /// <summary>
    /// Role, the 90-second limit, the clock and the UTC zone are fixed; only the tool, stdout,
    /// stderr and exit code vary. A null exit code is how a timeout is passed in.
    /// </summary>
    private static ResultadoDoAgente Ler(Ferramenta ferramenta, string saida, int? codigo = 0, string erro = "") =>
        Executores.Interpretar(ferramenta, Papel.Analista, saida, erro, codigo, TimeSpan.FromSeconds(90), Agora, TimeZoneInfo.Utc);

    [Fact]
    public void Le_o_json_final_e_o_consumo_de_cada_ferramenta()
    {
        var claude = Ler(Ferramenta.Claude,
            "{\"type\":\"system\"}\n{\"type\":\"result\",\"result\":\"" + Resposta + "\",\"is_error\":false,\"total_cost_usd\":0.25,"
            + "\"num_turns\":4,\"usage\":{\"input_tokens\":100,\"output_tokens\":20,\"cache_read_input_tokens\":7}}\n");
        Assert.Equal("pronto", claude.Dados["decisao"]!.GetValue<string>());
        Assert.Equal((0.25, 4, 100, 20, (int?)7), (claude.Consumo.CustoUsd, claude.Consumo.Turnos, claude.Consumo.TokensEntrada, claude.Consumo.TokensSaida, claude.Consumo.TokensCacheLeitura));

        var grok = Ler(Ferramenta.Grok, "{\"text\":\"" + Resposta + "\",\"usage\":{\"prompt_tokens\":30,\"completion_tokens\":5}}");
        Assert.Equal("pronto", grok.Dados["decisao"]!.GetValue<string>());
        Assert.Equal((30, 5), (grok.Consumo.TokensEntrada, grok.Consumo.TokensSaida));

        var codex = Ler(Ferramenta.Codex,
            "{\"type\":\"item.completed\",\"item\":{\"type\":\"agent_message\",\"text\":\"" + Resposta + "\"}}\n"
            + "{\"type\":\"turn.completed\",\"usage\":{\"input_tokens\":1000,\"cached_input_tokens\":800,\"output_tokens\":9}}\n");
        Assert.Equal("pronto", codex.Dados["decisao"]!.GetValue<string>());
        // Codex counts cached tokens inside input_tokens: 1000 in with 800 cached gives
        // TokensEntrada 200. The single turn.completed line gives Turnos 1.
        Assert.Equal((200, (int?)800, 9, 1), (codex.Consumo.TokensEntrada, codex.Consumo.TokensCacheLeitura, codex.Consumo.TokensSaida, codex.Consumo.Turnos));
    }

    [Fact]
    public void Limite_tempo_e_resposta_sem_json_viram_falhas_tipadas()
    {
        var limite = Assert.Throws<LimiteAtingido>(() =>
            Ler(Ferramenta.Claude, string.Empty, 1, "You've hit your usage limit · resets 3pm (UTC)"));
        Assert.Equal(Ferramenta.Claude, limite.Ferramenta);
        // The expected resume time is two minutes after the stated 3pm, on the same day as Agora.
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 15, 2, 0, TimeSpan.Zero), limite.Retomada);

        var tempo = Assert.Throws<FalhaDoAgente>(() => Ler(Ferramenta.Codex, string.Empty, null));
        Assert.Contains("passou do tempo limite de 90s", tempo.Message);

        var semJson = Assert.Throws<FalhaDoAgente>(() => Ler(Ferramenta.Grok, "{\"text\":\"terminei, sem bloco\"}"));
        Assert.Contains("sem bloco ```json", semJson.Message);
        // Consumo is still filled when the output parsed but the block is missing or is not JSON.
        Assert.NotNull(semJson.Consumo);

        var jsonRuim = Assert.Throws<FalhaDoAgente>(() => Ler(Ferramenta.Grok, "{\"text\":\"Pronto.\\n```json\\n{decisao\\n```\"}"));
        Assert.NotNull(jsonRuim.Consumo);
    }
}
