/*
 * Jobs: start with screens, the machine panel and its actions, through Programa's own wiring
 * (Telas.Achar on the shipped folder, Servidor, LigarPainel with Maquina.Painel and AcaoDaTela, the
 * updater's Pedir), and where the window sends each address.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Orquestrador.Base;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// Wires the panel the way Programa does. An Atualizador feeds a Maquina whose update action is the
/// updater's Pedir, and a Servidor serves the shipped screens with the panel bound to
/// Maquina.Painel and AcaoDaTela. Each test builds this anew in the constructor and tears it down
/// in Dispose. Agir posts an action to the acao endpoint with an optional X-Orq-Token header and
/// returns the status and mensagem; Painel reads api/painel. The last test checks how Nucleo routes
/// addresses, without using the server.
/// </summary>
public sealed class PainelTestes : IDisposable
{
    private readonly string dados = Bancada.PastaNova();
    private readonly Atualizador atualizador;
    private readonly Maquina maquina;
    private readonly Servidor servidor;
    private readonly HttpClient cliente = new();

    public PainelTestes()
    {
        atualizador = new Atualizador(Homologacao.Portal, "homologacao", "1.0.0", dados, Assinatura.DaTeldaTo, _ => { }, _ => { });
        // The update action is the updater's Pedir, so the message for atualizar comes from it.
        maquina = new Maquina(Homologacao.Portal, "homologacao", "maquina-teste", dados, "1.0.0", new CofreNaMemoria(), atualizar: atualizador.Pedir);
        servidor = new Servidor(Telas.Achar(AppContext.BaseDirectory)!, 0);
        // The panel delegate reads servidor.Pagina on each call, which happens only after the
        // server exists.
        servidor.LigarPainel(() => maquina.Painel(servidor.Pagina.AbsoluteUri), maquina.AcaoDaTela);
    }

    public void Dispose()
    {
        cliente.Dispose();
        servidor.Dispose();
        maquina.Dispose();
        atualizador.Dispose();
    }

    private async Task<(HttpStatusCode Codigo, string Mensagem)> Agir(string corpo, string? token)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, new Uri(servidor.Endereco, "acao")) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
        // The header is left off when token is null, which is how the refusal test sends an action
        // with no token.
        if (token is not null) pedido.Headers.Add("X-Orq-Token", token);
        using var resposta = await cliente.SendAsync(pedido);
        // Every answer, refusals included, is expected to carry a JSON body with mensagem.
        return (resposta.StatusCode, JsonNode.Parse(await resposta.Content.ReadAsStringAsync())!["mensagem"]!.GetValue<string>());
    }

    private async Task<JsonObject> Painel() => JsonNode.Parse(await cliente.GetStringAsync(new Uri(servidor.Endereco, "api/painel")))!.AsObject();

    [Fact]
    public async Task As_telas_abrem_com_o_token_da_sessao()
    {
        string pagina = await cliente.GetStringAsync(servidor.Pagina);
        // The page carries the server's session token in an orq-token meta tag.
        Assert.Contains("<meta name=\"orq-token\" content=\"" + servidor.Token + "\">", pagina);
        Assert.Contains("/api/painel", pagina);
    }

    [Fact]
    public async Task O_painel_mostra_a_maquina()
    {
        var painel = await Painel();
        Assert.Equal(("maquina-teste", "1.0.0", "ativa"), (painel["maquina"]!.GetValue<string>(), painel["versao"]!.GetValue<string>(), painel["situacao"]!["estado"]!.GetValue<string>()));
    }

    [Fact]
    public async Task As_acoes_da_tela_pausam_retomam_e_pedem_atualizacao()
    {
        Assert.Equal(HttpStatusCode.OK, (await Agir("{\"acao\":\"pausar\",\"motivo\":\"almoço\"}", servidor.Token)).Codigo);
        Assert.Equal("almoço", JsonNode.Parse(File.ReadAllText(Path.Combine(dados, Maquina.ArquivoDoCiclo)))!["pausada"]!["motivo"]!.GetValue<string>());
        Assert.Equal("pausada", (await Painel())["situacao"]!["estado"]!.GetValue<string>());
        Assert.Equal((HttpStatusCode.OK, "Máquina retomada."), await Agir("{\"acao\":\"retomar\"}", servidor.Token));
        Assert.Equal("ativa", (await Painel())["situacao"]!["estado"]!.GetValue<string>());
        // The expected message is whatever a second call to Pedir returns.
        Assert.Equal((HttpStatusCode.OK, atualizador.Pedir()), await Agir("{\"acao\":\"atualizar\"}", servidor.Token));
    }

    [Fact]
    public async Task Acao_sem_token_e_recusada_e_agentes_fora_da_regra_volta_a_mensagem()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await Agir("{\"acao\":\"pausar\"}", null)).Codigo);
        // The cycle file may not exist yet, and a missing file counts as {}, so the check is only
        // that no pause was written.
        Assert.Null(JsonNode.Parse(File.Exists(Path.Combine(dados, Maquina.ArquivoDoCiclo)) ? File.ReadAllText(Path.Combine(dados, Maquina.ArquivoDoCiclo)) : "{}")!["pausada"]);
        // A word instead of agent counts comes back as 400 with the message parâmetro fora da
        // regra.
        Assert.Equal((HttpStatusCode.BadRequest, "parâmetro fora da regra"), await Agir("{\"acao\":\"agentes\",\"agentes\":\"muitos\"}", servidor.Token));
    }

    [Fact]
    public void A_janela_fica_com_o_painel_e_manda_o_resto_ao_navegador()
    {
        var painel = new Uri(Homologacao.Nucleo, "interface/");
        var planilha = new Uri(Homologacao.Nucleo, "relatorios/mes.csv");
        var fora = new Uri("https://www.example.com/ajuda");
        var outro = new Uri("http://www.example.com/");
        // Pages under Nucleo's interface/ stay in the window. Other Nucleo paths and outside https
        // pages go to the browser, and an outside http address goes to neither.
        Assert.Equal((true, false), (Nucleo.FicaNaJanela(painel), Nucleo.VaiAoNavegador(painel)));
        Assert.Equal((false, true), (Nucleo.FicaNaJanela(planilha), Nucleo.VaiAoNavegador(planilha)));
        Assert.Equal((false, true), (Nucleo.FicaNaJanela(fora), Nucleo.VaiAoNavegador(fora)));
        Assert.Equal((false, false), (Nucleo.FicaNaJanela(outro), Nucleo.VaiAoNavegador(outro)));
    }
}
