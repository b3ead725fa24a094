/*
 * Listens for the Portal's signed calls on the address and port it is given and answers one
 * request per TCP connection, each handled on a pool thread. It reads the header block as Servidor
 * does and a body by Content-Length within a fixed bound, gives up on a read after the given time,
 * and answers with what Chamadas.Atender returns. When the Portal's address is given, a connection from any other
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
        // O cabeçalho é lido e interpretado como no servidor do painel.
        (byte[] cabecalho, byte[] sobra) = Servidor.LerCabecalho(fluxo);
        if (!Servidor.Pedido.Ler(cabecalho, out string metodo, out string caminho, out _, out var cabecalhos))
        {
            return null;
        }

        int tamanho = 0;
        if (cabecalhos.TryGetValue("Content-Length", out string? texto)
            && (!int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out tamanho) || tamanho > TetoDoCorpo))
        {
            return null;
        }

        byte[] corpo = new byte[tamanho];
        int jaLido = Math.Min(sobra.Length, tamanho);
        Buffer.BlockCopy(sobra, 0, corpo, 0, jaLido);
        while (jaLido < tamanho)
        {
            int lido = fluxo.Read(corpo, jaLido, tamanho - jaLido);
            if (lido == 0)
            {
                return null;
            }

            jaLido += lido;
        }

        return new PedidoHttp(metodo, caminho, cabecalhos, corpo);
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
