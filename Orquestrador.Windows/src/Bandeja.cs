/*
 * Puts the app in the Windows notification area. The context menu and a double-click send work
 * back to the main window on its dispatcher, and Avisar shows balloon messages and shows or hides
 * the postpone item. Instances come only from Criar, which rejects null arguments. Dispose hides
 * and frees the icon, the menu and the icon image.
 */
namespace Orquestrador.Windows;

using System;
using System.Drawing;
using System.Windows.Forms;
using Orquestrador.Base;

/// <summary>
/// O que não é janela mora na bandeja do Windows: o ícone, o aviso de nova versão e o que dá para fazer sem abrir
/// tudo de novo (abrir, adiar, sair da conta, sair). Os itens do menu só chamam o que a janela já faz pelo botão
/// Sair — nada de regra própria aqui.
/// </summary>
sealed class Bandeja : IDisposable
{
    readonly NotifyIcon icone;
    readonly ContextMenuStrip menu;
    readonly Icon desenho;
    /// <summary>
    /// Kept as a field so Avisar can show or hide the postpone item after construction.
    /// </summary>
    readonly ToolStripItem adiar;

    Bandeja(JanelaPrincipal janela, Func<string> adiarAtualizacao)
    {
        // O ícone é o de aplicação padrão do Windows.
        desenho = (Icon)SystemIcons.Application.Clone();
        menu = new ContextMenuStrip();
        // Menu clicks arrive on the Windows Forms side, so each action goes through the window's
        // Dispatcher.Invoke before it touches WPF state.
        menu.Items.Add("Abrir", null, (_, _) => janela.Dispatcher.Invoke(janela.MostrarDeNovo));
        // The postpone callback returns the text to show. Avisar is called with false, so the item
        // hides itself after one use, and an empty text shows no balloon.
        adiar = menu.Items.Add("Adiar atualização", null, (_, _) => Avisar(adiarAtualizacao(), false));
        // Stays hidden until an Avisar call passes podeAdiar as true.
        adiar.Visible = false;
        menu.Items.Add("Sair da conta", null, (_, _) => janela.Dispatcher.Invoke(janela.SairDaConta));
        menu.Items.Add("Sair", null, (_, _) => janela.Dispatcher.Invoke(() => Sair(janela)));
        icone = new NotifyIcon
        {
            Icon = desenho,
            Text = Instalador.Produto,
            Visible = true,
            ContextMenuStrip = menu,
        };
        icone.DoubleClick += (_, _) => janela.Dispatcher.Invoke(janela.MostrarDeNovo);
    }

    internal static Bandeja Criar(JanelaPrincipal janela, Func<string> adiarAtualizacao)
    {
        ArgumentNullException.ThrowIfNull(janela);
        ArgumentNullException.ThrowIfNull(adiarAtualizacao);
        return new Bandeja(janela, adiarAtualizacao);
    }

    /// <summary>Mostra um aviso na bandeja; o item Adiar aparece enquanto ele for pertinente.</summary>
    internal void Avisar(string texto, bool podeAdiar)
    {
        adiar.Visible = podeAdiar;
        // Null or empty text still updates the item's visibility but skips the balloon, which is
        // requested for 10000 milliseconds.
        if (!string.IsNullOrEmpty(texto))
            icone.ShowBalloonTip(10000, Instalador.Produto, texto, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        icone.Visible = false; // o ícone some da bandeja na hora, não só depois do coletor
        icone.Dispose();
        menu.Dispose();
        desenho.Dispose();
        GC.SuppressFinalize(this);
    }

    internal static void Sair(JanelaPrincipal janela)
    {
        // PermitirFechar has to run first, or OnClosing would cancel the close and only hide the
        // window. Current is null-checked before Shutdown.
        janela.PermitirFechar();
        System.Windows.Application.Current?.Shutdown();
    }
}
