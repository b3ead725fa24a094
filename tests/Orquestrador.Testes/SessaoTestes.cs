/*
 * Jobs: sign in, resume, my projects, import a project, sign out; through Sessao and ProjetoPortal
 * as the window uses them, against the Portal stand-in. Then the exchange's error paths.
 */
using System.Net;
using System.Text;
using Orquestrador.Base;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// Signs in through Bancada against the test Portal and checks what Sessao and ProjetoPortal keep
/// afterwards: the connection, pairing, user name, project list, imported projection, Jira token
/// and clone. It also checks that Sair clears them. The last test drives the exchange alone.
/// Resposta answers every request with one fixed status and body, and Trocar starts a sign-in with
/// Comecar and finishes it with Concluir, using the state that Comecar issued. The refused,
/// unknown-state and wrong-name cases are checked for what Sessao leaves in the vault and folder.
/// </summary>
public class SessaoTestes
{
    [Fact]
    public async Task Entrar_pelo_portal_pareia_a_maquina_e_guarda_a_sessao()
    {
        await using var portal = await Bancada.Subir();
        var (sessao, resultado) = await Bancada.Entrar(portal, Bancada.PastaNova(), new CofreNaMemoria());
        using (sessao)
        {
            Assert.Equal(Entrada.Entrou, resultado.Tipo);
            Assert.True(sessao.Conectada);
            Assert.True(sessao.PareamentoValido());
            Assert.Equal("Ana Souza", sessao.Nome);
        }
    }

    [Fact]
    public async Task Retomar_renova_a_sessao_guardada_no_cofre()
    {
        await using var portal = await Bancada.Subir();
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        (await Bancada.Entrar(portal, pasta, cofre)).Sessao.Dispose();
        using var depois = new Sessao(portal.Endereco, "maquina-teste", pasta, "1.0.0", cofre, Bancada.Rede(portal));
        Assert.True(await depois.Retomar());

        // Sem o Portal a renovação não é aceita: a sessão não fica por conectada e o cofre a guarda.
        using var semPortal = new Sessao(new Uri("https://127.0.0.1:" + Bancada.PortaLivre() + "/"), "maquina-teste", pasta, "1.0.0", cofre, Bancada.Rede(portal));
        Assert.False(await semPortal.Retomar());
        // The failed renewal leaves the stored session in the vault.
        Assert.NotNull(cofre.Obter(Sessao.ItemDaSessao));
    }

    [Fact]
    public async Task Projetos_lista_os_projetos_da_conta()
    {
        await using var portal = await Bancada.Subir();
        using var sessao = (await Bancada.Entrar(portal, Bancada.PastaNova(), new CofreNaMemoria())).Sessao;
        Assert.Equal([("AH", "Agents Hub")], await sessao.Projetos());
    }

    [Fact]
    public async Task Importar_grava_a_projecao_guarda_o_token_do_jira_e_clona()
    {
        await using var portal = await Bancada.Subir();
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        using var sessao = await Bancada.EntrarEImportar(portal, pasta, cofre);
        var projecao = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(pasta, ProjetoPortal.Arquivo)))!;
        Assert.Equal("AH", projecao["projeto"]!.GetValue<string>());
        // The projection keeps the Jira queue status and the clone address, which is the test
        // Portal's repository.
        Assert.Equal("Fila", projecao["jira"]!["status_fila"]!.GetValue<string>());
        Assert.Equal(portal.Repositorio, projecao["repo"]!["clone"]!.GetValue<string>());
        Assert.Equal(portal.TokenDoJira, cofre.Obter(ProjetoPortal.ItemDoJira));
        // The clone lands in repositorios/AH under the folder.
        Assert.True(File.Exists(Path.Combine(pasta, "repositorios", "AH", "README.md")));
    }

    [Fact]
    public async Task Sair_esquece_a_sessao_o_pareamento_e_o_projeto()
    {
        await using var portal = await Bancada.Subir();
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        using var sessao = await Bancada.EntrarEImportar(portal, pasta, cofre);
        Assert.StartsWith("Você saiu da conta neste app.", await sessao.Sair());
        Assert.False(sessao.Conectada);
        Assert.False(sessao.PareamentoValido());
        // Sair clears the session, the Jira token and the current project together.
        Assert.Null(cofre.Obter(Sessao.ItemDaSessao));
        Assert.Null(cofre.Obter(ProjetoPortal.ItemDoJira));
        Assert.Null(ProjetoPortal.ProjetoAtual(pasta));
    }

    /// <summary>O Portal de mentira que responde à troca com o que o teste manda.</summary>
    private sealed class Resposta(HttpStatusCode codigo, string corpo) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelar) =>
            Task.FromResult(new HttpResponseMessage(codigo) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") });
    }

    private static async Task<(ResultadoDaEntrada Resultado, CofreNaMemoria Cofre, string Pasta)> Trocar(HttpStatusCode codigo, string corpo)
    {
        var cofre = new CofreNaMemoria();
        string pasta = Bancada.PastaNova();
        using var sessao = new Sessao(new Uri("https://portal.invalid/"), "maquina-teste", pasta, "1.0.0", cofre, new Resposta(codigo, corpo));
        // Comecar returns the sign-in address. The state is the unescaped text after state= in its
        // query, and it is sent back with a code so Concluir runs the exchange.
        var consulta = Uri.UnescapeDataString(sessao.Comecar(5000).Query).Split("state=")[1];
        var resultado = await sessao.Concluir(new Dictionary<string, string> { ["state"] = consulta, ["code"] = "abc" });
        return (resultado, cofre, pasta);
    }

    [Fact]
    public async Task A_troca_recusa_estado_desconhecido_recusa_do_portal_e_maquina_de_outro_nome()
    {
        using (var sessao = new Sessao(new Uri("https://portal.invalid/"), "maquina-teste", Bancada.PastaNova(), "1.0.0", new CofreNaMemoria(), new Resposta(HttpStatusCode.OK, "{}")))
        {
            // A state that Comecar never issued is rejected with ErroDoPortal.
            await Assert.ThrowsAsync<ErroDoPortal>(() => sessao.Concluir(new Dictionary<string, string> { ["state"] = "inventado", ["code"] = "abc" }));
        }

        var recusada = await Trocar(HttpStatusCode.Forbidden, "{\"message\":\"máquina bloqueada pelo administrador\"}");
        // A 403 becomes a Recusada result carrying the Portal's message.
        Assert.Equal(new ResultadoDaEntrada(Entrada.Recusada, "máquina bloqueada pelo administrador"), recusada.Resultado);

        // A successful answer naming a different machine gives NaoPareada.
        var outra = await Trocar(HttpStatusCode.OK,
            "{\"acesso\":\"a\",\"renovacao\":\"r\",\"prazo\":900,\"nome\":\"Ana\",\"maquina\":{\"credencial\":\"ah_x\",\"nome\":\"outra-maquina\"}}");
        Assert.Equal(Entrada.NaoPareada, outra.Resultado.Tipo);
        Assert.Null(outra.Cofre.Obter(Sessao.ItemDaMaquina));
        Assert.Null(outra.Cofre.Obter(Sessao.ItemDaSessao));
        // Nothing is kept for it: no machine credential, no session and no marker file.
        Assert.False(File.Exists(Path.Combine(outra.Pasta, Sessao.ArquivoDaMarca)));
    }
}
