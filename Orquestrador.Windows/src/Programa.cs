/*
 * Starts the app once per user: a named mutex turns away a second copy, then the screen server,
 * session, updater and machine are built and wired into the main window and tray. Nested finally
 * blocks dispose them in reverse order once the message loop ends.
 */
namespace Orquestrador.Windows;

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Orquestrador.Base;

/// <summary>
/// O Orquestrador no Windows.
/// </summary>
internal static class Programa
{
    [STAThread]
    private static int Main()
    {
        // Só um Orquestrador por pessoa e por máquina.
        using var instancia = new Mutex(false, @"Local\AgentsHubOrquestrador-" + Environment.UserName);
        try
        {
            // A zero timeout makes this a non-blocking check, so a second copy for the same user
            // exits with code 0 at once.
            if (!instancia.WaitOne(0)) return 0;
        }
        catch (AbandonedMutexException)
        {
            // A janela anterior caiu de mau jeito e não soltou; segue assim mesmo.
        }

        // Procura as telas antes de qualquer coisa.
        var pasta = Telas.Achar(AppContext.BaseDirectory);
        Servidor? servidor = null;
        string? aviso = null;
        // Each failure leaves servidor null and only sets a warning, so the window still opens, on
        // Nucleo.Pagina, showing that message.
        if (pasta is null)
        {
            aviso = "Não achei as telas do aplicativo.";
        }
        else
        {
            try
            {
                servidor = new Servidor(pasta, Homologacao.Porta);
            }
            catch (DirectoryNotFoundException)
            {
                aviso = "Não achei as telas do aplicativo.";
            }
            catch (SocketException)
            {
                aviso = "A porta 8765 desta máquina já está em uso.";
            }
        }

        var dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Agents Hub Orquestrador");
        var versao = typeof(Programa).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var nome = Dns.GetHostName();
        var cofre = new CofreDoWindows("");
        var sessao = new Sessao(Homologacao.Portal, nome, dados, versao, cofre);
        try
        {
        // These are declared before the updater so its callbacks can capture them; they stay null
        // until the window and tray exist.
        JanelaPrincipal? janela = null;
        Bandeja? bandeja = null;
        var atualizador = new Atualizador(Homologacao.Portal, Homologacao.Ambiente, versao, dados, Assinatura.DaTeldaTo,
            msi =>
            {
                // Runs the install and the exit on the window's UI thread.
                janela?.Dispatcher.Invoke(() =>
                {
                    Instalacao.Iniciar(msi, dados);
                    Bandeja.Sair(janela);
                });
            },
            aviso => janela?.Dispatcher.Invoke(() => bandeja?.Avisar(aviso.Texto, aviso.PodeAdiar)));
        try
        {
        var maquina = new Maquina(Homologacao.Portal, Homologacao.Ambiente, nome, dados, versao, cofre, atualizar: atualizador.Pedir);
        try
        {
        servidor?.LigarPainel(() => maquina.Painel(servidor.Pagina.AbsoluteUri), maquina.AcaoDaTela);
        try
        {
        // With explicit shutdown, closing the window does not end the app, and Run returns only
        // when shutdown is requested.
        var aplicativo = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        janela = new JanelaPrincipal(servidor?.Pagina ?? Nucleo.Pagina, aviso, sessao, dados, maquina,
            projeto => new ProjetoPortal(Homologacao.Portal, projeto, nome, dados, cofre));
        using var icone = bandeja = Bandeja.Criar(janela, atualizador.Adiar);
        janela.Show();
        // Update checks start only after the window and tray are assigned, so the callbacks can
        // reach them.
        atualizador.Ligar();
        return aplicativo.Run();
        }
        finally { servidor?.Dispose(); }
        }
        finally { maquina.Dispose(); }
        }
        finally { atualizador.Dispose(); }
        }
        finally { sessao.Dispose(); }
    }
}
