/*
 * Runs an HTTP/1.1 server that listens only on loopback and answers one request per TCP connection
 * before closing it. The constructor starts the listener and a background accept loop. Each client
 * is handled on a pool thread by Atender, which reads the header block, checks the Host header and
 * then routes the request to the panel JSON, the token-checked action endpoint or a static file
 * from the interface folder. HTML files get this instance's Token injected as a meta tag, and
 * actions run only when that token comes back in a header. LigarPainel may be called after the
 * server starts; until then both API endpoints answer 503.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Orquestrador.Base
{
    public sealed class Servidor : IDisposable
    {
        /// <summary>
        /// Upper bound in bytes for the request line plus headers; a header block whose blank line
        /// does not arrive within it is treated as unreadable and gets 400.
        /// </summary>
        const int TetoDoCabecalho = 8192;
        /// <summary>
        /// Largest Content-Length accepted for an action body; anything larger makes Tamanho throw,
        /// and the request gets 400.
        /// </summary>
        const int TetoDoCorpo = 65536;

        readonly TcpListener ouvinte;
        readonly CancellationTokenSource fim = new();
        readonly string pasta;
        /// <summary>
        /// Set by LigarPainel and read without locking by request threads, which copy it to a local
        /// first. Stays null until LigarPainel runs.
        /// </summary>
        Func<JsonObject>? painel;
        Func<JsonObject, Task<string>>? acao;

        public Servidor(string pastaDaInterface, int porta)
        {
            ArgumentNullException.ThrowIfNull(pastaDaInterface);

            // Port 0 is accepted and lets the system choose a free port; Ponto then reports the
            // port actually bound.
            if (porta < 0 || porta > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(porta));
            }

            this.pasta = Path.GetFullPath(pastaDaInterface);
            // 32 hex digits without dashes, new for every instance, so a page served by an earlier
            // instance carries a token this one rejects.
            this.Token = Guid.NewGuid().ToString("N");

            // The object is never returned when this throws, so Dispose will never run, and the
            // token source from the field initializer is disposed here instead.
            if (!File.Exists(System.IO.Path.Combine(this.pasta, "index.html")))
            {
                this.fim.Dispose();
                throw new DirectoryNotFoundException("Não achei as telas.");
            }

            // Bound to loopback only, so connections from other machines cannot reach the
            // listener.
            this.ouvinte = new TcpListener(System.Net.IPAddress.Loopback, porta);

            try
            {
                this.ouvinte.Start();
            }
            catch
            {
                this.ouvinte.Dispose();
                this.fim.Dispose();
                throw;
            }

            this.Ponto = (System.Net.IPEndPoint)this.ouvinte.LocalEndpoint;
            // The accept loop runs in the background and its task is not awaited; it stops when
            // Dispose cancels fim.
            _ = this.Aceitar(this.fim.Token);
        }

        public System.Net.IPEndPoint Ponto { get; }

        public Uri Endereco => new("http://127.0.0.1:" + this.Ponto.Port.ToString(CultureInfo.InvariantCulture) + "/");

        public Uri Pagina => new(this.Endereco, "interface/");

        public string Token { get; }

        public void LigarPainel(Func<JsonObject> painel, Func<JsonObject, Task<string>> acao)
        {
            ArgumentNullException.ThrowIfNull(painel);
            ArgumentNullException.ThrowIfNull(acao);

            this.painel = painel;
            this.acao = acao;
        }

        public void Dispose()
        {
            // Cancels before disposing the listener, so the accept loop sees cancellation in its
            // first catch and leaves instead of trying again.
            this.fim.Cancel();
            this.ouvinte.Dispose();
            this.fim.Dispose();
            GC.SuppressFinalize(this);
        }

        async Task Aceitar(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient cliente;

                try
                {
                    cliente = await this.ouvinte.AcceptTcpClientAsync(token).ConfigureAwait(false);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    break;
                }

                // Each client is served on a pool thread, so a slow client does not hold up
                // accepting others.
                _ = Task.Run(() => this.Atender(cliente), CancellationToken.None);
            }
        }

        void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    using NetworkStream fluxo = cliente.GetStream();
                    // Blocking reads and writes give up after five seconds; the exception that
                    // follows reaches the catch below, and the connection is closed without a
                    // response.
                    fluxo.ReadTimeout = 5000;
                    fluxo.WriteTimeout = 5000;

                    (byte[] cabecalho, byte[] jaLido) = LerCabecalho(fluxo);

                    // A null header from LerCabecalho, whether the peer closed early or no blank
                    // line came within TetoDoCabecalho, fails here and gets 400.
                    if (!Pedido.Ler(cabecalho, out string metodo, out string caminho, out string? anfitriao, out var cabecalhos))
                    {
                        Escrever(fluxo, 400, "Bad Request", null, Array.Empty<byte>(), false);
                        return;
                    }

                    if (!this.AnfitriaoLocal(anfitriao))
                    {
                        Escrever(fluxo, 403, "Forbidden", null, Array.Empty<byte>(), false);
                        return;
                    }

                    // The query string is dropped only to match the two API paths; the static-file
                    // branch still receives the full caminho.
                    string no = CaminhoSemConsulta(caminho);

                    if (metodo == "GET" && no == "/api/painel")
                    {
                        this.ResponderPainel(fluxo);
                        return;
                    }

                    if (metodo == "POST" && no == "/acao")
                    {
                        ResponderAcao(fluxo, cabecalhos, jaLido);
                        return;
                    }

                    // Method names are compared case-sensitively, so a request with "get" lands
                    // here and gets 405.
                    if (metodo != "GET" && metodo != "HEAD")
                    {
                        Escrever(fluxo, 405, "Method Not Allowed", null, Array.Empty<byte>(), false);
                        return;
                    }

                    // Arquivos.Tentar gets the interface folder and the path including any query;
                    // false gives 404.
                    if (!Arquivos.Tentar(this.pasta, caminho, out string arquivo, out string tipo))
                    {
                        Escrever(fluxo, 404, "Not Found", null, Array.Empty<byte>(), false);
                        return;
                    }

                    byte[] corpo = File.ReadAllBytes(arquivo);

                    // Only HTML gets the token; every other file type is sent byte for byte.
                    if (tipo.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                    {
                        corpo = ComToken(corpo);
                    }

                    // HEAD sends the same headers, including the body's Content-Length, but no
                    // body.
                    Escrever(fluxo, 200, "OK", tipo, corpo, metodo == "HEAD");
                }
                catch (Exception)
                {
                }
            }
        }

        bool AnfitriaoLocal(string? anfitriao)
        {
            if (string.IsNullOrWhiteSpace(anfitriao))
            {
                return false;
            }

            string valor = anfitriao.Trim();
            int dois = valor.LastIndexOf(':');

            if (dois <= 0)
            {
                return false;
            }

            string host = valor[..dois];

            // NumberStyles.None rejects signs, spaces and separators, so "+80" or " 80" fail.
            if (!int.TryParse(valor[(dois + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int porta))
            {
                return false;
            }

            return porta == this.Ponto.Port
                && (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        }

        void ResponderPainel(NetworkStream fluxo)
        {
            // Copied to a local so that a concurrent LigarPainel cannot change it between the null
            // check and the call.
            Func<JsonObject>? quemFoi = this.painel;

            if (quemFoi is null)
            {
                Escrever(
                    fluxo,
                    503,
                    "Service Unavailable",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = "o painel ainda não está ligado" }),
                    false);
                return;
            }

            try
            {
                // quemFoi and TextoJson.Bytes both run before Escrever writes anything, so a
                // failure in either is answered only by the 500 below.
                Escrever(fluxo, 200, "OK", "application/json; charset=utf-8", TextoJson.Bytes(quemFoi()), false);
            }
            catch (Exception)
            {
                Escrever(
                    fluxo,
                    500,
                    "Internal Server Error",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = "não consegui ler o painel" }),
                    false);
            }
        }

        /// <summary>
        /// The token is checked first, then whether LigarPainel has run, and only then is the body
        /// read; a request without the token never has its body read or learns the panel state.
        /// </summary>
        void ResponderAcao(NetworkStream fluxo, Dictionary<string, string> cabecalhos, byte[] jaLido)
        {
            // The header name matches in any letter case because Pedido.Ler builds the dictionary
            // with OrdinalIgnoreCase.
            cabecalhos.TryGetValue("x-orq-token", out string? recebido);

            if (recebido is null || !Chamadas.Iguais(recebido, this.Token))
            {
                Escrever(
                    fluxo,
                    403,
                    "Forbidden",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = "pedido recusado" }),
                    false);
                return;
            }

            Func<JsonObject, Task<string>>? quemExecuta = this.acao;

            if (quemExecuta is null)
            {
                Escrever(
                    fluxo,
                    503,
                    "Service Unavailable",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = "o painel ainda não está ligado" }),
                    false);
                return;
            }

            JsonObject? pedido;

            try
            {
                byte[] corpo = LerCorpo(fluxo, jaLido, Tamanho(cabecalhos));
                // A missing or bad Content-Length, a cut-off body, an empty body, malformed JSON,
                // or JSON that is not an object all end as null and a 400.
                pedido = corpo.Length == 0 ? null : JsonNode.Parse(corpo) as JsonObject;
            }
            catch (Exception)
            {
                pedido = null;
            }

            if (pedido is null)
            {
                Escrever(
                    fluxo,
                    400,
                    "Bad Request",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = "pedido inválido" }),
                    false);
                return;
            }

            try
            {
                // Blocks this pool thread until the action finishes; its string is sent as
                // mensagem, and any exception's Message is sent back with 400.
                string resposta = quemExecuta(pedido).GetAwaiter().GetResult();

                Escrever(
                    fluxo,
                    200,
                    "OK",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = resposta }),
                    false);
            }
            catch (Exception erro)
            {
                Escrever(
                    fluxo,
                    400,
                    "Bad Request",
                    "application/json; charset=utf-8",
                    TextoJson.Bytes(new JsonObject { ["mensagem"] = erro.Message }),
                    false);
            }
        }

        /// <summary>
        /// Inserts the meta tag before the last "&lt;/head&gt;", matched in any case, or appends it
        /// to the end when there is none. For example, "&lt;head&gt;&lt;/head&gt;" becomes
        /// "&lt;head&gt;&lt;meta name="orq-token" content="…"&gt;&lt;/head&gt;".
        /// </summary>
        byte[] ComToken(byte[] corpo)
        {
            string texto = Encoding.UTF8.GetString(corpo);
            string meta = "<meta name=\"orq-token\" content=\"" + this.Token + "\">";
            int fim = texto.LastIndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            texto = fim >= 0 ? texto.Insert(fim, meta) : texto + meta;

            return Encoding.UTF8.GetBytes(texto);
        }

        /// <summary>
        /// Reads until the first CR LF CR LF and returns the bytes before it, plus any bytes read
        /// past it, which are the start of the body. For example, a 100-byte read with the blank
        /// line at index 90 gives a 90-byte header and 100 − 94 = 6 leftover bytes. The header is
        /// null if the peer closes first or the buffer fills without a blank line.
        /// </summary>
        internal static (byte[] Cabecalho, byte[] UltimoIndice) LerCabecalho(NetworkStream fluxo)
        {
            byte[] buffer = new byte[TetoDoCabecalho];
            int contagem = 0;

            while (contagem < buffer.Length)
            {
                int lido = fluxo.Read(buffer, contagem, buffer.Length - contagem);

                if (lido == 0)
                {
                    return (null!, Array.Empty<byte>());
                }

                contagem += lido;

                // The scan restarts at 0 after every read, so a terminator split across two reads
                // is still found.
                for (int indice = 0; indice + 3 < contagem; indice++)
                {
                    if (buffer[indice] == 13 && buffer[indice + 1] == 10 && buffer[indice + 2] == 13 && buffer[indice + 3] == 10)
                    {
                        byte[] cabecalho = new byte[indice];
                        Buffer.BlockCopy(buffer, 0, cabecalho, 0, indice);

                        int sobra = contagem - (indice + 4);
                        byte[] jaLido = new byte[sobra];

                        if (sobra > 0)
                        {
                            Buffer.BlockCopy(buffer, indice + 4, jaLido, 0, sobra);
                        }

                        return (cabecalho, jaLido);
                    }
                }
            }

            return (null!, Array.Empty<byte>());
        }

        /// <summary>
        /// Content-Length is required for actions; a header that is absent, not plain digits, or
        /// above TetoDoCorpo makes this throw, and ResponderAcao turns that into 400.
        /// </summary>
        static int Tamanho(Dictionary<string, string> cabecalhos)
        {
            if (!cabecalhos.TryGetValue("content-length", out string? texto)
                || !int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out int tamanho)
                || tamanho < 0
                || tamanho > TetoDoCorpo)
            {
                throw new InvalidOperationException("pedido inválido");
            }

            return tamanho;
        }

        /// <summary>
        /// Uses the leftover header bytes first, then reads the rest from the stream; leftover
        /// bytes beyond tamanho are ignored. For example, with tamanho 20 and 6 leftover bytes, it
        /// reads the remaining 14. If the stream closes before tamanho bytes arrive, it throws.
        /// </summary>
        static byte[] LerCorpo(NetworkStream fluxo, byte[] jaLido, int tamanho)
        {
            byte[] corpo = new byte[tamanho];
            int aproveitado = Math.Min(jaLido.Length, tamanho);

            if (aproveitado > 0)
            {
                Buffer.BlockCopy(jaLido, 0, corpo, 0, aproveitado);
            }

            int contagem = aproveitado;

            while (contagem < tamanho)
            {
                int lido = fluxo.Read(corpo, contagem, tamanho - contagem);

                if (lido == 0)
                {
                    throw new IOException("corpo cortado");
                }

                contagem += lido;
            }

            return corpo;
        }

        static string CaminhoSemConsulta(string caminho)
        {
            int fim = caminho.IndexOf('?', StringComparison.Ordinal);

            return fim < 0 ? caminho : caminho[..fim];
        }

        /// <summary>
        /// Content-Length always reflects corpo, even when soCabecalho suppresses the body, which
        /// is how HEAD is answered. Connection: close matches the one-request-per-connection
        /// handling.
        /// </summary>
        static void Escrever(NetworkStream fluxo, int status, string motivo, string? tipo, byte[] corpo, bool soCabecalho)
        {
            StringBuilder cabecalho = new();
            cabecalho.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(motivo).Append("\r\n");

            if (tipo is not null)
            {
                cabecalho.Append("Content-Type: ").Append(tipo).Append("\r\n");
            }

            cabecalho.Append("Content-Length: ").Append(corpo.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            cabecalho.Append("Cache-Control: no-store\r\n");
            cabecalho.Append("X-Content-Type-Options: nosniff\r\n");
            cabecalho.Append("Connection: close\r\n\r\n");

            fluxo.Write(Encoding.ASCII.GetBytes(cabecalho.ToString()));

            if (!soCabecalho && corpo.Length > 0)
            {
                fluxo.Write(corpo);
            }
        }

        internal static class Pedido
        {
            /// <summary>
            /// Decodes the header block as ASCII. The request line must split on single spaces into
            /// exactly three parts, with a path starting with '/': "GET / HTTP/1.1" passes, but two
            /// spaces between parts do not. Header lines with no colon, or one at the start, are
            /// skipped, and a repeated header keeps its last value, Host included.
            /// </summary>
            internal static bool Ler(byte[] cabecalho, out string metodo, out string caminho, out string? anfitriao, out Dictionary<string, string> cabecalhos)
            {
                metodo = string.Empty;
                caminho = string.Empty;
                anfitriao = null;
                cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (cabecalho is null || cabecalho.Length == 0)
                {
                    return false;
                }

                string texto = Encoding.ASCII.GetString(cabecalho);
                string[] linhas = texto.Split("\r\n", StringSplitOptions.None);
                string[] pedido = linhas[0].Split(' ', StringSplitOptions.None);

                if (pedido.Length != 3 || pedido[1].Length == 0 || pedido[1][0] != '/')
                {
                    return false;
                }

                metodo = pedido[0];
                caminho = pedido[1];

                for (int indice = 1; indice < linhas.Length; indice++)
                {
                    int dois = linhas[indice].IndexOf(':');

                    if (dois <= 0)
                    {
                        continue;
                    }

                    string nome = linhas[indice][..dois].Trim();
                    string valor = linhas[indice][(dois + 1)..].Trim();
                    cabecalhos[nome] = valor;

                    if (nome.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    {
                        anfitriao = valor;
                    }
                }

                return true;
            }
        }
    }
}
