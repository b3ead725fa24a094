/*
 * Listens for the Portal's signed calls on the address and port it is given and answers one
 * request per TCP connection, each handled on a pool thread. It reads the header block and a body
 * by Content-Length within fixed bounds, gives up on a read after the given time, and answers with
 * what Chamadas.Atender returns. When the Portal's address is given, a connection from any other
 * address is closed without reaching Chamadas. Abrir throws when the port cannot be opened.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Orquestrador.Base;

/// <summary>A escuta das chamadas assinadas do Portal.</summary>
public sealed class Escuta : IDisposable
{
    /// <summary>
    /// Upper bound in bytes for the request line plus headers.
    /// </summary>
    private const int TetoDoCabecalho = 8192;
    /// <summary>
    /// Largest body accepted; a command is a small JSON object.
    /// </summary>
    private const int TetoDoCorpo = 65536;

    private readonly TcpListener ouvinte;
    private readonly CancellationTokenSource fim = new();
    private readonly IPAddress? portal;
    private readonly TimeSpan tempo;
    private readonly Chamadas chamadas;

    private Escuta(TcpListener ouvinte, IPAddress? portal, TimeSpan tempo, Chamadas chamadas)
    {
        this.ouvinte = ouvinte;
        this.portal = portal;
        this.tempo = tempo;
        this.chamadas = chamadas;
        Ponto = (IPEndPoint)ouvinte.LocalEndpoint;
        _ = Aceitar(fim.Token);
    }

    /// <summary>O endereço e a porta em que a escuta ficou.</summary>
    public IPEndPoint Ponto { get; }

    /// <summary>Abre a escuta; lança quando a porta não abre.</summary>
    public static Escuta Abrir(IPAddress endereco, int porta, string? ipDoPortal, TimeSpan tempo, Chamadas chamadas)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        ArgumentNullException.ThrowIfNull(chamadas);
        IPAddress? portal = string.IsNullOrEmpty(ipDoPortal) ? null : IPAddress.Parse(ipDoPortal);
        var ouvinte = new TcpListener(endereco, porta);
        try
        {
            ouvinte.Start();
        }
        catch
        {
            ouvinte.Dispose();
            throw;
        }

        return new Escuta(ouvinte, portal, tempo, chamadas);
    }

    public void Dispose()
    {
        fim.Cancel();
        ouvinte.Dispose();
        fim.Dispose();
    }

    private async Task Aceitar(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient cliente;
            try
            {
                cliente = await ouvinte.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                break;
            }

            _ = Task.Run(() => Atender(cliente), CancellationToken.None);
        }
    }

    private async Task Atender(TcpClient cliente)
    {
        using (cliente)
        {
            try
            {
                // Uma conexão de fora do endereço do Portal fecha sem resposta.
                if (portal is not null
                    && (cliente.Client.RemoteEndPoint is not IPEndPoint remoto || !remoto.Address.MapToIPv4().Equals(portal.MapToIPv4())))
                {
                    return;
                }

                using NetworkStream fluxo = cliente.GetStream();
                int limite = (int)Math.Min(int.MaxValue, Math.Max(1, tempo.TotalMilliseconds));
                fluxo.ReadTimeout = limite;
                fluxo.WriteTimeout = limite;

                PedidoHttp? pedido = Ler(fluxo);
                (int codigo, byte[] corpo) = pedido is null
                    ? (400, TextoJson.Bytes(new System.Text.Json.Nodes.JsonObject { ["ok"] = false }))
                    : await chamadas.Atender(pedido).ConfigureAwait(false);
                Escrever(fluxo, codigo, corpo);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Reads the header block up to the blank line and then the body by Content-Length; null when
    /// the request cannot be read within the bounds.
    /// </summary>
    private static PedidoHttp? Ler(NetworkStream fluxo)
    {
        byte[] buffer = new byte[TetoDoCabecalho];
        int contagem = 0;
        int fimDoCabecalho = -1;
        while (fimDoCabecalho < 0 && contagem < buffer.Length)
        {
            int lido = fluxo.Read(buffer, contagem, buffer.Length - contagem);
            if (lido == 0)
            {
                return null;
            }

            contagem += lido;
            for (int indice = 0; indice + 3 < contagem; indice++)
            {
                if (buffer[indice] == 13 && buffer[indice + 1] == 10 && buffer[indice + 2] == 13 && buffer[indice + 3] == 10)
                {
                    fimDoCabecalho = indice;
                    break;
                }
            }
        }

        if (fimDoCabecalho < 0)
        {
            return null;
        }

        string[] linhas = Encoding.ASCII.GetString(buffer, 0, fimDoCabecalho).Split("\r\n");
        string[] inicio = linhas[0].Split(' ');
        if (inicio.Length != 3 || !inicio[1].StartsWith('/'))
        {
            return null;
        }

        var cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string linha in linhas.Skip(1))
        {
            int dois = linha.IndexOf(':');
            if (dois > 0)
            {
                cabecalhos[linha[..dois].Trim()] = linha[(dois + 1)..].Trim();
            }
        }

        int tamanho = 0;
        if (cabecalhos.TryGetValue("Content-Length", out string? texto)
            && (!int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out tamanho) || tamanho > TetoDoCorpo))
        {
            return null;
        }

        byte[] corpo = new byte[tamanho];
        int jaLido = Math.Min(contagem - (fimDoCabecalho + 4), tamanho);
        Buffer.BlockCopy(buffer, fimDoCabecalho + 4, corpo, 0, jaLido);
        while (jaLido < tamanho)
        {
            int lido = fluxo.Read(corpo, jaLido, tamanho - jaLido);
            if (lido == 0)
            {
                return null;
            }

            jaLido += lido;
        }

        return new PedidoHttp(inicio[0], inicio[1], cabecalhos, corpo);
    }

    private static void Escrever(NetworkStream fluxo, int codigo, byte[] corpo)
    {
        string motivo = codigo switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            409 => "Conflict",
            _ => "Error",
        };
        string cabecalho = "HTTP/1.1 " + codigo.ToString(CultureInfo.InvariantCulture) + " " + motivo + "\r\n"
            + "Content-Type: application/json; charset=utf-8\r\n"
            + "Content-Length: " + corpo.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
            + "Connection: close\r\n\r\n";
        fluxo.Write(Encoding.ASCII.GetBytes(cabecalho));
        fluxo.Write(corpo);
    }
}
