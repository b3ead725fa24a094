/*
 * What the job tests share: an in-memory vault, the Portal and Jira stand-in started in-process on
 * port 0 with a handler that trusts its certificate, stubs/bin on PATH (the agent tools and
 * git.exe), a git identity for the orchestrator's commits, and a sign-in that follows the Portal's
 * authorize address as a browser would.
 */
using System.Net;
using Orquestrador.Base;
using Orquestrador.Stubs;
using Xunit;

// Git's cross-process lock retries only on the Windows sharing-violation code; on Linux a second
// git command waiting on it fails at once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Orquestrador.Testes;

/// <summary>Um cofre em memória, no lugar do cofre do Windows.</summary>
internal sealed class CofreNaMemoria : ICofre
{
    private readonly Dictionary<string, string> itens = new();

    public void Guardar(string nome, string valor) { lock (itens) itens[nome] = valor; }

    public string Obter(string nome) { lock (itens) return itens.GetValueOrDefault(nome)!; }

    public void Apagar(string nome) { lock (itens) itens.Remove(nome); }
}

internal static class Bancada
{
    static Bancada()
    {
        string raiz = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs", "bin"))) raiz = Path.GetDirectoryName(raiz)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(raiz, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        foreach (string papel in new[] { "AUTHOR", "COMMITTER" })
        {
            Environment.SetEnvironmentVariable("GIT_" + papel + "_NAME", "Orquestrador");
            Environment.SetEnvironmentVariable("GIT_" + papel + "_EMAIL", "orquestrador@example.com");
        }
    }

    /// <summary>Garante o PATH e a identidade do git antes de qualquer uso.</summary>
    internal static void Preparar() { }

    internal static Task<PortalEJira> Subir()
    {
        Preparar();
        return PortalEJira.Iniciar(Path.Combine(AppContext.BaseDirectory, "dados.json"), 0);
    }

    /// <summary>Um manipulador novo que confia só no certificado do dublê.</summary>
    internal static HttpMessageHandler Rede(PortalEJira portal, bool redirecionar = true) => new HttpClientHandler
    {
        AllowAutoRedirect = redirecionar,
        ServerCertificateCustomValidationCallback = (_, certificado, _, _) => certificado?.Thumbprint == portal.Certificado.Thumbprint,
    };

    internal static string PastaNova()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "orq-teste-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>Abre o endereço de autorização como um navegador: segue o Portal até o retorno local.</summary>
    internal static Func<Uri, Task> Navegador(PortalEJira portal) => endereco =>
    {
        _ = Task.Run(async () =>
        {
            using var navegador = new HttpClient(Rede(portal, redirecionar: false));
            using var resposta = await navegador.GetAsync(endereco).ConfigureAwait(false);
            using var retorno = new HttpClient();
            await retorno.GetAsync(resposta.Headers.Location).ConfigureAwait(false);
        });
        return Task.CompletedTask;
    };

    /// <summary>A entrada pelo Portal, como a janela a faz, numa pasta e num cofre dados.</summary>
    internal static async Task<(Sessao Sessao, ResultadoDaEntrada Resultado)> Entrar(PortalEJira portal, string pasta, ICofre cofre)
    {
        var sessao = new Sessao(portal.Endereco, "maquina-teste", pasta, "1.0.0", cofre, Rede(portal));
        var resultado = await sessao.Entrar(Navegador(portal), CancellationToken.None).ConfigureAwait(false);
        return (sessao, resultado);
    }

    /// <summary>Entra e importa o projeto com o clone, como a janela faz ao escolher o projeto.</summary>
    internal static async Task<Sessao> EntrarEImportar(PortalEJira portal, string pasta, ICofre cofre)
    {
        var (sessao, _) = await Entrar(portal, pasta, cofre).ConfigureAwait(false);
        using var projeto = new ProjetoPortal(portal.Endereco, "AH", "maquina-teste", pasta, cofre, Rede(portal));
        Assert.Null(await projeto.Importar().ConfigureAwait(false));
        Assert.Null(await projeto.ClonarRepositorio(Git.AcharPrograma(), Path.Combine(pasta, "repositorios")).ConfigureAwait(false));
        return sessao;
    }

    /// <summary>Espera a condição por até o prazo, conferindo a cada 200 ms.</summary>
    internal static async Task<bool> Esperar(Func<bool> condicao, int segundos = 60)
    {
        var fim = DateTime.UtcNow.AddSeconds(segundos);
        while (!condicao())
        {
            if (DateTime.UtcNow > fim) return false;
            await Task.Delay(200).ConfigureAwait(false);
        }
        return true;
    }

    internal static int PortaLivre()
    {
        using var ouvinte = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        return ((IPEndPoint)ouvinte.LocalEndpoint).Port;
    }
}
