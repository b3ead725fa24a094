/*
 * Turns the portal's JSON answer into an Oferta and compares it with the running version to choose
 * Nada, Opcional or Obrigatoria. Ler checks every field before building the offer. Decidir uses
 * the same three-number parser through Comparar, so any version Ler accepted can also be compared.
 * Any doubt, whether a bad field or an installed version that does not parse, ends in no update
 * rather than an error.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// Leitura e decisão da atualização do Orquestrador.
/// </summary>
public static class Atualizacao
{
    public const string App = "orquestrador";
    public const string Sistema = "windows";

    public const string Assinante = "ORGANIZACAO FICTICIA " +
                                    "S.A.";

    /// <summary>Recado quando a atualização automática não vale nesta montagem.</summary>
    public const string Desligada = "a atualização automática só funciona na montagem de produção";

    /// <summary>Recado quando a procura pedida pelo gestor começou.</summary>
    public const string Iniciada = "procura de atualização iniciada";

    /// <summary>
    /// Só a montagem de produção procura atualização e instala — em
    /// desenvolvimento, o laboratório não troca o que está rodando.
    /// </summary>
    public static bool Ligada(string ambiente) => ambiente == "producao";

    /// <summary>
    /// O portal oferece sempre a montagem desta plataforma.
    /// </summary>
    public static Uri Endereco(Uri portal)
    {
        ArgumentNullException.ThrowIfNull(portal);
        // The query names the same app and platform that Ler later requires back in the "app" and
        // "sistema" fields, so an answer meant for another build is dropped.
        return new Uri(portal, "/api/atualizacao?app=orquestrador&sistema=windows");
    }

    /// <summary>
    /// Lê a oferta do portal. Qualquer oferta fora do formato conhecido
    /// vira "não há nada", sem mensagem de erro ao gestor.
    /// </summary>
    public static Oferta? Ler(JsonObject? resposta)
    {
        // "ativo" must be a JSON true, not a string or 1, and the answer must echo this app and
        // platform; otherwise nothing is offered.
        if (resposta is null || resposta["ativo"]?.GetValueKind() != System.Text.Json.JsonValueKind.True ||
            Texto(resposta, "app") != App || Texto(resposta, "sistema") != Sistema)
        {
            return null;
        }
        var versao = Texto(resposta, "versao");
        var versaoMinima = Texto(resposta, "versaoMinima");
        var endereco = Texto(resposta, "url");
        var sha256 = Texto(resposta, "sha256");
        // "versaoMinima" may be absent, but once present it must parse; a present non-string value
        // reads as null here and fails Partes. Tamanho is parsed from its raw JSON text with
        // NumberStyles.None, so 1.5, 1e6, -3 and zero are all refused. The URL must be absolute
        // HTTPS with no user info.
        if (Partes(versao) is null ||
            (resposta["versaoMinima"] is not null && Partes(versaoMinima) is null) ||
            !Uri.TryCreate(endereco, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0 ||
            !Sha256Valido(sha256) ||
            resposta["tamanho"]?.GetValueKind() != System.Text.Json.JsonValueKind.Number ||
            !long.TryParse(resposta["tamanho"]!.ToJsonString(),
                NumberStyles.None, CultureInfo.InvariantCulture, out var tamanho) ||
            tamanho <= 0)
        {
            return null;
        }
        return new Oferta(versao, versaoMinima, url, sha256, tamanho);
    }

    /// <summary>
    /// Decide a partir da versão do programa em uso — comparada número a
    /// número, nunca como texto. Versão desconhecida é segura, não obriga.
    /// </summary>
    public static Decisao Decidir(string instalada, Oferta? oferta)
    {
        ArgumentNullException.ThrowIfNull(instalada);
        // An installed version that does not parse makes Comparar null and so gives Nada, as does
        // an equal or newer one. Example: installed 1.2.0 with offer 1.4.0 and minimum 1.3.0 gives
        // Obrigatoria; with minimum 1.1.0 it gives Opcional.
        if (oferta is null || Comparar(instalada, oferta.Versao) is null or >= 0)
        {
            return Decisao.Nada;
        }
        if (oferta.VersaoMinima is not null && Comparar(instalada, oferta.VersaoMinima) < 0)
        {
            return Decisao.Obrigatoria;
        }
        return Decisao.Opcional;
    }

    /// <summary>
    /// Qual versão é maior — comparada número a número, nunca como texto;
    /// null quando alguma delas não é versão.
    /// </summary>
    public static int? Comparar(string a, string b)
    {
        var x = Partes(a);
        var y = Partes(b);
        if (x is null || y is null)
        {
            return null;
        }
        // Example: "1.10.0" against "1.9.3" gives [1,10,0] and [1,9,3]; at the second position 10
        // > 9, so the result is 1, where comparing as text would call 1.10.0 the older one.
        for (var i = 0; i < 3; i++)
        {
            if (x[i] != y[i])
            {
                return x[i] < y[i] ? -1 : 1;
            }
        }
        return 0;
    }

    /// <summary>Três números, separados por ponto, sem espaço.</summary>
    private static int[]? Partes(string? versao)
    {
        var bits = (versao ?? string.Empty).Split('.');
        if (bits.Length != 3)
        {
            return null;
        }
        var partes = new int[3];
        for (var i = 0; i < 3; i++)
        {
            var bit = bits[i];
            // At most nine digits keeps every part below int's limit, and the digit test refuses
            // signs, spaces and empty parts such as the middle of "1..2".
            if (bit.Length is 0 or > 9 || !bit.All(char.IsAsciiDigit) ||
                !int.TryParse(bit, NumberStyles.None, CultureInfo.InvariantCulture,
                    out partes[i]))
            {
                return null;
            }
        }
        return partes;
    }

    /// <summary>
    /// Only lowercase hex passes, matching the lowercase hash text the download compares against.
    /// </summary>
    private static bool Sha256Valido(string? sha) =>
        sha is { Length: 64 } && sha.All(static c => char.IsAsciiDigit(c) ||
                                                     c is >= 'a' and <= 'f');

    /// <summary>O texto do campo, ou null quando não é texto.</summary>
    private static string? Texto(JsonObject objeto, string campo) =>
        objeto[campo]?.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? objeto[campo]!.GetValue<string>()
            : null;
}
