/*
 * Checks each incoming HTTP call and answers either with the machine's status or with the result
 * of a command. Atender routes by method and path, then Conferir validates the headers, the
 * timestamp window, the HMAC signature built by Assinatura, and replays, before any body is read.
 * GET calls are answered through CorpoDaSituacao. POST calls go through ComandoDe, which checks
 * the JSON body against a fixed contract before handing a Comando to the target. Accepted call ids
 * live in the shared vistos map, guarded by trava, so concurrent calls cannot both claim the same
 * id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>Porta das chamadas assinadas. Confere cada pedido HTTP recebido e responde com a situação da máquina ou com o resultado do comando pedido.</summary>
public sealed class Chamadas
{
    public const string SituacaoCaminho = "/ah/v1/situacao";
    public const string ComandosCaminho = "/ah/v1/comandos";
    public const string ItemDaChave = "agents-hub-chave-das-chamadas";

    private readonly string maquina;
    private readonly string projeto;
    private readonly ICofre cofre;
    private readonly IComandada alvo;
    private readonly Func<DateTimeOffset> agora;
    /// <summary>
    /// Time of construction; Conferir rejects any timestamp earlier than this second, so calls
    /// signed before a restart are refused even though the in-memory replay map starts empty.
    /// </summary>
    private readonly DateTimeOffset inicio;
    private readonly object trava = new();
    /// <summary>
    /// Call ids already accepted, mapped to when they were accepted; only read or written while
    /// holding trava.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> vistos = new();

    public Chamadas(string maquina, string projeto, ICofre cofre, IComandada alvo, Func<DateTimeOffset>? agora = null)
    {
        ArgumentNullException.ThrowIfNull(maquina);
        ArgumentNullException.ThrowIfNull(projeto);
        ArgumentNullException.ThrowIfNull(cofre);
        ArgumentNullException.ThrowIfNull(alvo);
        this.maquina = maquina;
        this.projeto = projeto;
        this.cofre = cofre;
        this.alvo = alvo;
        this.agora = agora ?? (() => DateTimeOffset.UtcNow);
        inicio = this.agora();
    }

    public async Task<(int Codigo, byte[] Corpo)> Atender(PedidoHttp pedido)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        // Unknown routes get 404 before authentication, so they never read the key or touch the
        // replay map.
        if (!((pedido.Metodo, pedido.Caminho) switch { ("GET", SituacaoCaminho) => true, ("POST", ComandosCaminho) => true, _ => false }))
        {
            return Json(404, new JsonObject { ["ok"] = false });
        }
        if (Conferir(pedido) is { } codigo)
        {
            return Json(codigo, new JsonObject { ["ok"] = false });
        }
        if (pedido.Metodo == "GET")
        {
            var situacao = await alvo.Situacao().ConfigureAwait(false);
            return (200, CorpoDaSituacao(situacao));
        }
        // The same X-AH-Id that was signed and recorded by Conferir must also appear as the body's
        // "id", which ComandoDe checks.
        var id = pedido.Cabecalho("X-AH-Id") ?? string.Empty;
        var (status, corpo) = await ComandoDe(pedido.Corpo, id).ConfigureAwait(false);
        return Json(status, corpo);
    }

    /// <summary>
    /// Returns null when the key is not usable base64url, so callers cannot tell a bad key from a
    /// bad call.
    /// </summary>
    public static string? Assinatura(string chave, string metodo, string caminho, string momento, string id, byte[] corpo)
    {
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(metodo);
        ArgumentNullException.ThrowIfNull(caminho);
        ArgumentNullException.ThrowIfNull(momento);
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(corpo);
        // The key is base64url without padding; a remainder of 1 can never be valid, and the other
        // remainders are padded, for example a 43-character key has remainder 3 and gets one '='.
        var bruta = chave.Replace('-', '+').Replace('_', '/');
        var resto = bruta.Length % 4;
        if (resto == 1)
        {
            return null;
        }
        if (resto != 0)
        {
            bruta += new string('=', 4 - resto);
        }
        byte[] chaveBruta;
        try
        {
            chaveBruta = Convert.FromBase64String(bruta);
        }
        catch (FormatException)
        {
            return null;
        }
        if (chaveBruta.Length == 0)
        {
            return null;
        }
        var digestoDoCorpo = Convert.ToHexStringLower(SHA256.HashData(corpo));
        // The signed text is six lines: "v1", the upper-cased method, the path, the timestamp, the
        // id and the lowercase hex SHA-256 of the body, so any change to the body changes the
        // signature.
        var assinada = string.Join('\n', ["v1", metodo.ToUpperInvariant(), caminho, momento, id, digestoDoCorpo]);
        var digesto = HMACSHA256.HashData(chaveBruta, Encoding.UTF8.GetBytes(assinada));
        // The decoded key bytes are zeroed once the digest is computed.
        Array.Clear(chaveBruta);
        return "v1=" + Convert.ToHexStringLower(digesto);
    }

    /// <summary>
    /// Compares in fixed time over UTF-8 bytes; a length mismatch returns false straight away.
    /// </summary>
    public static bool Iguais(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var bytesA = Encoding.UTF8.GetBytes(a);
        var bytesB = Encoding.UTF8.GetBytes(b);
        return bytesA.Length == bytesB.Length && CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
    }

    public static byte[] CorpoDaSituacao(SituacaoDaMaquina situacao)
    {
        ArgumentNullException.ThrowIfNull(situacao);
        var emExecucao = new JsonArray();
        // At most 100 running entries are reported, and text fields are cut to fixed lengths to
        // bound the reply size.
        foreach (var e in situacao.EmExecucao.Take(100))
        {
            emExecucao.Add(new JsonObject
            {
                ["execucao_id"] = Limite(e.ExecucaoId, 200),
                ["agente"] = e.Agente,
                ["card"] = Limite(e.Card, 80),
                ["papel"] = Limite(e.Papel, 80),
                ["inicio"] = Datas.Iso(e.Inicio),
            });
        }
        return TextoJson.Bytes(new JsonObject
        {
            ["versao"] = situacao.Versao,
            ["situacao"] = situacao.Situacao,
            ["projeto"] = situacao.Projeto,
            ["agentes_config"] = new JsonObject
            {
                ["grok"] = situacao.Agentes.Grok,
                ["claude"] = situacao.Agentes.Claude,
                ["codex"] = situacao.Agentes.Codex,
            },
            ["agentes_em_execucao"] = emExecucao,
        });
    }

    /// <summary>
    /// Returns null when the call is accepted, 401 for missing or wrong credentials or timing, and
    /// 409 when the id was already used.
    /// </summary>
    internal int? Conferir(PedidoHttp pedido)
    {
        var momento = pedido.Cabecalho("X-AH-Momento") ?? string.Empty;
        var id = pedido.Cabecalho("X-AH-Id") ?? string.Empty;
        var assinatura = pedido.Cabecalho("X-AH-Assinatura") ?? string.Empty;
        var chave = cofre.Obter(ItemDaChave);
        // NumberStyles.None accepts only plain digits, so a sign, spaces or decimals fail; the
        // machine header must match exactly.
        if (chave is null || !long.TryParse(momento, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var instante) || id.Length == 0 || pedido.Cabecalho("X-AH-Maquina") != maquina)
        {
            return 401;
        }
        var agora = this.agora();
        // The timestamp is in Unix seconds and may differ from now by at most 60 in either
        // direction; for example now 1000.4 accepts 941 to 1060.
        var agoraEmSegundos = agora.ToUnixTimeMilliseconds() / 1000.0;
        var inicioEmSegundos = (long)Math.Floor(inicio.ToUnixTimeMilliseconds() / 1000.0);
        var esperada = Assinatura(chave, pedido.Metodo, pedido.Caminho, momento, id, pedido.Corpo);
        if (Math.Abs(agoraEmSegundos - instante) > 60 || instante < inicioEmSegundos || esperada is null || !Iguais(esperada, assinatura))
        {
            return 401;
        }
        // A fresh clock reading is taken for the replay record, after the signature is checked, so
        // only authentic calls are stored.
        var registro = this.agora();
        lock (trava)
        {
            // Entries older than 10 minutes are pruned on every accepted signature; the 60-second
            // window already refuses calls that old.
            foreach (var velho in vistos.Where(v => registro - v.Value > TimeSpan.FromMinutes(10)).Select(v => v.Key).ToArray())
            {
                vistos.Remove(velho);
            }
            if (vistos.ContainsKey(id))
            {
                return 409;
            }
            vistos[id] = registro;
        }
        return null;
    }

    private static readonly string[] Acoes = ["pausar", "retomar", "ciclo", "verificar", "atualizar", "agentes"];
    private static readonly string[] CamposDeVaga = ["papel", "modelo", "quantidade"];

    private async Task<(int Codigo, JsonObject Corpo)> ComandoDe(byte[] corpo, string id)
    {
        JsonObject? json;
        try
        {
            json = JsonNode.Parse(corpo) as JsonObject;
        }
        catch (JsonException)
        {
            json = null;
        }
        var acao = json?["acao"]?.GetValueKind() == JsonValueKind.String ? json["acao"]!.GetValue<string>() : null;
        var idCampo = json?["id"]?.GetValueKind() == JsonValueKind.String ? json["id"]!.GetValue<string>() : null;
        // The body "id" must equal the header id and be a hyphenated GUID in "D" format.
        if (json is null || acao is null || !Acoes.Contains(acao, StringComparer.Ordinal) || idCampo != id || !Guid.TryParseExact(id, "D", out _))
        {
            return (400, new JsonObject { ["ok"] = false, ["erro"] = "comando fora do contrato" });
        }
        // Any of these fields anywhere at the top level rejects the whole command.
        foreach (var campo in CamposDeVaga)
        {
            if (json.ContainsKey(campo))
            {
                return ForaDaRegra();
            }
        }
        string? motivo = null;
        // For "agentes" the motivo field is ignored; otherwise it must be absent, null, or a
        // string of at most 500 characters.
        if (acao != "agentes")
        {
            var noMotivo = json["motivo"];
            if (noMotivo is not null && noMotivo.GetValueKind() != JsonValueKind.Null)
            {
                if (noMotivo.GetValueKind() != JsonValueKind.String)
                {
                    return ForaDaRegra();
                }
                motivo = noMotivo.GetValue<string>();
                if (motivo.Length > 500)
                {
                    return ForaDaRegra();
                }
            }
        }
        AgentesConfig? agentes = null;
        if (acao == "agentes")
        {
            agentes = AgentesConfig.Ler(json["agentes"]);
            if (agentes is null)
            {
                return ForaDaRegra();
            }
        }
        var projetoAlvo = ProjetoDe(json["projeto"]);
        // An absent, null or empty projeto means any project; a mismatch answers 200 with ok false
        // instead of an error code.
        if (projetoAlvo is not null && projetoAlvo.Length > 0 && projetoAlvo != projeto)
        {
            return (200, new JsonObject { ["ok"] = false, ["erro"] = "esta máquina não atende o projeto " + Limite(projetoAlvo, 40) });
        }
        try
        {
            var resposta = await alvo.Executar(new Comando(acao, agentes, motivo)).ConfigureAwait(false);
            return (200, new JsonObject
            {
                ["ok"] = true,
                ["resultado"] = acao is "ciclo" or "atualizar" ? "iniciado" : "concluido",
                ["saida"] = Limite(resposta, 4000),
            });
        }
        catch (Exception exc)
        {
            // Failures from the target are returned as 200 with ok false and the message cut to
            // 4000 characters.
            return (200, new JsonObject { ["ok"] = false, ["erro"] = Limite(exc.Message, 4000) });
        }
    }

    private static (int, JsonObject) ForaDaRegra() => (400, new JsonObject { ["ok"] = false, ["erro"] = "parâmetro fora da regra" });

    private static string? ProjetoDe(JsonNode? no)
    {
        if (no is null || no.GetValueKind() == JsonValueKind.Null)
        {
            return null;
        }
        // Non-string values are compared by their JSON text, so the number 7 becomes "7".
        return no.GetValueKind() == JsonValueKind.String ? no.GetValue<string>() : no.ToJsonString();
    }

    private static (int, byte[]) Json(int codigo, JsonObject corpo) => (codigo, TextoJson.Bytes(corpo));

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string Limite(string texto, int limite) => texto.Length <= limite ? texto : texto[..limite];
}
