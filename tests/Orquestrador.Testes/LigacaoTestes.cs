/*
 * Jobs: registration and event upload to the Portal (the machine loop as Programa joins it, against
 * the Portal stand-in), the Portal's refusals that the upload rests on, and the card cycle's Jira
 * client (Jira.Conectar).
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Orquestrador.Base;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// The first test runs the machine loop against the test Portal with the cycle pass replaced by a
/// no-op, so only registration and the upload of a recorded run happen. The next test uses Recusa,
/// a handler that answers every request with one status code, to check how a queued event is held
/// back. A 429 sets a wait from Retry-After, and a 401 flags a new sign-in. The last test walks
/// Jira.Conectar through no token, a wrong token and the right one.
/// </summary>
public class LigacaoTestes
{
    [Fact]
    public async Task O_laco_da_maquina_faz_a_entrada_e_sobe_o_historico_ao_portal()
    {
        await using var portal = await Bancada.Subir();
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        using var sessao = await Bancada.EntrarEImportar(portal, pasta, cofre);
        string execucao = Guid.NewGuid().ToString("D");
        // A run recorded before the loop starts gives it an event to upload, found later by its
        // Id.
        new Historico(pasta).Gravar(new Execucao
        {
            Id = execucao, Chave = "AH-1", Projeto = "AH", Maquina = "maquina-teste", Etapa = "analise", Papel = "analista",
            Agente = "Analista", Ferramenta = "Claude Code", Inicio = DateTimeOffset.UtcNow, Termino = DateTimeOffset.UtcNow,
        });
        string endereco = "http://127.0.0.1:" + Bancada.PortaLivre();
        using var rede = Bancada.Rede(portal);
        // passada is a no-op so no card cycle runs; endereco is what the machine reports as its
        // own address.
        using var maquina = new Maquina(portal.Endereco, "laboratorio", "maquina-teste", pasta, "1.0.0", cofre,
            rede: rede, endereco: endereco, passada: () => Task.CompletedTask);
        maquina.Ligar();

        Assert.True(await Bancada.Esperar(() => portal.Eventos.ContainsKey(execucao)));
        var entrada = portal.Maquinas["maquina-teste"];
        // Registration carries the address, the version and the key that Ligacao kept in the
        // vault.
        Assert.Equal((endereco, "1.0.0", cofre.Obter(Orquestrador.Base.Ligacao.ItemDaChave)),
            (entrada["endereco"]!.GetValue<string>(), entrada["versao"]!.GetValue<string>(), entrada["chave"]!.GetValue<string>()));
        // Once contact is made, the panel shows a last-contact time and an empty upload queue.
        Assert.True(await Bancada.Esperar(() => maquina.Painel("http://127.0.0.1/")["portal"]!["ultimo_contato"] is not null));
        Assert.Equal(0, maquina.Painel("http://127.0.0.1/")["portal"]!["na_fila"]!.GetValue<int>());
    }

    /// <summary>O Portal de mentira que responde a todo pedido com o código dado e conta os pedidos.</summary>
    private sealed class Recusa(HttpStatusCode codigo, string? esperar = null) : HttpMessageHandler
    {
        public int Pedidos;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelar)
        {
            // Interlocked keeps the count right if requests overlap.
            Interlocked.Increment(ref Pedidos);
            var resposta = new HttpResponseMessage(codigo) { Content = new StringContent("{\"message\":\"não\"}", Encoding.UTF8, "application/json") };
            if (esperar is not null) resposta.Headers.Add("Retry-After", esperar);
            return Task.FromResult(resposta);
        }
    }

    private static (Ligacao Ligacao, Recusa Portal) Recusando(HttpStatusCode codigo, string? esperar = null)
    {
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        // A machine credential in the vault lets the upload proceed, and the one queued event
        // gives it something to send.
        cofre.Guardar(Sessao.ItemDaMaquina, "ah_credencial");
        var portal = new Recusa(codigo, esperar);
        var ligacao = new Ligacao(new Uri("https://portal.invalid/"), "laboratorio", "maquina-teste", "AH", "1.0.0", pasta, cofre, new Historico(pasta), portal);
        Assert.NotNull(ligacao.Evento("tarefa", "claude"));
        return (ligacao, portal);
    }

    [Fact]
    public async Task Um_429_segura_a_fila_ate_o_prazo_e_um_401_pede_nova_entrada()
    {
        var (devagar, portal) = Recusando(HttpStatusCode.TooManyRequests, "120");
        using (devagar)
        {
            await devagar.EnviarFila();
            var estado = JsonNode.Parse(devagar.EstadoEmJson())!;
            // A Retry-After of 120 seconds puts espera_ate more than 100 seconds ahead, which
            // leaves slack for the test's own run time.
            Assert.True(DateTimeOffset.Parse(estado["espera_ate"]!.GetValue<string>()) > DateTimeOffset.UtcNow.AddSeconds(100));
            Assert.Equal(429, estado["codigo"]!.GetValue<int>());
            await devagar.EnviarFila();
            // The second EnviarFila sends nothing while the wait lasts, so the handler saw only
            // one request.
            Assert.Equal(1, portal.Pedidos);
        }

        var (recusada, _) = Recusando(HttpStatusCode.Unauthorized);
        using (recusada)
        {
            await recusada.EnviarFila();
            // A 401 marks the state as needing a new sign-in.
            Assert.True(JsonNode.Parse(recusada.EstadoEmJson())!["reentrar"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task Conectar_confere_o_token_do_jira_do_cofre()
    {
        await using var portal = await Bancada.Subir();
        string site = portal.Endereco.AbsoluteUri.TrimEnd('/');
        using var rede = Bancada.Rede(portal);
        var cofre = new CofreNaMemoria();
        var semToken = await Assert.ThrowsAsync<ErroDoJira>(() => Jira.Conectar(site, portal.ContaDoJira, "AH", cofre, rede: rede));
        // With no Jira token in the vault, Conectar fails with no HTTP status, so Codigo is null.
        Assert.Null(semToken.Codigo);

        cofre.Guardar(ProjetoPortal.ItemDoJira, "token-errado");
        var recusado = await Assert.ThrowsAsync<ErroDoJira>(() => Jira.Conectar(site, portal.ContaDoJira, "AH", cofre, rede: rede));
        // The wrong token gets an answer from the Portal, and its 401 comes back in Codigo.
        Assert.Equal(401, recusado.Codigo);

        cofre.Guardar(ProjetoPortal.ItemDoJira, portal.TokenDoJira);
        using var jira = await Jira.Conectar(site, portal.ContaDoJira, "AH", cofre, rede: rede);
        // With the right token, Buscar lists the project's one card.
        Assert.Equal(["AH-1"], (await jira.Buscar()).Select(card => card.Chave));
    }
}
