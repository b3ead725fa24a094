/*
 * The exchange half of Sessao: posts the sign-in body to the Portal, pairs the machine from the
 * reply and keeps the session, putting the vault and the folder back as they were when a step
 * fails after the first write.
 */
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

public sealed partial class Sessao
{
    /// <summary>
    /// Troca o corpo da entrada pela sessão. Uma saída que chegou no meio separa o acesso novo para
    /// ser revogado; uma máquina que não é esta não é pareada; uma recusa do Portal volta com a
    /// mensagem dele.
    /// </summary>
    private async Task<ResultadoDaEntrada> Trocar(Dictionary<string, string> corpo, int epocaNoComeco, CancellationToken cancelar)
    {
        JsonObject resposta;
        try
        {
            resposta = await Postar(CaminhoDoToken, corpo, null, cancelar).ConfigureAwait(false);
        }
        catch (ErroDoPortal erro) when (erro.Codigo is int codigo && Recusas.Contains(codigo))
        {
            return new ResultadoDaEntrada(Entrada.Recusada, erro.Message);
        }

        lock (trava)
        {
            // Uma saída chegou durante a troca: nada fica guardado.
            if (epoca != epocaNoComeco)
            {
                SepararAcessoParaRevogar(resposta);
                LimparMemoriaDentro();
                return new ResultadoDaEntrada(Entrada.Cancelada, null);
            }
        }

        JsonObject? maquina = resposta["maquina"] as JsonObject;
        if (!MaquinaAceita(maquina)) return new ResultadoDaEntrada(Entrada.NaoPareada, null);

        // O que havia antes, para voltar se um passo falhar depois da primeira gravação.
        string? maquinaAntes = cofre.Obter(ItemDaMaquina);
        string? sessaoAntes = cofre.Obter(ItemDaSessao);
        string? marcaAntes = TextoDoArquivo(ArquivoDaMarca);
        string? ligacaoAntes = TextoDoArquivo(ArquivoDaLigacao);
        try
        {
            Parear(maquina);
            Guardar(resposta);
        }
        catch
        {
            RestaurarItem(ItemDaMaquina, maquinaAntes);
            RestaurarItem(ItemDaSessao, sessaoAntes);
            RestaurarArquivo(ArquivoDaMarca, marcaAntes);
            RestaurarArquivo(ArquivoDaLigacao, ligacaoAntes);
            LimparMemoria();
            throw;
        }

        return new ResultadoDaEntrada(Entrada.Entrou, Nome);
    }
}
