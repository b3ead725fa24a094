/*
 * Accepts an update file only when the Windows trust check on its Authenticode signature succeeds
 * and the signer's certificate name equals one fixed publisher name. DaTeldaTo runs these steps
 * in order with short-circuiting, so the signer is read only for files that passed the trust
 * check. Confiavel builds the native WinTrust structures in unmanaged memory and calls the verify
 * action and then the close action on the same data. The memory is freed on every path. Each
 * failure, including an exception, becomes false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Orquestrador.Base;

/// <summary>
/// A barreira de origem do binário de atualização: assinatura Authenticode válida <i>e</i> assinante sendo a TeldaTo.
/// </summary>
/// <remarks>
/// Só a verificação da assinatura seria insuficiente: qualquer assinante com
/// certificado confiável passaria nela.
/// </remarks>
public static class Assinatura
{
    /// <summary>
    /// Verifica a cadeia de confiança sem abrir janela, checando revogação da
    /// cadeia inteira exceto a raiz, e confere o nome do assinante.
    /// </summary>
    public static bool DaTeldaTo(string arquivo)
    {
        ArgumentNullException.ThrowIfNull(arquivo);

        // Fora do Windows não há como verificar: recusar é o único contrato honesto.
        return OperatingSystem.IsWindows() && Confiavel(arquivo) && AssinanteConfere(Assinante(arquivo));
    }

    /// <summary>Se o nome é o da TeldaTo, comparando por <c>OrdinalIgnoreCase</c>.</summary>
    public static bool AssinanteConfere(string nome)
    {
        // A null name from an unreadable signature compares unequal and gives false. Case
        // differences are accepted, but any other difference in spelling or spacing is not.
        return string.Equals(nome, "TELDATO TECNOLOGIAS INOVADORAS E INFORMATICA LTDA", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Assinante(string arquivo)
    {
        try
        {
            // Reads the signer certificate embedded in the file. Only the simple name of the
            // subject is used, not the issuer or the chain, which Confiavel covers.
            using var assinado = X509Certificate.CreateFromSignedFile(arquivo);
            using var certificado = new X509Certificate2(assinado);
            return certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch (Exception)
        {
            // Sem assinatura ou certificado ilegível: assinante desconhecido é recusa, não exceção.
            return null;
        }
    }

    private static bool Confiavel(string arquivo)
    {
        var acao = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        // The path goes to unmanaged UTF-16 memory because the native structure holds a pointer to
        // it; it is freed in finally.
        var caminho = Marshal.StringToHGlobalUni(arquivo);
        var arquivoDeConfianca = IntPtr.Zero;
        try
        {
            var estruturaDoArquivo = new Nativo.ArquivoDeConfianca
            {
                Tamanho = (uint)Marshal.SizeOf<Nativo.ArquivoDeConfianca>(),
                Caminho = caminho,
            };
            // The file structure is copied to unmanaged memory because DadosDeConfianca refers to
            // it by pointer. false is passed because the block is new and holds nothing to
            // release.
            arquivoDeConfianca = Marshal.AllocHGlobal(Marshal.SizeOf<Nativo.ArquivoDeConfianca>());
            Marshal.StructureToPtr(estruturaDoArquivo, arquivoDeConfianca, false);

            var dados = new Nativo.DadosDeConfianca
            {
                Tamanho = (uint)Marshal.SizeOf<Nativo.DadosDeConfianca>(),
                EscolhaDaTela = 2,       // WTD_UI_NONE
                Revogacao = 1,           // WTD_REVOKE_WHOLECHAIN
                Escolha = 1,             // WTD_CHOICE_FILE
                Arquivo = arquivoDeConfianca,
                Estado = 1,              // WTD_STATEACTION_VERIFY
                Opcoes = 0x80,           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };

            // Only a zero result counts as trusted; any other code, such as one for an unsigned
            // file, gives false.
            var res = Nativo.WinVerifyTrust(new IntPtr(-1), ref acao, ref dados);

            // dados is passed by ref, so whatever state the first call stored in it goes back to
            // the close call; the result of the close call is ignored.
            dados.Estado = 2; // WTD_STATEACTION_CLOSE — libera o estado aberto pela verificação.
            Nativo.WinVerifyTrust(new IntPtr(-1), ref acao, ref dados);
            return res == 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // This guards against an exception thrown before the block is allocated. caminho is
            // always allocated before the try.
            if (arquivoDeConfianca != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(arquivoDeConfianca);
            }
            Marshal.FreeHGlobal(caminho);
        }
    }

    private static class Nativo
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order so they line up with the native
        /// structure. Tamanho is set to the managed size before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ArquivoDeConfianca
        {
            internal uint Tamanho;
            internal IntPtr Caminho;
            internal IntPtr Arquivo;
            internal IntPtr Sujeito;
        }

        /// <summary>
        /// These fields must keep this order and these widths. Confiavel leaves Politica, Sip, Url,
        /// Contexto and Configuracao at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DadosDeConfianca
        {
            internal uint Tamanho;
            internal IntPtr Politica;
            internal IntPtr Sip;
            internal uint EscolhaDaTela;
            internal uint Revogacao;
            internal uint Escolha;
            internal IntPtr Arquivo;
            internal uint Estado;
            internal IntPtr EstadoDoWvt;
            internal IntPtr Url;
            internal uint Opcoes;
            internal uint Contexto;
            internal IntPtr Configuracao;
        }

        // Carrega wintrust.dll só do System32, nunca da pasta do processo.
        [DllImport("wintrust.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int WinVerifyTrust(IntPtr janela, ref Guid acao, ref DadosDeConfianca dados);
    }
}
