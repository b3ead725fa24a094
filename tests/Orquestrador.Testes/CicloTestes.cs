/*
 * Job: the card cycle end to end, through Maquina and the Ciclo that GarantirCiclo builds, with the
 * Portal and Jira stand-in, its bare repository as the remote, the agent-tool stand-ins and git.exe
 * on PATH and the shipped prompts; a UX-labelled card the same way, on the test's own copy of the
 * data file. Then the rules the cycle rests on, over a ContextoDoCiclo with the test's own agent
 * runner.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Orquestrador.Base;
using Orquestrador.Stubs;
using Xunit;

namespace Orquestrador.Testes;

/// <summary>
/// Drives the card cycle in two ways. The first two tests sign in and import through Bancada, then
/// build a Maquina on that folder and vault. They push the card through passes with the agentes and
/// ciclo commands, while a Jira client acting as the approver moves it from Autorização to Pronto
/// para Dev. Git then reads the bare remote to check the branch, the commit and the merge. The last
/// two tests build a Ciclo by hand in Montar with a scripted agent callback, and call Passada,
/// Aguardar and Recolher themselves to count failures and pauses.
/// </summary>
public class CicloTestes
{
    /// <summary>
    /// Runs git with --git-dir set to the given repository, so branch, log and show work on a bare
    /// repository with no working tree. ArgumentList passes each argument without shell quoting.
    /// Stdout is read to the end before WaitForExit, and the result is trimmed so a one-line answer
    /// compares directly.
    /// </summary>
    private static string Git(string repositorio, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo("git") { RedirectStandardOutput = true };
        inicio.ArgumentList.Add("--git-dir=" + repositorio);
        foreach (string argumento in argumentos) inicio.ArgumentList.Add(argumento);
        using var processo = Process.Start(inicio)!;
        string saida = processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        return saida.Trim();
    }

    private static Jira Pessoa(PortalEJira portal, HttpMessageHandler rede) =>
        new(portal.Endereco.AbsoluteUri, portal.ContaDoJira, portal.TokenDoJira, "AH", rede: rede);

    /// <summary>Entra, importa o projeto com o clone e monta a Maquina, como a janela faz.</summary>
    private static async Task<Maquina> Ligar(PortalEJira portal, HttpMessageHandler rede)
    {
        // Each call gets a fresh folder and an in-memory vault. The import's session is disposed
        // at once, and Maquina is handed the same folder and vault that the import filled.
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        (await Bancada.EntrarEImportar(portal, pasta, cofre)).Dispose();
        return new Maquina(portal.Endereco, "laboratorio", "maquina-teste", pasta, "1.0.0", cofre, rede: rede);
    }

    /// <summary>Liga os agentes dados e pede uma volta do ciclo, como os comandos do Portal.</summary>
    private static async Task Rodar(Maquina maquina, AgentesConfig agentes)
    {
        await maquina.Executar(new Comando("agentes", agentes, string.Empty));
        await maquina.Executar(new Comando("ciclo", agentes, string.Empty));
    }

    [Fact]
    public async Task Um_card_e_analisado_desenvolvido_revisado_por_outra_ferramenta_e_unido()
    {
        await using var portal = await Bancada.Subir();
        using var rede = Bancada.Rede(portal);
        using var maquina = await Ligar(portal, rede);

        // The same config serves analysis and development; the review pass below uses (0, 0, 1)
        // instead.
        await Rodar(maquina, new AgentesConfig(0, 1, 0));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Autorização"));
        Assert.Contains(portal.ComentariosDo("AH-1"), texto => texto.StartsWith("Análise do orquestrador") && texto.Contains(Analise.Pedido));

        // The approver's move to Pronto para Dev sets up the development pass. The using block
        // disposes the client as soon as the move returns.
        using (var aprovador = Pessoa(portal, rede)) await aprovador.Mover("AH-1", "Pronto para Dev");
        await Rodar(maquina, new AgentesConfig(0, 1, 0));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Pronto para Teste"));
        // git branch --list marks the checked-out branch with "* ", so TrimStart strips it. The
        // expected name is the key plus the summary, lowercased, with accents dropped and spaces
        // turned into hyphens: "Exportar o relatório mensal em CSV" becomes
        // exportar-o-relatorio-mensal-em-csv.
        string branch = Git(portal.Repositorio, "branch", "--list", "feature/AH-1-*").TrimStart('*', ' ');
        Assert.Equal("feature/AH-1-exportar-o-relatorio-mensal-em-csv", branch);
        Assert.Equal("AH-1: Exportar o relatório mensal em CSV", Git(portal.Repositorio, "log", "-1", "--format=%s", branch));
        Assert.Contains(portal.ComentariosDo("AH-1"), texto => texto.Contains(Analise.MarcaDoExecutor(Ferramenta.Claude)));

        await Rodar(maquina, new AgentesConfig(0, 0, 1));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Feito"));
        // Reading the card file from main shows that the branch was merged after the review.
        Assert.Contains("Exportar o relatório mensal em CSV", Git(portal.Repositorio, "show", "main:cards/AH-1.md"));
        var capaz = maquina.Painel("http://127.0.0.1/")["capaz"]!;
        Assert.All(new[] { "claude", "grok", "codex" }, codigo => Assert.True(capaz[codigo]!.GetValue<bool>()));
    }

    [Fact]
    public async Task Um_card_de_ux_tem_a_tela_montada_e_conferida_por_outra_ferramenta()
    {
        // A cópia do teste: o card leva a etiqueta de UX do projeto e o quadro ganha a validação de tela.
        var dados = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.json")))!;
        // Only the first card gets the ux label. A status for the validacao_tela stage is appended
        // so the board has a column for it.
        dados["jira"]!["cards"]![0]!["etiquetas"] = new JsonArray("ux");
        dados["jira"]!["status"]!.AsArray().Add(new JsonObject { ["etapa"] = "validacao_tela", ["nome"] = "Validação de Tela" });
        string pasta = Bancada.PastaNova();
        File.WriteAllText(Path.Combine(pasta, "dados.json"), dados.ToJsonString());
        Bancada.Preparar();
        await using var portal = await PortalEJira.Iniciar(Path.Combine(pasta, "dados.json"), 0);
        using var rede = Bancada.Rede(portal);
        using var maquina = await Ligar(portal, rede);

        await Rodar(maquina, new AgentesConfig(0, 1, 0));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Autorização"));

        using (var aprovador = Pessoa(portal, rede)) await aprovador.Mover("AH-1", "Pronto para Dev");
        await Rodar(maquina, new AgentesConfig(0, 1, 0));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Pronto para Teste"));
        // For a UX card, the development comment opens with "Tela montada pelo agente UX" and
        // carries the card's Figma link.
        Assert.Contains(portal.ComentariosDo("AH-1"), texto => texto.StartsWith("Tela montada pelo agente UX") && texto.Contains("Figma: https://figma.example/AH-1"));

        await Rodar(maquina, new AgentesConfig(0, 0, 1));
        Assert.True(await Bancada.Esperar(() => portal.StatusDo("AH-1") == "Validação de Tela"));
        Assert.Contains(portal.ComentariosDo("AH-1"), texto => texto.StartsWith("Tela conferida pelo Revisor e Teste no Codex"));
    }

    /// <summary>Um ciclo sobre o projeto importado, com o executor de agentes do próprio teste.</summary>
    private static async Task<(Ciclo Ciclo, EstadoDoCiclo Estado, Jira Pessoa, PortalEJira Portal)> Montar(ExecutarAgente executar)
    {
        // Builds the objects straight from the imported projection. The caller receives and
        // disposes the portal, the Ciclo and the approver's client.
        var portal = await Bancada.Subir();
        string pasta = Bancada.PastaNova();
        var cofre = new CofreNaMemoria();
        (await Bancada.EntrarEImportar(portal, pasta, cofre)).Dispose();
        var projecao = JsonNode.Parse(File.ReadAllText(Path.Combine(pasta, ProjetoPortal.Arquivo)))!;
        var regras = RegrasDoCiclo.Ler("maquina-teste", projecao["jira"] as JsonObject, projecao["parametros"] as JsonObject)!;
        regras.Espera = TimeSpan.FromMilliseconds(100);
        var estado = new EstadoDoCiclo(pasta);
        estado.DefinirAgentes(new AgentesConfig(0, 1, 0));
        var rede = Bancada.Rede(portal);
        var jira = await Jira.Conectar(portal.Endereco.AbsoluteUri, portal.ContaDoJira, "AH", cofre, rede: rede);
        var git = new Git(Orquestrador.Base.Git.AcharPrograma()!, Path.Combine(pasta, "repositorios", "AH"), Path.Combine(pasta, "repositorios"));
        // Every prompt is the fixed text {{CARD}}, the predicate answers true for everything, and
        // the clock is real UTC time.
        var contexto = new ContextoDoCiclo(regras, "AH", "1.0.0", jira, git, estado, executar, _ => "{{CARD}}",
            new Historico(pasta), _ => true, () => DateTimeOffset.UtcNow);
        return (new Ciclo(contexto), estado, Pessoa(portal, Bancada.Rede(portal)), portal);
    }

    [Fact]
    public async Task O_dev_que_nao_deixa_alteracao_conta_falha_volta_a_fila_e_na_terceira_vai_para_pendencia()
    {
        int chamadas = 0;
        // Every call reports concluido but changes nothing in the repository, so development fails
        // each time. Interlocked keeps the count right if the callback runs on another thread.
        var (ciclo, estado, pessoa, portal) = await Montar((_, _, _, _) =>
        {
            Interlocked.Increment(ref chamadas);
            return Task.FromResult(new ResultadoDoAgente(new JsonObject { ["resultado"] = "concluido", ["resumo"] = "nada" }, new Consumo()));
        });
        await using (portal)
        using (ciclo)
        using (pessoa)
        {
            await pessoa.Mover("AH-1", "Pronto para Dev");
            for (int vez = 1; vez <= 3; vez++)
            {
                await ciclo.Passada();
                await ciclo.Aguardar();
                // After pass n, the card sits in Em Dev with FalhasDev equal to n. Recolher then
                // returns it to Pronto para Dev so the next pass takes it again.
                Assert.Equal(("Em Dev", vez), (portal.StatusDo("AH-1"), estado.Card("AH-1").FalhasDev));
                Assert.Equal(["AH-1"], await ciclo.Recolher());
                Assert.Equal("Pronto para Dev", portal.StatusDo("AH-1"));
            }
            // With three failures recorded, the fourth pass sends the card to Pendência without
            // calling the agent, so chamadas stays at 3.
            await ciclo.Passada();
            await ciclo.Aguardar();
            Assert.Equal(("Pendência", 3), (portal.StatusDo("AH-1"), chamadas));
        }
    }

    [Fact]
    public async Task O_limite_de_uso_pausa_a_ferramenta_ate_o_reset()
    {
        int chamadas = 0;
        var retomada = DateTimeOffset.UtcNow.AddHours(1);
        var (ciclo, estado, pessoa, portal) = await Montar((ferramenta, _, _, _) =>
        {
            Interlocked.Increment(ref chamadas);
            throw new LimiteAtingido(ferramenta, retomada, "You've hit your usage limit");
        });
        await using (portal)
        using (ciclo)
        using (pessoa)
        {
            await ciclo.Passada();
            await ciclo.Aguardar();
            // The first pass stores the reset time as Claude's pause, which EmPausa reads back at
            // the current time.
            Assert.Equal(retomada, estado.EmPausa(Ferramenta.Claude, DateTimeOffset.UtcNow));
            await ciclo.Passada();
            await ciclo.Aguardar();
            // The second pass makes no call while the pause lasts, so the count stays at 1 and the
            // card never leaves Fila.
            Assert.Equal((1, "Fila"), (chamadas, portal.StatusDo("AH-1")));
        }
    }
}
