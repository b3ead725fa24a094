/*
 * Listens on an ephemeral loopback port for the browser's return from the login and hands back the
 * decoded query of the first GET /retorno request. The constructor binds the listener and exposes
 * Porta, so the redirect address can be built before the authorize request exists. Esperar then
 * accepts connections one at a time until one yields a query, or until the deadline or the
 * caller's cancellation ends the wait. Each connection goes through Atender, which reads only the
 * request line through PrimeiraLinha, parses it with Consulta and answers 200 with a closing page
 * or 404.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Orquestrador.Base;

/// <summary>Ouve o retorno do login na porta do loopback.</summary>
/// <remarks>
/// <para>
/// O pedido de <c>oauth/authorize</c> só é gerado depois de a porta existir: ela é efêmera, e o
/// <c>redirect_uri</c> precisa casar com a que está ouvindo. O navegador cai em <c>/retorno</c> com os
/// parâmetros na query string e recebe uma página de "pode fechar".
/// </para>
/// <para>
/// O <see cref="TcpListener"/> nasce em 127.0.0.1, que é de onde o navegador que foi até o Jira volta.
/// </para>
/// </remarks>
public sealed class Retorno : IDisposable
{
    /// <summary>Teto da primeira linha da requisição. Passou disso, não é navegador.</summary>
    private const int TetoDaLinha = 16_384;

    /// <summary>A página servida ao navegador assim que o retorno chega.</summary>
    private const string Pagina =
        "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Agents Hub Orquestrador</title></head>"
        + "<body style=\"font-family: system-ui, sans-serif; text-align: center; padding: 48px\">"
        + "<h1>Agents Hub Orquestrador</h1><p>Pode fechar esta aba e voltar ao app.</p></body></html>";

    private readonly TcpListener ouvinte;

    /// <summary>Abre o ouvinte no loopback, na porta que o sistema der: sempre livre, nunca chumbada.</summary>
    public Retorno()
    {
        // Port 0 asks the operating system for a free port, which is read back only after Start
        // has bound the endpoint.
        ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        Porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
    }

    /// <summary>O número da porta, para montar o <c>redirect_uri</c>.</summary>
    public int Porta { get; }

    /// <summary>Fecha o ouvinte; use num bloco <c>using</c> para não deixar a porta aberta.</summary>
    public void Dispose()
        => ouvinte.Dispose();

    /// <summary>Espera o retorno do login até o prazo estourar.</summary>
    /// <remarks>Uma conexão estranha não encerra a espera: ela é respondida com 404 e o ouvinte continua
    /// até a coisa certa chegar — a porta é efêmera, e um varredor dela não pode custar o login do usuário.</remarks>
    /// <returns>A query da requisição que chegou — os parâmetros, já decodificados —, ou <c>null</c> se o prazo estourou.</returns>
    public async Task<IReadOnlyDictionary<string, string>?> Esperar(TimeSpan prazo, CancellationToken cancelar)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        // Either the caller's token or the prazo deadline cancels the accept, and both end in the
        // filtered catch below.
        limite.CancelAfter(prazo);

        while (true)
        {
            TcpClient cliente;

            try
            {
                cliente = await ouvinte.AcceptTcpClientAsync(limite.Token).ConfigureAwait(false);
            }
            catch (Exception) when (limite.IsCancellationRequested)
            {
                // This filter is tested first, so any exception raised after cancellation,
                // including OperationCanceledException, counts as the deadline passing. Exception
                // types not listed here propagate to the caller.
                return null;
            }
            // Um laço de espera: o erro é ENTRADA a tratar, não SAÍDA a propagar. Dispose corrido entra aqui
            // e vira "prazo estourado" — a espera sempre TERMINA, `null` sempre VOLTA, que é o contrato.
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch (SocketException)
            {
                return null;
            }

            // Each connection is disposed after its answer, whether or not it carried the query.
            using (cliente)
            {
                var consulta = await Atender(cliente, limite.Token).ConfigureAwait(false);

                // A null result (wrong method, wrong path or unreadable line) keeps the loop
                // accepting until the deadline.
                if (consulta is not null)
                {
                    return consulta;
                }
            }
        }
    }

    /// <summary>Lê a query que veio no <c>GET /retorno</c>, já decodificada.</summary>
    /// <returns>Os parâmetros do <c>/retorno</c>, ou <c>null</c> se a linha não for a requisição certa.</returns>
    public static IReadOnlyDictionary<string, string>? Consulta(string linha)
    {
        ArgumentNullException.ThrowIfNull(linha);

        // The line must be exactly method, target and version separated by single spaces. For
        // example, "GET /retorno?code=a%20b&state=x HTTP/1.1" yields code "a b" and state "x".
        var partes = linha.Split(' ');

        if (partes.Length != 3 || partes[0] != "GET")
        {
            return null;
        }

        var alvo = partes[1];
        var interrogacao = alvo.IndexOf('?', StringComparison.Ordinal);
        var caminho = interrogacao < 0 ? alvo : alvo[..interrogacao];

        // The path must match exactly, so "/retorno/" or "/Retorno" returns null and gets a 404.
        if (caminho != "/retorno")
        {
            return null;
        }

        var parametros = new Dictionary<string, string>(StringComparer.Ordinal);

        if (interrogacao < 0)
        {
            // A bare /retorno returns an empty, non-null dictionary, which still ends the wait and
            // gets a 200.
            return parametros;
        }

        foreach (var par in alvo[(interrogacao + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var igual = par.IndexOf('=', StringComparison.Ordinal);
            // A pair without '=' becomes a name with an empty value: "a&b=1" gives a as "" and b
            // as "1".
            var nome = Decodificar(igual < 0 ? par : par[..igual]);
            var valor = igual < 0 ? string.Empty : Decodificar(par[(igual + 1)..]);

            // A primeira ocorrência ganha; não há caso em que sobrescrever seja melhor informação.
            parametros.TryAdd(nome, valor);
        }

        return parametros;
    }

    /// <summary>Decodifica um valor da query string: <c>+</c> vira espaço, <c>%XX</c> vira byte.</summary>
    /// <remarks>Valor malformado não anula o login: devolve vazio, e a verificação a jusante decide.</remarks>
    private static string Decodificar(string texto)
    {
        try
        {
            // '+' is replaced before unescaping, so a literal plus survives only when sent as %2B.
            return Uri.UnescapeDataString(texto.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>Atende uma conexão: lê a linha, responde e diz pela query recebida o que fazer com o retorno.</summary>
    /// <returns>A query do <c>GET /retorno</c> — já decodificada — ou <c>null</c> se a conexão não era o retorno.</returns>
    private static async Task<IReadOnlyDictionary<string, string>?> Atender(TcpClient cliente, CancellationToken cancelar)
    {
        // The result is declared outside the try, so a query parsed before a failed write is still
        // returned.
        IReadOnlyDictionary<string, string>? consulta = null;

        try
        {
            var fluxo = cliente.GetStream();

            // O prazo de dez segundos cobre a conexão que para no meio sem prender a espera; o fim da
            // espera também entra no link e cancela tudo aqui.
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
            // Each connection gets its own ten-second limit, also linked to the wait's token.
            prazo.CancelAfter(TimeSpan.FromSeconds(10));

            var linha = await PrimeiraLinha(fluxo, prazo.Token).ConfigureAwait(false);
            consulta = linha is null ? null : Consulta(linha);

            var corpo = consulta is null ? "Não encontrado." : Pagina;
            var bytes = Encoding.UTF8.GetBytes(corpo);
            // Content-Length is the UTF-8 byte count of the body, which differs from its character
            // count for the 404 text because "ã" takes two bytes.
            var resposta =
                $"HTTP/1.1 {(consulta is null ? "404 Not Found" : "200 OK")}\r\n"
                + "Content-Type: text/html; charset=utf-8\r\n"
                + $"Content-Length: {bytes.Length.ToString(CultureInfo.InvariantCulture)}\r\n"
                + "Cache-Control: no-store\r\n"
                + "Connection: close\r\n\r\n";

            // The headers are pure ASCII, so encoding them separately from the body keeps
            // Content-Length exact.
            await fluxo.WriteAsync(Encoding.ASCII.GetBytes(resposta), prazo.Token).ConfigureAwait(false);
            await fluxo.WriteAsync(bytes, prazo.Token).ConfigureAwait(false);
        }
        // A espera TERMINA, sempre: uma conexão de varredor, de fim sem a primeira linha ou estourada no
        // prazo, é ENTRADA tratada aqui, e o laço de `Esperar` segue para o próximo pedido.
        catch (Exception)
        {
            // Conexão que caiu não prova nada: o laço de Esperar espera o próximo pedido, pela porta de
            // escuta.
        }

        return consulta;
    }

    /// <summary>Lê a primeira linha da requisição assim que ela chega, sem juntar o resto do cabeçalho.</summary>
    /// <remarks>Se todos os bytes disponíveis chegaram sem um CRLF, continua lendo; o teto protege contra leitura infinita.</remarks>
    private static async Task<string?> PrimeiraLinha(NetworkStream fluxo, CancellationToken cancelar)
    {
        var buffer = new byte[TetoDaLinha];
        var total = 0;

        // The loop ends when the 16,384-byte buffer is full; a request line that long without CRLF
        // gives null, and so a 404.
        while (total < buffer.Length)
        {
            // Each read appends at total, so a CRLF split across two reads is still found.
            var lidos = await fluxo.ReadAsync(buffer.AsMemory(total), cancelar).ConfigureAwait(false);

            if (lidos == 0)
            {
                // The peer closed before sending a full line, so there is no request.
                return null;
            }

            total += lidos;

            // Every pass rescans from the start, which is what catches a CR that ended the
            // previous read.
            for (var i = 0; i + 1 < total; i++)
            {
                if (buffer[i] == 0x0d && buffer[i + 1] == 0x0a)
                {
                    // Returns only the bytes before the CR; the headers and anything else after
                    // the CRLF are ignored.
                    return Encoding.UTF8.GetString(buffer, 0, i);
                }
            }
        }

        return null;
    }
}
