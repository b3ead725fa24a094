/*
 * Maps a request path under /interface to a file inside a given folder and refuses anything that
 * could leave that folder. Relativo parses and decodes the path text alone and rejects unsafe
 * pieces. Tentar then resolves the result against the folder and repeats the containment check on
 * full paths. It accepts the file only if its extension has a content type, it exists and it is
 * small enough. Every refusal is a false return with empty outputs, and bad request text never
 * causes an exception.
 */
namespace Orquestrador.Base;

/// <summary>
/// Localiza um arquivo do acervo pelo pedido HTTP.
/// </summary>
/// <remarks>
/// A regra inteira cabe aqui e fica testável sem subir servidor:
/// o que chega é texto, e decidir "isso é do acervo ou não" não precisa de rede
/// nenhuma. <c>%2e%2e%2f</c> é decodificado aqui e recusado, e o caminho final
/// ainda é conferido contra a pasta.
/// </remarks>
 public static class Arquivos
{
    // Só estas extensões são servidas; outra extensão não é arquivo do acervo.
    private static readonly Dictionary<string, string> Tipos = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".woff2"] = "font/woff2",
        [".svg"] = "image/svg+xml",
        [".txt"] = "text/plain; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
    };

    /// <summary>
    /// Diz se <paramref name="caminhoHttp"/> aponta para arquivo dentro de
    /// <paramref name="pasta"/> e devolve o que servir.
    /// </summary>
    public static bool Tentar(string pasta, string caminhoHttp, out string arquivo, out string tipo)
    {
        ArgumentNullException.ThrowIfNull(pasta);
        // The outputs are cleared first, so every false return leaves them empty.
        arquivo = string.Empty;
        tipo = string.Empty;

        var relativo = Relativo(caminhoHttp);
        if (relativo is null)
        {
            return false;
        }

        // Pasta e candidato em caminho absoluto antes de comparar.
        var raiz = Path.GetFullPath(pasta);
        // '/' becomes the platform separator, and GetFullPath collapses any remaining . or .. so
        // the check below sees the real target. For example, folder C:\site and request
        // /interface/a.css give C:\site\a.css. The check appends a separator to the root so that
        // C:\site2\x does not pass.
        var candidato = Path.GetFullPath(Path.Combine(raiz, relativo.Replace('/', Path.DirectorySeparatorChar)));

        // A contenção: o candidato precisa ficar dentro da pasta, seja qual for o relativo.
        if (!candidato.StartsWith(raiz.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The extension is checked before existence, so a file with an unlisted extension is
        // refused even if it exists. The lookup ignores case, so .CSS also maps.
        if (!Tipos.TryGetValue(Path.GetExtension(candidato), out var tipoDoArquivo) || !File.Exists(candidato))
        {
            return false;
        }

        // Arquivo acima de 8.000.000 bytes não é servido.
        var tamanho = new FileInfo(candidato).Length;
        if (tamanho > 8_000_000)
        {
            return false;
        }

        arquivo = candidato;
        tipo = tipoDoArquivo;
        return true;
    }

    /// <summary>
    /// O pedido HTTP como caminho relativo, ou nulo se não aponta para o acervo.
    /// </summary>
    private static string? Relativo(string caminhoHttp)
    {
        // Null or empty text is refused here, which also covers Tentar, since it does not check
        // caminhoHttp itself.
        if (string.IsNullOrEmpty(caminhoHttp) || caminhoHttp[0] != '/')
        {
            return null;
        }

        // Query fora: não faz parte do caminho.
        var caminho = caminhoHttp;
        var interrogacao = caminhoHttp.IndexOf('?');
        if (interrogacao >= 0)
        {
            caminho = caminhoHttp[..interrogacao];
        }

        // Barra invertida e NUL ficam de fora antes de qualquer outra coisa:
        // no Windows a barra invertida vira separador de caminho.
        if (caminho.Contains('\\') || caminho.Contains('\0'))
        {
            return null;
        }

        // Só caminhos sob /interface são do acervo.
        if (!caminho.StartsWith("/interface", StringComparison.Ordinal))
        {
            return null;
        }

        // For example, '/interface' and '/interface/' both map to index.html, and
        // '/interface/css/a.css?v=2' becomes 'css/a.css'.
        var resto = caminho["/interface".Length..];
        if (resto.Length == 0 || resto == "/")
        {
            return "index.html";
        }

        // /interfacefoo é outra rota, não a raiz do acervo.
        if (resto[0] != '/')
        {
            return null;
        }
        // Dropping the leading slash keeps the result relative, so Path.Combine in Tentar does not
        // treat it as rooted.
        resto = resto[1..];
        if (resto.Length == 0)
        {
            return "index.html";
        }

        string decodificado;
        try
        {
            // %2e%2e%2f vira ../ aqui, e a verificação dos pedaços abaixo recusa.
            decodificado = Uri.UnescapeDataString(resto);
        }
        catch (UriFormatException)
        {
            // Escape malformado é pedido recusado, não exceção.
            return null;
        }

        // Escape decodificado pode trazer barra invertida ou NUL.
        if (decodificado.Contains('\\') || decodificado.Contains('\0'))
        {
            return null;
        }

        // Pedaço vazio, . e .. são recusados; nome com : também.
        foreach (var pedaco in decodificado.Split('/'))
        {
            // Checking after decoding also catches encoded forms: 'x/%2e%2e/y' decodes to 'x/../y'
            // and is refused. The empty-piece rule also refuses '//' and a trailing '/'. A colon
            // can name a drive or a file stream on Windows.
            if (pedaco.Length == 0 || pedaco == "." || pedaco == ".." || pedaco.Contains(':'))
            {
                return null;
            }
        }

        // The result still uses '/' separators; Tentar converts them to the platform separator.
        return decodificado;
    }
}
