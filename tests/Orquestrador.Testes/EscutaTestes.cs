/*
 * Job: the Portal commands this machine. Signed calls over TCP to the listener that the machine
 * loop opens, and the refusals the listener and Chamadas give.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Orquestrador.Base;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// Starts a Maquina with its listener on a free loopback port and talks to it with hand-written
/// HTTP over raw TCP. Pedir takes the signing function as a parameter, so one helper sends both
/// valid and invalid signatures. The test checks that a signed pause command reaches the cycle file
/// and the status call. It then checks that a repeated id, a bad signature, an unknown path and
/// another source address are each refused.
/// </summary>
public class EscutaTestes
{
    /// <summary>Um pedido HTTP cru pela conexão TCP, a partir do endereço de origem dado; null quando a conexão fecha sem resposta.</summary>
    private static async Task<(int Codigo, JsonObject? Corpo)?> Pedir(int porta, string metodo, string caminho, string? corpo,
        Func<string, string, string, byte[], string?> assinar, string? id = null, IPAddress? origem = null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(corpo ?? string.Empty);
        string momento = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        id ??= Guid.NewGuid().ToString("D");
        // Binding to origem with port 0 lets the OS pick the local port while fixing the source
        // address; this is how the last assertion calls from 127.0.0.2.
        using var cliente = new TcpClient(new IPEndPoint(origem ?? IPAddress.Loopback, 0));
        await cliente.ConnectAsync(IPAddress.Loopback, porta);
        using var fluxo = cliente.GetStream();
        // The signature covers the method, the path, the timestamp and id joined by a pipe, and
        // the body bytes. The same timestamp and id also go out as headers.
        string cabecalho = metodo + " " + caminho + " HTTP/1.1\r\nHost: 127.0.0.1\r\nX-AH-Maquina: maquina-teste\r\n"
            + "X-AH-Momento: " + momento + "\r\nX-AH-Id: " + id + "\r\nX-AH-Assinatura: " + assinar(metodo, caminho, momento + "|" + id, bytes)
            + "\r\nContent-Length: " + bytes.Length + "\r\n\r\n";
        await fluxo.WriteAsync(Encoding.ASCII.GetBytes(cabecalho).Concat(bytes).ToArray());
        // ReadToEndAsync returns only when the listener closes the connection, so an empty read
        // means it closed without answering.
        string resposta = await new StreamReader(fluxo).ReadToEndAsync();
        if (resposta.Length == 0) return null;
        // The status code is the second space-separated token of the status line, and the body is
        // whatever follows the first blank line.
        int codigo = int.Parse(resposta.Split(' ')[1]);
        return (codigo, JsonNode.Parse(resposta[(resposta.IndexOf("\r\n\r\n") + 4)..]) as JsonObject);
    }

    [Fact]
    public async Task O_portal_pausa_a_maquina_por_chamada_assinada()
    {
        string pasta = Bancada.PastaNova();
        File.WriteAllText(Path.Combine(pasta, ProjetoPortal.Arquivo), "{\"projeto\":\"AH\"}");
        var cofre = new CofreNaMemoria();
        // A 32-byte random key, base64url-encoded without padding, stored under the item name that
        // Chamadas uses.
        string chave = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        cofre.Guardar(Chamadas.ItemDaChave, chave);
        int porta = Bancada.PortaLivre();
        using var maquina = new Maquina(new Uri("https://portal.invalid/"), "laboratorio", "maquina-teste", pasta, "1.0.0", cofre,
            endereco: "http://127.0.0.1:" + porta, ipDoPortal: "127.0.0.1");
        maquina.Ligar();
        Func<string, string, string, byte[], string?> assinado = (metodo, caminho, momentoEId, corpo) =>
            Chamadas.Assinatura(chave, metodo, caminho, momentoEId.Split('|')[0], momentoEId.Split('|')[1], corpo);
        // Waits until the listener accepts TCP connections before sending anything.
        Assert.True(await Bancada.Esperar(() =>
        {
            try { using var teste = new TcpClient("127.0.0.1", porta); return true; }
            catch (SocketException) { return false; }
        }));

        string id = Guid.NewGuid().ToString("D");
        string comando = "{\"id\":\"" + id + "\",\"acao\":\"pausar\",\"motivo\":\"manutenção\"}";
        var pausar = await Pedir(porta, "POST", Chamadas.ComandosCaminho, comando, assinado, id);
        Assert.Equal(200, pausar!.Value.Codigo);
        Assert.True(pausar.Value.Corpo!["ok"]!.GetValue<bool>());
        var ciclo = JsonNode.Parse(File.ReadAllText(Path.Combine(pasta, Maquina.ArquivoDoCiclo)))!;
        Assert.Equal("manutenção", ciclo["pausada"]!["motivo"]!.GetValue<string>());
        var situacao = await Pedir(porta, "GET", Chamadas.SituacaoCaminho, null, assinado);
        Assert.Equal("pausada", situacao!.Value.Corpo!["situacao"]!.GetValue<string>());

        // Resending the same id is refused with 409 even though its signature is valid.
        Assert.Equal(409, (await Pedir(porta, "POST", Chamadas.ComandosCaminho, comando, assinado, id))!.Value.Codigo);
        Assert.Equal(401, (await Pedir(porta, "GET", Chamadas.SituacaoCaminho, null, (_, _, _, _) => "v1=00"))!.Value.Codigo);
        Assert.Equal(404, (await Pedir(porta, "GET", "/ah/v1/outra", null, assinado))!.Value.Codigo);
        Assert.Null(await Pedir(porta, "GET", Chamadas.SituacaoCaminho, null, assinado, origem: IPAddress.Parse("127.0.0.2")));
    }
}
