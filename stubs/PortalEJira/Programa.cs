/*
 * STAND-IN: starts the Portal and Jira stand-in from the command line.
 *   dotnet run --project stubs/PortalEJira -- [--porta 8443] [--pem /tmp/bancada.pem] [--dados dados.json]
 * It prints its address and the certificate file, and runs until Ctrl+C.
 */
using Orquestrador.Stubs;

string Opcao(string nome, string padrao)
{
    int indice = Array.IndexOf(args, nome);
    return indice >= 0 && indice + 1 < args.Length ? args[indice + 1] : padrao;
}

string pem = Opcao("--pem", Path.Combine(Path.GetTempPath(), "bancada.pem"));
await using var bancada = await PortalEJira.Iniciar(
    Opcao("--dados", Path.Combine(AppContext.BaseDirectory, "dados.json")),
    int.Parse(Opcao("--porta", "8443"), System.Globalization.CultureInfo.InvariantCulture),
    pem);
Console.WriteLine("Portal e Jira da bancada em " + bancada.Endereco);
Console.WriteLine("Certificado: " + pem + " (SSL_CERT_FILE=" + pem + ")");
Console.WriteLine("Repositório: " + bancada.Repositorio);
var fim = new TaskCompletionSource();
Console.CancelKeyPress += (_, evento) => { evento.Cancel = true; fim.TrySetResult(); };
await fim.Task;
