/*
 * Runs the system git program as a child process for an orchestrator that clones one repository,
 * gives each card a branch and a worktree folder, merges finished branches into the base branch
 * and pushes them. Every git call goes through Rodar, which runs Executar on a pool thread under a
 * machine-wide lock file, so only one git process from any instance runs at a time. Clonar must
 * run before the rest, because Buscar, BranchRemota, PastaDeTrabalho and the other worktree calls
 * run inside Repositorio. Folder names come from Pasta under Pastas, and branch names come from
 * NomeBranch. Failures surface as ErroGit, with clone messages scrubbed of the address and URL
 * user info.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Orquestrador.Base;

/// <summary>
/// The one exception type for this class; process, timeout, lock and clone failures are all
/// rethrown as it, often wrapping the original.
/// </summary>
public sealed class ErroGit : Exception
{
    public ErroGit() { }
    public ErroGit(string mensagem) : base(mensagem) { }
    public ErroGit(string mensagem, Exception interna) : base(mensagem, interna) { }
}

// Git por fora: o orquestrador sobe, faz o trabalho da etapa e entrega. O
// programa pronto do sistema, sempre os argumentos em rede.
public sealed class Git
{
    // HRESULTs da trava: compartilhamento violado e arquivo em uso por outro.
    private const int Compartilhamento = unchecked((int)0x80070020);
    /// <summary>
    /// One above Compartilhamento; AbrirTrava's retry filter depends on the two being adjacent.
    /// </summary>
    private const int TravaDoArquivo = unchecked((int)0x80070021);

    /// <summary>
    /// Empty strings are rejected as well as nulls, so every later argument list built from these
    /// values has a non-empty remote, branch and folder.
    /// </summary>
    public Git(string programa, string repositorio, string pastas,
               string remoto = "origin", string ramo = "main")
    {
        ArgumentNullException.ThrowIfNull(programa);
        ArgumentNullException.ThrowIfNull(repositorio);
        ArgumentNullException.ThrowIfNull(pastas);
        ArgumentNullException.ThrowIfNull(remoto);
        ArgumentNullException.ThrowIfNull(ramo);
        if (programa.Length == 0 || repositorio.Length == 0 || pastas.Length == 0
            || remoto.Length == 0 || ramo.Length == 0)
        {
            throw new ArgumentException("git sem programa, repositório, pasta, remoto ou ramo");
        }
        Programa = programa;
        Repositorio = repositorio;
        Pastas = pastas;
        Remoto = remoto;
        Ramo = ramo;
    }

    // Onde está o git neste sistema: o primeiro git.exe válido lido do PATH.
    public static string? AcharPrograma()
    {
        // An unset or empty PATH yields null rather than an exception.
        var variavel = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(variavel)) return null;
        foreach (var pasta in variavel.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the name git.exe is tried, so a PATH holding just a suffixless git binary also
            // yields null; entries are trimmed of surrounding spaces before combining.
            var candidato = Path.Combine(pasta.Trim(), "git.exe");
            if (File.Exists(candidato)) return candidato;
        }
        return null;
    }

    /// <summary>
    /// Default limit for one git command in Rodar; a command that runs past it is killed and
    /// reported as a timeout.
    /// </summary>
    public static readonly TimeSpan Tempo = TimeSpan.FromMinutes(10);

    // Uma rodada no máximo, entre os orquestradores desta máquina.
    private static readonly string Trava = Path.Combine(Path.GetTempPath(), "agents-hub-orq-git.lock");

    public string Programa { get; }
    public string Repositorio { get; }
    public string Pastas { get; }
    public string Remoto { get; }
    public string Ramo { get; }

    // O mesmo endereço em forma de SSH, para o transporte que a operação tiver.
    public static string PorSsh(string url)
    {
        // Only the one cloud HTTPS prefix is rewritten: the rest of the path after that prefix is
        // appended to the SSH host form, and any other URL, including an SSH one, comes back
        // unchanged.
        ArgumentNullException.ThrowIfNull(url);
        const string nuvem = "https://bitbucket.org/";
        return url.StartsWith(nuvem, StringComparison.Ordinal)
            ? "git@ssh.bitbucket.org:" + url[nuvem.Length..]
            : url;
    }

    // URLs de origem comum não podem transportar usuário nem senha.
    public static bool TrazCredencial(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // A string that is not an absolute URI still counts as carrying credentials if it has both
        // a scheme separator and an '@'.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url.Contains("://", StringComparison.Ordinal)
                && url.Contains('@', StringComparison.Ordinal);
        if (string.IsNullOrEmpty(uri.UserInfo)) return false;
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
            || !string.Equals(uri.UserInfo, "git", StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces each given address in a message with a placeholder, ignoring case and trying both
    /// slash directions, then strips user info from any URL left in the text; null or empty
    /// addresses are skipped.
    /// </summary>
    public static string MensagemSemSegredo(string mensagem, params string[] enderecos)
    {
        ArgumentNullException.ThrowIfNull(mensagem);
        ArgumentNullException.ThrowIfNull(enderecos);
        var texto = mensagem;
        foreach (var endereco in enderecos)
        {
            if (string.IsNullOrEmpty(endereco)) continue;
            texto = texto.Replace(endereco, "[endereço]", StringComparison.OrdinalIgnoreCase);
            // The path may appear in git's output with the other separator, so C:\a\b is also
            // removed when it shows up as C:/a/b.
            var com_barra = endereco.Replace('\\', '/');
            if (!string.Equals(com_barra, endereco, StringComparison.Ordinal))
                texto = texto.Replace(com_barra, "[endereço]", StringComparison.OrdinalIgnoreCase);
            var com_contra_barra = endereco.Replace('/', '\\');
            if (!string.Equals(com_contra_barra, endereco, StringComparison.Ordinal))
                texto = texto.Replace(com_contra_barra, "[endereço]", StringComparison.OrdinalIgnoreCase);
        }
        return SemUsuarioNaUrl(texto);
    }

    // O que sobrou do título em texto comum: minúsculas, só letras, dígitos e
    // hífen. Vazio vira «card».
    public static string Slug(string texto, int limite = 40)
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentOutOfRangeException.ThrowIfLessThan(limite, 1);
        var sem_acento = new StringBuilder();
        // FormKD splits accented letters into a base letter plus combining marks; keeping only
        // chars up to 127 drops the marks, and also drops any non-Latin letter entirely.
        foreach (var caractere in texto.Normalize(NormalizationForm.FormKD))
        {
            if (caractere <= 127) sem_acento.Append(char.ToLowerInvariant(caractere));
        }
        var limpo = new StringBuilder();
        var hifen = false;
        foreach (var caractere in sem_acento.ToString())
        {
            // Runs of anything else become a single hyphen, and no hyphen is added before the
            // first kept character; for example, "Relatório Mensal!" becomes relatorio-mensal- and
            // then relatorio-mensal after trimming.
            if ((caractere is >= 'a' and <= 'z') || (caractere is >= '0' and <= '9'))
            {
                limpo.Append(caractere);
                hifen = false;
            }
            else if (limpo.Length > 0 && !hifen)
            {
                limpo.Append('-');
                hifen = true;
            }
        }
        var resultado = limpo.ToString().Trim('-');
        // Truncation can end on a hyphen, so it is trimmed again; a title with no ASCII letters or
        // digits ends as "card".
        if (resultado.Length > limite) resultado = resultado[..limite].Trim('-');
        return resultado.Length == 0 ? "card" : resultado;
    }

    // O nome determinístico do card: feature/<chave>-<slug>.
    public static string NomeBranch(string chave, string titulo)
    {
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(titulo);
        // The key has to pass ChaveDoJira first, which keeps slashes, spaces and extra hyphens out
        // of the ref name; for example, AB-12 with the title "Relatório Mensal" gives
        // feature/AB-12-relatorio-mensal.
        if (!ChaveDoJira(chave)) throw new ErroGit("Chave do Jira inválida: " + chave);
        return "feature/" + chave + "-" + Slug(titulo);
    }

    // A pasta de um agente no repositório. Agente da empresa dona: a pasta
    // carrega o slug da empresa, para duas empresas na mesma máquina não
    // bagunçarem os clones uma da outra. Comum: a mesma do orquestrador.
    public static string PastaDoAgente(string pastaBase, string dono)
    {
        ArgumentNullException.ThrowIfNull(pastaBase);
        ArgumentNullException.ThrowIfNull(dono);
        // Only an owner containing '/' gets its own folder; the part after the first slash is
        // slugged, so "x/Empresa Um" gives pastaBase-empresa-um, while "x/" or no slash keeps
        // pastaBase.
        var barra = dono.IndexOf('/', StringComparison.Ordinal);
        if (barra < 0) return pastaBase;
        var empresa = dono[(barra + 1)..];
        return empresa.Length == 0 ? pastaBase : pastaBase + "-" + Slug(empresa);
    }

    // 1 - o repositório: clona a branch base. Clone que já existe
    //     e é de verdade não é tocado.
    public async Task Clonar(string endereco)
    {
        ArgumentNullException.ThrowIfNull(endereco);
        // Checked before the folder is inspected, so an address with a user or password is refused
        // even when a matching clone already exists.
        if (TrazCredencial(endereco))
            throw new ErroGit("o endereço de clone não pode trazer usuário nem senha");
        switch (await Estado(endereco).ConfigureAwait(false))
        {
            case EstadoDaCopia.Pronta:
                return;
            case EstadoDaCopia.Diferente:
            case EstadoDaCopia.Alheia:
                throw new ErroGit("a cópia nesta máquina não é a deste repositório e desta branch base");
            case EstadoDaCopia.Incompleta:
                // A half-made clone is deleted only when no other worktrees are registered to it,
                // since removing the main copy would orphan those folders.
                if (!await SoACopiaPrincipal().ConfigureAwait(false))
                    throw new ErroGit("o clone ficou pela metade e há outras pastas de trabalho");
                ApagarPasta(Repositorio);
                break;
            case EstadoDaCopia.Ausente:
                if (Directory.Exists(Repositorio))
                {
                    // An empty leftover folder is removed so the final move can take its place; a
                    // non-empty one that is not a clone is never touched.
                    if (Directory.EnumerateFileSystemEntries(Repositorio).Any())
                        throw new ErroGit("a pasta do repositório já existe e não é um clone");
                    Directory.Delete(Repositorio);
                }
                break;
        }
        await ClonarEmPastaTemporaria(endereco).ConfigureAwait(false);
    }

    // A rede antes de decidir qualquer coisa: o fetch traz a branch de trabalho
    // da rodada anterior e a base como a rede está, de onde a feature nasce.
    public async Task Buscar()
    {
        // --prune drops remote-tracking refs for branches deleted on the remote, so BranchRemota
        // cannot find a branch that no longer exists there.
        await Rodar(["fetch", "--prune", Remoto], Repositorio).ConfigureAwait(false);
    }

    // 2 - o card e a própria pasta dele: o nome determinístico, derivado da
    //     chave e do título, sem banco de índice. A branch de rodada anterior
    //     incorpora primeiro as validações que a rede guarda; a pasta parte do
    //     ponto dela. Devolve a pasta e a branch.
    public async Task<(string Pasta, string Branch)> PastaDoCard(string chave, string titulo)
    {
        await Buscar().ConfigureAwait(false);
        // A remote branch for the key takes priority over the name derived from the title, so
        // renaming a card keeps its earlier branch.
        var achada = await BranchRemota(chave).ConfigureAwait(false);
        var branch = achada ?? NomeBranch(chave, titulo);
        // With no earlier branch, the new branch starts at remote/base; otherwise it starts at the
        // remote copy of the branch it found.
        var pasta = await PastaDeTrabalho(branch, achada ?? Ramo).ConfigureAwait(false);
        if (achada is not null)
        {
            try
            {
                // Fast-forward only: if the local branch has diverged from the remote, the merge
                // fails instead of writing a merge commit, and local commits are left as they
                // were.
                await Rodar(["merge", "--ff-only", Remoto + "/" + achada], pasta).ConfigureAwait(false);
            }
            catch (ErroGit erro)
            {
                throw new ErroGit(
                    "a pasta do card não incorporou a branch remota; os commits locais foram mantidos: "
                    + erro.Message, erro);
            }
        }
        return (pasta, branch);
    }

    // A branch de rodada anterior deste card: o que o remoto guarda.
    public async Task<string?> BranchRemota(string chave)
    {
        ArgumentNullException.ThrowIfNull(chave);
        var linhas = await Rodar(
            ["branch", "-r", "--list", Remoto + "/feature/" + chave + "-*"],
            Repositorio).ConfigureAwait(false);
        // Lines from git look like "  origin/feature/AB-12-x"; splitting on whitespace and taking
        // the first token gives the first match in git's listing, with the remote prefix removed
        // afterwards. The pattern needs a hyphen after the key, so AB-12 does not match AB-123-x.
        var primeira = linhas.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (primeira is null) return null;
        var prefixo = Remoto + "/";
        return primeira.StartsWith(prefixo, StringComparison.Ordinal)
            ? primeira[prefixo.Length..]
            : primeira;
    }

    // 4 - a entrega: a branch de feature entra na branch base em rede e o
    //     destino passa a ser a própria branch base, como a rede a traz.
    //     Devolve null quando a base aparece na rede com o trabalho; senão,
    //     o recado de por que não chegou.
    public async Task<string?> Unir(string branch, string chave, string titulo)
    {
        ArgumentNullException.ThrowIfNull(branch);
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(titulo);
        await Buscar().ConfigureAwait(false);
        // The merge runs in a detached worktree set to remote/base, named after the key, so the
        // main copy and the card's own folder are not disturbed.
        var pasta = await PastaDeLeitura("merge-" + chave).ConfigureAwait(false);
        string? recusa;
        try
        {
            await Rodar(
                ["-c", "commit.gpgsign=false", "merge", "--no-ff", "-m",
                 chave + ": " + titulo, Remoto + "/" + branch],
                pasta).ConfigureAwait(false);
            await Rodar(["push", Remoto, "HEAD:" + Ramo], pasta).ConfigureAwait(false);
            recusa = null;
        }
        catch (ErroGit erro)
        {
            // Not checked, because the failure may come from the push after a finished merge, when
            // there is no merge in progress to abort.
            await Rodar(["merge", "--abort"], pasta, verificar: false).ConfigureAwait(false);
            recusa = "A branch não pôde ser unida à " + Ramo + ": " + erro.Message;
        }
        // Removal errors are dropped so that a folder which cannot be removed does not hide the
        // merge result; PastaDeLeitura reuses or recreates the folder next time.
        try { await RemoverPasta(pasta).ConfigureAwait(false); }
        catch (ErroGit) { }
        if (recusa is not null) return recusa;
        await Buscar().ConfigureAwait(false);
        // After a second fetch, counts commits on remote/branch that are missing from remote/base;
        // Rodar trims the output, so only an exact "0" means the whole branch arrived.
        var falta = await Rodar(
            ["rev-list", "--count", Remoto + "/" + Ramo + ".." + Remoto + "/" + branch],
            Repositorio).ConfigureAwait(false) != "0";
        return falta ? "A branch não aparece na " + Ramo + " depois do envio." : null;
    }

    // 3 - a pasta de trabalho de uma branch: a pasta dela mesma. A branch que
    //     ainda não existe nasce do ponto em que o card partiu; a que já existe
    //     é achada e acompanhada, sem recomeçar.
    public async Task<string> PastaDeTrabalho(string branch, string origem)
    {
        ArgumentNullException.ThrowIfNull(branch);
        ArgumentNullException.ThrowIfNull(origem);
        var destino = Pasta(branch);
        // A folder or file already at the path is returned as it is, without checking which branch
        // it holds, so earlier work in it is kept.
        if (Directory.Exists(destino) || File.Exists(destino)) return destino;
        // Clears any stale worktree registration for the path, because git worktree add refuses a
        // path still registered after its folder was deleted.
        await Esquecer(destino).ConfigureAwait(false);
        var existente = await Rodar(["branch", "--list", branch], Repositorio)
            .ConfigureAwait(false);
        // git branch --list prints nothing when the local branch is missing, so any output means
        // an existing branch that is attached instead of recreated.
        if (existente.Length > 0)
        {
            await Rodar(["worktree", "add", destino, branch], Repositorio).ConfigureAwait(false);
        }
        else
        {
            await Rodar(["worktree", "add", "-b", branch, destino, Remoto + "/" + origem],
                Repositorio).ConfigureAwait(false);
        }
        return destino;
    }

    // 5 - a pasta de leitura: fixa na base como a rede traz, para a verificação
    //     ou a alteração do pedido daqui a pouco; criada e reaproveitada como
    //     qualquer outra.
    public async Task<string> PastaDeLeitura(string nome, string? referencia = null)
    {
        ArgumentNullException.ThrowIfNull(nome);
        var destino = Pasta(nome);
        var alvo = Remoto + "/" + (referencia ?? Ramo);
        if (Directory.Exists(destino))
        {
            // Reuse discards everything: a forced detached checkout and a hard reset set the
            // folder to remote/<reference or base>, dropping local edits.
            await Rodar(["checkout", "--detach", "--force", alvo], destino).ConfigureAwait(false);
            await Rodar(["reset", "--hard", alvo], destino).ConfigureAwait(false);
        }
        else
        {
            await Esquecer(destino).ConfigureAwait(false);
            await Rodar(["worktree", "add", "--detach", destino, alvo], Repositorio)
                .ConfigureAwait(false);
        }
        return destino;
    }

    // Rastro do agente: quanto do trabalho já está nesta máquina.
    public async Task<int> CommitsAFrente(string pasta)
    {
        var linhas = await Rodar(["rev-list", "--count", Remoto + "/" + Ramo + "..HEAD"], pasta)
            .ConfigureAwait(false);
        // NumberStyles.None accepts digits only; output that does not parse counts as zero commits
        // ahead.
        return int.TryParse(linhas, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    // Rastro do agente: alteração à espera no diretório.
    public async Task<bool> HaAlteracoesPendentes(string pasta)
        => (await Rodar(["status", "--porcelain"], pasta).ConfigureAwait(false)).Length > 0;

    public async Task Enviar(string branch, string pasta)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // -u records the remote branch as upstream, so later fetches in BranchRemota can find it
        // under the remote prefix.
        await Rodar(["push", "-u", Remoto, branch], pasta).ConfigureAwait(false);
    }

    public async Task RemoverPasta(string pasta)
    {
        ArgumentNullException.ThrowIfNull(pasta);
        // A path that is already gone is skipped, so removing twice is harmless.
        if (Directory.Exists(pasta) || File.Exists(pasta))
            await Rodar(["worktree", "remove", "--force", pasta], Repositorio).ConfigureAwait(false);
    }

    public async Task<string> Rodar(string[] argumentos, string pasta,
        bool verificar = true, TimeSpan? tempo = null)
    {
        ArgumentNullException.ThrowIfNull(argumentos);
        ArgumentNullException.ThrowIfNull(pasta);
        var prazo = tempo ?? Tempo;
        // Executar blocks on the lock and the process, so it is pushed to a pool thread instead of
        // holding the caller's thread.
        var (codigo, saida, relatorio) = await Task
            .Run(() => Executar(argumentos, pasta, prazo))
            .ConfigureAwait(false);
        var comando = "git " + string.Join(' ', argumentos);
        // A null code means the timeout killed the process; that is thrown even when verificar is
        // false.
        if (codigo is null)
            throw new ErroGit(comando + ": passou de " + prazo + " sem terminar");
        if (verificar && codigo != 0)
            throw new ErroGit(comando + ": " + relatorio);
        // Standard output is returned trimmed, and standard error is used only in the exception
        // message.
        return saida;
    }

    // O clone novo nasce pronto ou não existe: o git monta uma pasta vizinha à
    // final, e a pasta só troca de lugar depois que o clone termina.
    private async Task ClonarEmPastaTemporaria(string endereco)
    {
        var pasta_pai = Path.GetDirectoryName(Repositorio);
        if (string.IsNullOrEmpty(pasta_pai))
            throw new ErroGit("o repositório não tem pasta");
        Directory.CreateDirectory(pasta_pai);
        var temporario = Path.Combine(
            pasta_pai,
            Path.GetFileName(Repositorio) + ".parcial-" + Guid.NewGuid().ToString("N"));
        try
        {
            await Rodar(["clone", "--origin", Remoto, "--branch", Ramo, endereco, temporario], pasta_pai)
                .ConfigureAwait(false);
            // Clears whatever still sits at the final path just before the rename, since
            // Directory.Move fails when the target exists.
            if (Directory.Exists(Repositorio)) ApagarPasta(Repositorio);
            Directory.Move(temporario, Repositorio);
        }
        catch (ErroGit erro)
        {
            ApagarPasta(temporario);
            // The git message holds the full command line, including the address, so it is
            // scrubbed before it is rethrown.
            throw new ErroGit(MensagemSemSegredo(erro.Message, endereco), erro);
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            ApagarPasta(temporario);
            throw new ErroGit(MensagemSemSegredo(
                "o clone não pôde ser gravado: " + erro.Message, endereco), erro);
        }
    }

    // O que esta máquina tem na pasta do repositório.
    private async Task<EstadoDaCopia> Estado(string endereco)
    {
        var marca = Path.Combine(Repositorio, ".git");
        // A .git file instead of a folder marks a folder linked to some other repository, which is
        // never cloned over.
        if (File.Exists(marca) && !Directory.Exists(marca)) return EstadoDaCopia.Alheia;
        if (!Directory.Exists(marca)) return EstadoDaCopia.Ausente;
        // With verificar off, a failed rev-parse gives empty output, and EhCommit rejects that, so
        // a .git folder without a HEAD commit counts as an unfinished clone.
        if (!EhCommit(await Rodar(["rev-parse", "--verify", "--quiet", "HEAD"],
            Repositorio, verificar: false).ConfigureAwait(false))) return EstadoDaCopia.Incompleta;
        var ramo = await Rodar(["rev-parse", "--verify", "--quiet", "refs/heads/" + Ramo],
            Repositorio, verificar: false).ConfigureAwait(false);
        var remoto = await Rodar(["remote", "get-url", Remoto],
            Repositorio, verificar: false).ConfigureAwait(false);
        // Ready only when the base branch exists locally and the remote's address matches the
        // requested one after normalising; anything else is a different copy, which Clonar
        // refuses.
        return EhCommit(ramo) && EnderecoIgual(remoto, endereco)
            ? EstadoDaCopia.Pronta
            : EstadoDaCopia.Diferente;
    }

    // Só a cópia principal, sem outras pastas de trabalho registradas.
    private async Task<bool> SoACopiaPrincipal()
    {
        var saida = await Rodar(["worktree", "list", "--porcelain"], Repositorio, verificar: false)
            .ConfigureAwait(false);
        var pastas = 0;
        foreach (var linha in saida.Split('\n'))
        {
            // Porcelain output starts each worktree with a "worktree <path>" line, and the main
            // copy is one of them, so one line means no extra worktrees.
            if (linha.StartsWith("worktree ", StringComparison.Ordinal)) pastas++;
        }
        return pastas <= 1;
    }

    /// <summary>
    /// Also creates Pastas, because worktree add needs the parent folder of its target to exist.
    /// </summary>
    private async Task Esquecer(string destino)
    {
        Directory.CreateDirectory(Pastas);
        await Rodar(["worktree", "remove", "--force", destino], Repositorio, verificar: false)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Slashes become "__" so a branch lands in one flat folder: feature/AB-12-x becomes
    /// Pastas\feature__AB-12-x.
    /// </summary>
    private string Pasta(string nome) => Path.Combine(Pastas, nome.Replace("/", "__", StringComparison.Ordinal));

    private (int? Codigo, string Saida, string Relatorio) Executar(
        string[] argumentos, string pasta, TimeSpan tempo)
    {
        // The lock is held for the whole life of the process and released on dispose, even when
        // the run throws.
        using var trava = AbrirTrava();
        return ExecutarComTrava(argumentos, pasta, tempo);
    }

    private (int? Codigo, string Saida, string Relatorio) ExecutarComTrava(
        string[] argumentos, string pasta, TimeSpan tempo)
    {
        using var processo = new Process();
        processo.StartInfo.FileName = Programa;
        processo.StartInfo.WorkingDirectory = pasta;
        processo.StartInfo.UseShellExecute = false;
        processo.StartInfo.CreateNoWindow = true;
        // Input is redirected and then closed right after start, so a git command that tries to
        // read from it gets end of input instead of waiting.
        processo.StartInfo.RedirectStandardInput = true;
        processo.StartInfo.RedirectStandardOutput = true;
        processo.StartInfo.RedirectStandardError = true;
        processo.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        processo.StartInfo.StandardErrorEncoding = Encoding.UTF8;
        foreach (var argumento in argumentos) processo.StartInfo.ArgumentList.Add(argumento);
        // Turns off git's terminal credential prompt, so a missing credential fails the command
        // instead of hanging until the timeout.
        processo.StartInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // O SSH falha na hora, em vez de deixar a senha esperando.
        processo.StartInfo.Environment["GIT_SSH_COMMAND"] = "ssh -o BatchMode=yes -o ConnectTimeout=20";
        // Sem janela de login.
        processo.StartInfo.Environment["GCM_INTERACTIVE"] = "Never";
        // No pager and color.ui forced off through the environment config variables, so parsed
        // output such as rev-list counts and branch lists has no escape codes.
        processo.StartInfo.Environment["GIT_PAGER"] = string.Empty;
        processo.StartInfo.Environment["GIT_CONFIG_COUNT"] = "1";
        processo.StartInfo.Environment["GIT_CONFIG_KEY_0"] = "color.ui";
        processo.StartInfo.Environment["GIT_CONFIG_VALUE_0"] = "false";
        try
        {
            processo.Start();
        }
        catch (System.ComponentModel.Win32Exception erro)
        {
            throw new ErroGit("git não iniciou: " + erro.Message);
        }
        processo.StandardInput.Close();
        // Both streams are read at once before waiting, because a child that fills one unread pipe
        // would block and never exit.
        var saidaTask = processo.StandardOutput.ReadToEndAsync();
        var erroTask = processo.StandardError.ReadToEndAsync();
        // Converts the limit to the int milliseconds WaitForExit takes, capped at int.MaxValue and
        // at least 1; the 10-minute default gives 600000.
        var milissegundos = tempo.TotalMilliseconds >= int.MaxValue
            ? int.MaxValue
            : Math.Max(1, (int)tempo.TotalMilliseconds);
        if (!processo.WaitForExit(milissegundos))
        {
            // The process may exit between the timeout and the kill, and those cases throw the two
            // ignored exceptions.
            try { processo.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            // The wait with no argument also waits for the redirected streams to close, so the
            // partial output below is complete.
            processo.WaitForExit();
            return (null, Limpar(saidaTask.GetAwaiter().GetResult()),
                Limpar(erroTask.GetAwaiter().GetResult()));
        }
        processo.WaitForExit();
        return (processo.ExitCode, Limpar(saidaTask.GetAwaiter().GetResult()),
            Limpar(erroTask.GetAwaiter().GetResult()));
    }

    // A trava é do sistema, não da memória: outro orquestrador aberto à parte
    // espera o tempo do anterior, e uma exceção do git solta não trava os
    // próximos.
    private static FileStream AbrirTrava()
    {
        while (true)
        {
            try
            {
                // FileShare.None makes the open exclusive across processes; the OS releases it
                // when the stream is disposed or the process dies, so a crash leaves no stale
                // lock.
                return new FileStream(Trava, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException erro) when ((uint)(erro.HResult - Compartilhamento) <= 1)
            {
                // Polls every 20 ms with no upper limit; the wait lasts as long as the other
                // holder's git command.
                Thread.Sleep(TimeSpan.FromMilliseconds(20));
            }
            catch (IOException erro)
            {
                throw new ErroGit("trava do git não abriu: " + erro.Message);
            }
            catch (UnauthorizedAccessException erro)
            {
                throw new ErroGit("trava do git não abriu: " + erro.Message);
            }
        }
    }

    private static string Limpar(string texto) => texto.Trim();

    private static bool ChaveDoJira(string chave)
    {
        var traco = chave.IndexOf('-', StringComparison.Ordinal);
        // The key needs exactly one hyphen, at least two characters before it and at least one
        // after it: AB-12 passes, while A-1, AB-1-2 and AB- fail.
        if (traco < 2 || traco != chave.LastIndexOf('-') || traco == chave.Length - 1)
            return false;
        if (!char.IsAsciiLetterUpper(chave[0])) return false;
        for (var i = 1; i < traco; i++)
        {
            var caractere = chave[i];
            // After the first uppercase letter, the prefix allows uppercase letters and digits
            // only.
            if (!char.IsAsciiLetterOrDigit(caractere) || char.IsAsciiLetterLower(caractere))
                return false;
        }
        for (var i = traco + 1; i < chave.Length; i++)
            if (!char.IsAsciiDigit(chave[i])) return false;
        return true;
    }

    /// <summary>
    /// Walks through every "://" in the text, copying it through and dropping the user info of
    /// HTTP(S) URLs and of any URL whose user info holds a colon.
    /// </summary>
    private static string SemUsuarioNaUrl(string texto)
    {
        var saida = new StringBuilder(texto.Length);
        var atual = 0;
        while (atual < texto.Length)
        {
            var esquema = texto.IndexOf("://", atual, StringComparison.Ordinal);
            if (esquema < 0)
            {
                saida.Append(texto.AsSpan(atual));
                break;
            }
            var inicio = esquema;
            while (inicio > atual && char.IsAsciiLetter(texto[inicio - 1])) inicio--;
            saida.Append(texto.AsSpan(atual, inicio - atual));
            var arroba = texto.IndexOf('@', esquema + 3);
            var fim = texto.Length;
            // The authority ends at the first whitespace, quote or slash, so an '@' later in the
            // path is not taken as user info.
            for (var i = esquema + 3; i < texto.Length; i++)
            {
                var caractere = texto[i];
                if (caractere is '\t' or '\n' or '\r' or ' ' or '"' or '\'' or '/')
                {
                    fim = i;
                    break;
                }
            }
            var esquema_nome = texto.AsSpan(inicio, esquema - inicio);
            var http = esquema_nome.Equals("http", StringComparison.OrdinalIgnoreCase)
                || esquema_nome.Equals("https", StringComparison.OrdinalIgnoreCase);
            var tem_dois_pontos = arroba > esquema && arroba < fim
                && texto.AsSpan(esquema + 3, arroba - (esquema + 3)).Contains(':');
            if (arroba > esquema && arroba < fim && (http || tem_dois_pontos))
            {
                saida.Append(texto.AsSpan(inicio, esquema + 3 - inicio));
                atual = arroba + 1;
            }
            else
            {
                saida.Append(texto.AsSpan(inicio, esquema + 3 - inicio));
                // When nothing is dropped, scanning resumes right after "://", and the rest of the
                // URL is copied by the next pass.
                atual = esquema + 3;
            }
        }
        return saida.ToString();
    }

    private static bool EnderecoIgual(string obtido, string pedido)
        => string.Equals(NormalizarEndereco(obtido), NormalizarEndereco(pedido),
            StringComparison.OrdinalIgnoreCase);

    private static string NormalizarEndereco(string endereco)
    {
        var atual = endereco.Trim().Replace('\\', '/');
        if (atual.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            atual = atual["file:///".Length..];
        return atual.TrimEnd('/');
    }

    private static bool EhCommit(string texto)
    {
        // Accepts a full object name of 40 to 64 hex digits, covering both SHA-1 and SHA-256
        // hashes; empty output from a failed rev-parse is rejected.
        if (texto.Length is < 40 or > 64) return false;
        foreach (var caractere in texto)
            if (!char.IsAsciiHexDigit(caractere)) return false;
        return true;
    }

    private enum EstadoDaCopia { Ausente, Pronta, Incompleta, Diferente, Alheia }

    private static void ApagarPasta(string pasta)
    {
        // A null, empty or missing path is a no-op.
        if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return;
        var absoluta = Path.GetFullPath(pasta);
        var raiz = Path.GetPathRoot(absoluta);
        // Refuses a path that resolves to a drive or volume root, comparing without trailing
        // separators and ignoring case.
        if (raiz is not null
            && string.Equals(absoluta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                raiz.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ErroGit("não apago a raiz do disco");
        }
        // Read-only files, such as git's object files, would make the recursive delete fail, so
        // every file is set back to normal first.
        foreach (var arquivo in Directory.EnumerateFiles(absoluta, "*", SearchOption.AllDirectories))
            File.SetAttributes(arquivo, FileAttributes.Normal);
        Directory.Delete(absoluta, true);
    }
}
