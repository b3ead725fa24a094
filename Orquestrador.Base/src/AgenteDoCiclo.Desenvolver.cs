/*
 * The development half of AgenteDoCiclo: the dev agent works in the card's own folder and branch,
 * the orchestrator commits what it left under the card's key, pushes the branch and sends the card
 * to test with the executor mark, so that another tool reviews it.
 */
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

internal sealed partial class AgenteDoCiclo
{
    /// <summary>
    /// Lado Dev: o agente altera a pasta do card, o orquestrador grava o commit com a chave do card,
    /// envia a branch e manda o card para o teste.
    /// </summary>
    private async Task<ResultadoDaOlhada> Desenvolver(CardCompleto completo)
    {
        CardDoJira card = completo.Card;
        string chave = card.Chave;
        (string pasta, string branch) = await contexto.Git.PastaDoCard(chave, card.Titulo).ConfigureAwait(false);
        Dictionary<string, JsonNode?> variaveis = new()
        {
            ["BRANCH"] = branch,
            ["BASE"] = contexto.Git.Remoto + "/" + contexto.Git.Ramo,
        };
        // RodarAgente direto, como o Analista: a contagem do dev só volta a zero quando o trabalho
        // chega ao remoto, para que o agente que não deixa alteração chegue à pendência.
        Rodada resultado = await RodarAgente(Papel.Dev, "dev-geral.md", variaveis, completo, pasta, _ => true).ConfigureAwait(false);
        if (resultado is RodadaFalhou)
        {
            contexto.Estado.Atualizar(chave, item => item.Contar(Papel.Dev, item.FalhasDe(Papel.Dev) + 1));
        }
        if (resultado is not RodadaOk ok) return new ResultadoDaOlhada(chave, "falhou");
        if (!string.Equals(CicloJson.Texto(ok.Dados, "resultado"), "concluido", StringComparison.Ordinal))
        {
            await Pendencia(completo, CicloJson.Texto(ok.Dados, "motivo") ?? "O agente parou sem informar o motivo.").ConfigureAwait(false);
            return new ResultadoDaOlhada(chave, "pendencia");
        }

        // O agente não grava commit: o orquestrador grava tudo o que ele deixou, com a chave do card.
        if (await contexto.Git.HaAlteracoesPendentes(pasta).ConfigureAwait(false))
        {
            await contexto.Git.Rodar(["add", "--all"], pasta).ConfigureAwait(false);
            await contexto.Git.Rodar(["-c", "commit.gpgsign=false", "commit", "-m", chave + ": " + card.Titulo], pasta).ConfigureAwait(false);
        }
        if (await contexto.Git.CommitsAFrente(pasta).ConfigureAwait(false) == 0)
        {
            return FalhaDoDev(chave, "o agente concluiu sem deixar alteração no card");
        }
        await contexto.Git.Enviar(branch, pasta).ConfigureAwait(false);
        contexto.Estado.Atualizar(chave, item => item.Contar(Papel.Dev, 0));

        await Reserva.Conferir(contexto.Jira, chave, dono, contexto.Agora()).ConfigureAwait(false);
        await contexto.Jira.Mover(chave, await contexto.Fila("pronto_teste", "teste").ConfigureAwait(false)).ConfigureAwait(false);
        string resumo = (CicloJson.Texto(ok.Dados, "resumo") ?? string.Empty).Trim();
        try
        {
            await contexto.Jira.Comentar(chave, "Desenvolvido pelo agente Dev no "
                + Ferramentas.Nome(Ferramenta)
                + " (máquina "
                + contexto.Regras.Maquina
                + ") na branch "
                + branch
                + ". "
                + Analise.MarcaDoExecutor(Ferramenta)
                + "\n\n"
                + resumo).ConfigureAwait(false);
        }
        catch (ErroDoJira) { /* o resultado do agente já conta no ciclo */ }
        return new ResultadoDaOlhada(chave, "desenvolvido");
    }
}
