/*
 * Holds the installed product's fixed identity and decides whether the installed app folder lies
 * inside the data folder by comparing normalized full paths.
 */
namespace Orquestrador.Base;

/// <summary>As constantes do app instalado.</summary>
public static class Instalador
{
    /// <summary>O nome que aparece em Programas e Recursos e na janela.</summary>
    public const string Produto = "Agents Hub Orquestrador";

    /// <summary>O executável do app, na pasta de dentro da instalação.</summary>
    public const string Exe = "AgentsHubOrquestrador.exe";

    /// <summary>Constante para sempre. Voltar a gerar faria a próxima atualização virar
    /// uma segunda instalação ao lado desta.</summary>
    public const string CodigoDeAtualizacao = "C3A8E5F1-4B72-4D58-9E10-7A6B5C4D3E28";

    /// <summary>A pasta em que a instalação guarda o app.</summary>
    public const string PastaDoAplicativo = @"aplicativo";

    /// <summary>Se o aplicativo está dentro da pasta de dados.</summary>
    public static bool AplicativoDentroDosDados(string pastaInstalada, string pastaDeDados)
    {
        ArgumentNullException.ThrowIfNull(pastaInstalada);
        ArgumentNullException.ThrowIfNull(pastaDeDados);

        // Trailing separators are removed so folders written with or without a final slash compare
        // alike.
        static string SemBarra(string caminho) => caminho.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        var instalada = SemBarra(Path.GetFullPath(pastaInstalada));
        var dados = SemBarra(Path.GetFullPath(pastaDeDados));
        // Appending a separator makes C:\Dados\aplicativo match C:\Dados but not C:\DadosX, and
        // the data folder itself returns false; letter case is ignored.
        return instalada.StartsWith(dados + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }
}
