/*
 * Keeps secret values in the Windows Credential Manager as generic credentials of the current
 * user, through advapi32 (CredWriteW, CredReadW, CredDeleteW, CredFree). The text given to the
 * constructor prefixes each item's name. Obter answers null for an item that is not there. It
 * runs only on Windows.
 */
namespace Orquestrador.Windows;

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Orquestrador.Base;

/// <summary>
/// O cofre do Windows: cada valor é uma credencial genérica do usuário, com o nome prefixado.
/// </summary>
sealed class CofreDoWindows : ICofre
{
    const int Generica = 1;
    const int PersistirNaMaquina = 2;
    const int NaoAchou = 1168;

    readonly string prefixo;

    internal CofreDoWindows(string prefixo)
    {
        ArgumentNullException.ThrowIfNull(prefixo);
        this.prefixo = prefixo;
    }

    public void Guardar(string nome, string valor)
    {
        ArgumentNullException.ThrowIfNull(nome);
        ArgumentNullException.ThrowIfNull(valor);
        byte[] bytes = Encoding.Unicode.GetBytes(valor);
        IntPtr bloco = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, bloco, bytes.Length);
            var credencial = new Credencial
            {
                Tipo = Generica,
                Alvo = prefixo + nome,
                TamanhoDoSegredo = bytes.Length,
                Segredo = bloco,
                Persistencia = PersistirNaMaquina,
                Usuario = Environment.UserName,
            };
            if (!CredWriteW(ref credencial, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // O segredo não fica na memória depois de gravado.
            Marshal.Copy(new byte[bytes.Length], 0, bloco, bytes.Length);
            Marshal.FreeHGlobal(bloco);
        }
    }

    public string Obter(string nome)
    {
        ArgumentNullException.ThrowIfNull(nome);
        if (!CredReadW(prefixo + nome, Generica, 0, out IntPtr lido))
        {
            int erro = Marshal.GetLastWin32Error();
            return erro == NaoAchou ? null! : throw new Win32Exception(erro);
        }
        try
        {
            var credencial = Marshal.PtrToStructure<Credencial>(lido);
            return credencial.TamanhoDoSegredo == 0
                ? string.Empty
                : Marshal.PtrToStringUni(credencial.Segredo, credencial.TamanhoDoSegredo / 2);
        }
        finally
        {
            CredFree(lido);
        }
    }

    public void Apagar(string nome)
    {
        ArgumentNullException.ThrowIfNull(nome);
        if (!CredDeleteW(prefixo + nome, Generica, 0))
        {
            int erro = Marshal.GetLastWin32Error();
            if (erro != NaoAchou) throw new Win32Exception(erro);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credencial
    {
        public int Flags;
        public int Tipo;
        public string Alvo;
        public string? Comentario;
        public long UltimaEscrita;
        public int TamanhoDoSegredo;
        public IntPtr Segredo;
        public int Persistencia;
        public int QuantosAtributos;
        public IntPtr Atributos;
        public string? Apelido;
        public string? Usuario;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWriteW(ref Credencial credencial, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredReadW(string alvo, int tipo, int flags, out IntPtr credencial);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDeleteW(string alvo, int tipo, int flags);

    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr credencial);
}
