/*
 * A machine that reports its situation and runs a command, answering with text.
 */
namespace Orquestrador.Base;

/// <summary>Uma máquina que recebe comandos e conta sua situação.</summary>
public interface IComandada
{
    Task<SituacaoDaMaquina> Situacao();

    Task<string> Executar(Comando comando);
}
