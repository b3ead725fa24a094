/*
 * Hands the update to a hidden PowerShell process. It waits up to 120 seconds for this process to
 * exit, runs msiexec quietly with a verbose log next to the msi, then starts the app from the data
 * folder. Every path goes into the script as a single-quoted PowerShell literal through Literal,
 * which doubles the apostrophe and each other listed character the same way.
 */
namespace Orquestrador.Windows;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Orquestrador.Base;

/// <summary>
/// O passo que troca o app antigo pelo novo. Não dá para instalar por cima do .exe que está rodando: um
/// PowerShell espera o aplicativo sair, roda o msi em silêncio e abre o app de novo.
/// </summary>
static class Instalacao
{
    internal static void Iniciar(string msi, string dados)
    {
        // Both the log and the working directory use the msi's folder, so msi must be a full path
        // that includes a directory.
        string log = Path.Combine(Path.GetDirectoryName(msi)!, "instalacao.log");
        string app = Path.Combine(dados, Instalador.PastaDoAplicativo, Instalador.Exe);
        // For example, a path C:\it's\a.msi becomes 'C:\it''s\a.msi'. SilentlyContinue lets the
        // script go on if this process already exited, and piping msiexec to Out-Null makes
        // PowerShell wait for it before starting the app.
        string comando = $"$m = '{Literal(msi)}'; $l = '{Literal(log)}'; " +
                         $"Wait-Process -Id {Environment.ProcessId.ToString(CultureInfo.InvariantCulture)} -Timeout 120 -ErrorAction SilentlyContinue; " +
                         $"& msiexec.exe /i $m /qn /norestart /l*v $l | Out-Null; " +
                         $"Start-Process -FilePath '{Literal(app)}'";
        ProcessStartInfo inicio = new("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(msi)!,
        };
        // ArgumentList quotes each item separately, so the whole script reaches PowerShell as the
        // single -Command argument.
        foreach (string argumento in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", comando })
            inicio.ArgumentList.Add(argumento);
        Process.Start(inicio)?.Dispose();
    }

    /// <summary>Caminho dentro de um texto entre aspas simples do PowerShell.</summary>
    static string Literal(string texto) => texto.Replace("'", "''", StringComparison.Ordinal)
        .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
        .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
        .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
        .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal);
}
