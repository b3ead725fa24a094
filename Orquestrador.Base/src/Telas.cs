/*
 * Finds the folder of the browser pages by looking for an index.html: first in an interface folder
 * next to the app, then in orq/interface beside each folder from the app's own up to the root.
 */
namespace Orquestrador.Base;

/// <summary>
/// A interface do navegador, já escrita. <c>interface/index.html</c> em vez de código: nascia como um
/// C# de marcação, grudado nos dados atuais — quem consertar um texto sem querer levava os dados junto.
/// É marcação, e mora com ela.
/// </summary>
public static class Telas
{
    /// <summary>
    /// As telas da interface, achadas onde mora o executável (<c>AppContext.BaseDirectory</c> por fora —
    /// <c>AppContext.BaseDirectory</c> é o parâmetro <c>pastaDoApp</c>), ou null se não acha.
    ///
    /// Serve tanto na pasta própria como dentro de <c>orq/</c> do projeto em que o agente roda. Sobe pasta
    /// a pasta atrás de <c>orq/interface</c>, porque a pasta externa do exe é escolhida pela pessoa no
    /// boot e pode ser outra que não <c>orq/</c>.
    /// </summary>
    public static string? Achar(string pastaDoApp)
    {
        ArgumentNullException.ThrowIfNull(pastaDoApp);
        var direta = Path.Combine(pastaDoApp, "interface");
        if (File.Exists(Path.Combine(direta, "index.html")))
        {
            // Returns an absolute path even when pastaDoApp is relative.
            return Path.GetFullPath(direta);
        }

        // The walk starts at pastaDoApp itself. For /p/x/bin it tries /p/x/bin/orq/interface, then
        // /p/x/orq/interface, then /p/orq/interface, and stops when Parent is null at the root.
        for (DirectoryInfo? pasta = new(pastaDoApp); pasta is not null; pasta = pasta.Parent)
        {
            var adiante = Path.Combine(pasta.FullName, "orq", "interface");
            if (File.Exists(Path.Combine(adiante, "index.html")))
            {
                return Path.GetFullPath(adiante);
            }
        }

        return null;
    }
}
