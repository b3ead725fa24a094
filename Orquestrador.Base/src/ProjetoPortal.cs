/*
 * Pulls a project's configuration from the Portal over HTTPS, reduces it to a local projection
 * file in the instance folder, and keeps the tracker credential only in the machine's vault.
 * Sincronizar is the core path. It checks pairing, fetches the configuration with an ETag,
 * rebuilds the projection through Projecao, fetches the chosen secret through TokenDoJira, and
 * writes the file through Gravar. A static per-folder generation counter is shared by every
 * instance and bumped by Esquecer, so a forget that lands mid-sync stops that sync from
 * publishing. TemProjecaoValida, Repositorio and ClonarRepositorio only read the stored file, so
 * they see the last written sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Orquestrador.Base;

/// <summary>
/// O elo com o Portal: a máquina pareada importa a configuração do projeto registrado por lá (rastreador, repositório, parâmetros de execução).
/// A credencial do Jira vai só para o cofre desta máquina; o arquivo do projeto nunca a carrega.
/// </summary>
public sealed class ProjetoPortal : IDisposable
{
  /// <summary>Arquivo, na pasta da instância, com o que o Portal entregou na última sincronização.</summary>
  public const string Arquivo = "projeto-portal.json";

  /// <summary>Item do cofre onde fica a credencial do Jira.</summary>
  public const string ItemDoJira = "agents-hub-portal-jira";

  /// <summary>A configuração do projeto vale por 72 horas desde a última sincronização que deu certo: passado disso não se abre card novo até a próxima sincronização concluir.</summary>
  public const int ValidadeHoras = 72;

  /// <summary>Resultado de "não sincronizou porque um Esquecer chegou no caminho": a sincronização não publica o que o Esquecer apagou.</summary>
  public const string SincronizacaoCancelada = "sincronização cancelada";

  /// <summary>
  /// Generation per full folder path, compared case-insensitively. It starts at zero and only
  /// grows, and the dictionary itself is the lock object for every read and change.
  /// </summary>
  private static readonly Dictionary<string, ulong> Geracoes = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Only parameter codes in this list reach the projection. Matching is ordinal, so case must
  /// match exactly.
  /// </summary>
  private static readonly string[] ParametrosConhecidos = ["fuso", "ciclomaxanalises", "ciclointervalomin", "ciclomaxrevisoes", "executorespausapadraomin", "consumointervalomin", "consumoclaudeconsulta", "consumogrokcobranca", "reservavalidademin", "logsmanterdias", "manutencaohora"];
  /// <summary>
  /// Maps each Portal stage id to the projection property that receives its status name. A stage
  /// with no status in the body gets no property.
  /// </summary>
  private static readonly (string Id, string Propriedade)[] Etapas = [
    ("fila", "status_fila"),
    ("pendencia", "status_pendencia"),
    ("autorizacao", "status_autorizacao"),
    ("pronto_dev", "status_pronto_dev"),
    ("fazendo_dev", "status_dev"),
    ("pronto_teste", "status_pronto_teste"),
    ("em_teste", "status_teste"),
    ("validacao_tela", "status_validacao"),
    ("feito", "status_feito")
  ];

  private readonly Uri portal;
  private readonly string projeto;
  private readonly string dispositivo;
  private readonly string pasta;
  private readonly ICofre cofre;
  private readonly HttpClient rede;
  private readonly Func<DateTimeOffset> agora;

  public ProjetoPortal(
    Uri portal,
    string projeto,
    string dispositivo,
    string pasta,
    ICofre cofre,
    HttpMessageHandler? rede = null,
    Func<DateTimeOffset>? agora = null)
  {
    ArgumentNullException.ThrowIfNull(portal);
    ArgumentNullException.ThrowIfNull(projeto);
    ArgumentNullException.ThrowIfNull(dispositivo);
    ArgumentNullException.ThrowIfNull(pasta);
    ArgumentNullException.ThrowIfNull(cofre);
    // Only absolute https addresses are accepted, so requests carrying the bearer token always
    // target an https address.
    if (!portal.IsAbsoluteUri || portal.Scheme != Uri.UriSchemeHttps)
    {
      throw new ErroDoPortal(null, "o endereço do Portal precisa começar com https://");
    }
    // A trailing slash is forced so relative paths combine beneath the base. A base ending in /app
    // becomes /app/, so "api/..." resolves under /app instead of replacing its last segment.
    this.portal = new Uri(portal.AbsoluteUri.TrimEnd('/') + "/");
    this.projeto = projeto.Trim();
    this.dispositivo = Sessao.Limpo(dispositivo, 120);
    this.pasta = pasta;
    this.cofre = cofre;
    // The client owns and disposes the handler, including one passed in by the caller. Every
    // request times out after ten seconds, and Buscar reports that as no network.
    this.rede = new HttpClient(rede ?? new HttpClientHandler(), disposeHandler: true)
    {
      Timeout = TimeSpan.FromSeconds(10)
    };
    // The clock can be injected, and the default is UTC. Both the "em" stamp and the two validity
    // checks use this clock.
    this.agora = agora ?? (() => DateTimeOffset.UtcNow);
  }

  public void Dispose() => rede.Dispose();

  /// <summary>Chave do projeto: letras, números, _ ou -, até 40 caracteres, algo seguro para caminho de pasta.</summary>
  public static bool ChaveValida(string? chave) =>
    chave is not null && Regex.IsMatch(chave, @"^[A-Za-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);

  /// <summary>Projeto que esta instância atende, ou null quando nenhum foi escolhido nela. Arquivo ilegível ou sem a chave em texto também é null.</summary>
  public static string? ProjetoAtual(string pasta)
  {
    var dados = Sessao.Ler(pasta, Arquivo);
    // A missing file, a non-string "projeto" or an empty string all yield null, meaning no project
    // was chosen.
    return dados?["projeto"]?.GetValueKind() == JsonValueKind.String && dados["projeto"]!.GetValue<string>().Length > 0
      ? dados["projeto"]!.GetValue<string>()
      : null;
  }

  /// <summary>Importa o projeto nesta máquina: recusa quando ela já atende outro projeto, sincroniza e, se a sincronização falhou sem projeto anterior, esquece o que ficou pela metade.</summary>
  public async Task<string?> Importar()
  {
    // The key becomes a path segment in the Portal request and in the repository folder, so it is
    // checked before anything is read or written.
    if (!ChaveValida(projeto))
    {
      return "projeto inválido";
    }
    var anterior = ProjetoAtual(pasta);
    // The same key means a re-import, which proceeds as a plain sync.
    if (anterior is not null && anterior != projeto)
    {
      return $"esta máquina já atende o projeto {anterior}";
    }
    var erro = await Sincronizar().ConfigureAwait(false);
    // A cancelled sync means a forget already ran, so nothing half-done is left to clean.
    if (erro == SincronizacaoCancelada)
    {
      return erro;
    }
    // When a project was already imported, its earlier projection stays in place. Only a first
    // import that failed is undone, leaving the machine with no project.
    if (erro is not null && anterior is null)
    {
      Esquecer(pasta, cofre);
    }
    return erro;
  }

  /// <summary>Uma sincronização: lê a configuração do projeto no Portal, guarda a credencial do Jira no cofre e grava a projeção local. Em falha, a projeção anterior fica no lugar e o motivo entra em "motivo". 403 e 404 desemparelham: a máquina esquece a projeção e a credencial do Jira. Se um Esquecer chegou durante a sincronização, o resultado não é publicado.</summary>
  /// <returns>null quando a sincronização deu certo; senão o motivo da falha, ou <see cref="SincronizacaoCancelada"/>.</returns>
  public async Task<string?> Sincronizar()
  {
    if (!ChaveValida(projeto))
    {
      return "sem o projeto do Portal";
    }
    // Generation at start. Every later comparison against it detects an Esquecer that ran in the
    // meantime.
    var inicio = Geracao(pasta);
    // Two separate reads of the file: anterior stays untouched for rollback, while dados is edited
    // in place.
    var anterior = Copia();
    var dados = Copia();
    var apagou = false;
    string? motivoFalha = null;
    try
    {
      if (!Sessao.Pareada(pasta, dispositivo, cofre))
      {
        throw new ErroDoPortal(403, "máquina não pareada: entre de novo pelo Portal");
      }
      // The stored ETag is sent only when the file belongs to this project, so a file left from
      // another key always forces a full download.
      var etag = Texto(dados, "projeto") == projeto ? Texto(dados, "etag") : null;
      var (status, corpo, novaEtag) = await Buscar($"projetos/{projeto}/configuracao", etag).ConfigureAwait(false);
      // On 304 the stored projection is reused as is, and only the timestamp and reason below are
      // refreshed.
      if (status != 304)
      {
        dados = Projecao(corpo);
        dados["projeto"] = projeto;
        if (novaEtag is not null)
        {
          dados["etag"] = novaEtag;
        }
      }
      // A 304 also renews the stamp and so restarts the 72-hour validity. The offset is written
      // out so TemProjecaoValida can parse the value back invariantly.
      dados["em"] = agora().ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
      dados["motivo"] = null;
      // The projection holds only the secret's id. An absent id removes any stored credential, so
      // a stale one is not kept.
      var segredo = Texto(dados, "segredo_jira");
      if (string.IsNullOrEmpty(segredo))
      {
        cofre.Apagar(ItemDoJira);
      }
      else
      {
        await TokenDoJira(segredo, inicio).ConfigureAwait(false);
      }
    }
    catch (ErroDoPortal falha) when (falha.Codigo is 403 or 404)
    {
      // A 403 or 404 unpairs: the file and the credential go. The empty projection left behind is
      // never written.
      Esquecer(pasta, cofre);
      apagou = true;
      dados = [];
      motivoFalha = Sessao.Limpo(Motivo(falha), 500);
    }
    catch (ErroDoPortal falha)
    {
      // Other Portal errors roll back to the previous file but record the reason in it.
      dados = anterior;
      // Unless the failure was 401, an expired grant for the stored Portal token also removes the
      // tracker credential.
      if (falha.Codigo != 401 && ConcessaoVencida() is not null)
      {
        cofre.Apagar(ItemDoJira);
      }
      motivoFalha = Sessao.Limpo(Motivo(falha), 500);
      if (!apagou)
      {
        dados["motivo"] = motivoFalha;
      }
    }
    catch (InvalidOperationException falha)
    {
      // An InvalidOperationException also rolls back and records its message. Any other exception
      // type propagates to the caller without writing.
      dados = anterior;
      dados["motivo"] = Sessao.Limpo(falha.Message, 500);
    }
    if (apagou)
    {
      // After unpairing, the generation must have moved by exactly the one step this method's
      // Esquecer made. A larger jump means another forget also ran, and that is reported as
      // cancellation instead of the reason.
      return Geracao(pasta) == inicio + 1 ? motivoFalha : SincronizacaoCancelada;
    }
    // Checked before writing, so a forget during the fetch does not see its deleted file
    // recreated.
    if (Geracao(pasta) != inicio)
    {
      return SincronizacaoCancelada;
    }
    try
    {
      // On a rolled-back failure this writes the previous projection with the new reason. It keeps
      // the old timestamp, so validity is not extended.
      Gravar(dados);
    }
    catch (IOException)
    {
      return "não consegui gravar a configuração do projeto nesta máquina";
    }
    // A forget between the check above and the write would leave a recreated file. Forgetting
    // again removes that file and the credential.
    if (Geracao(pasta) != inicio)
    {
      Esquecer(pasta, cofre);
      return SincronizacaoCancelada;
    }
    // Returns null on success because "motivo" was cleared, and the recorded reason on a
    // rolled-back failure.
    return Texto(dados, "motivo");
  }

  /// <summary>Projeto da última sincronização, ainda dentro da validade local de 72 horas.</summary>
  public bool TemProjecaoValida()
  {
    var dados = Copia();
    // Needs the tracker section, a matching key and a parseable stamp at most 72 hours old. A sync
    // stamped at 10:00 stays valid through 10:00 three days later, inclusive.
    return dados["jira"] is JsonObject
      && Texto(dados, "projeto") == projeto
      && DateTimeOffset.TryParse(Texto(dados, "em"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var em)
      && agora() - em <= TimeSpan.FromHours(ValidadeHoras);
  }

  /// <summary>Momento em que a concessão do token do Portal guardado no cofre venceu, ou null quando ela ainda vale ou não se aplica.</summary>
  public DateTimeOffset? ConcessaoVencida()
  {
    // The grant counts only when its token field equals Sessao.Marca of the Portal token currently
    // in the vault. A grant recorded for a different token never reports as expired.
    var concessao = Sessao.Ler(pasta, Sessao.ArquivoDaLigacao)?["concessao"] as JsonObject;
    var corrente = cofre.Obter(Sessao.ItemDaMaquina);
    // Returns the grant's "ate" instant once it has been reached. A missing file, grant or token,
    // or an unparsable date, yields null.
    return concessao is not null
      && corrente is not null
      && Texto(concessao, "token") == Sessao.Marca(corrente)
      && DateTimeOffset.TryParse(Texto(concessao, "ate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ate)
      && agora() >= ate
      ? ate
      : null;
  }

  /// <summary>Card novo espera por uma projeção válida e por uma concessão ainda em vigor.</summary>
  public bool BloqueiaCardNovo() => ConcessaoVencida() is not null || !TemProjecaoValida();

  /// <summary>Repositório importado do projeto, quando a projeção é válida e traz um endereço de clone; remoto e base caem em "origin" e "main".</summary>
  public (string Clone, string Remoto, string Base)? Repositorio()
  {
    if (!TemProjecaoValida())
    {
      return null;
    }
    // Remote and base fall back when absent or empty. A projection with no repository stores an
    // empty object, so this returns null.
    var repo = Copia()["repo"] as JsonObject;
    var clone = Texto(repo, "clone");
    if (string.IsNullOrEmpty(clone))
    {
      return null;
    }
    var remoto = Texto(repo, "remoto");
    var baseDeTrabalho = Texto(repo, "base");
    return (
      clone,
      string.IsNullOrEmpty(remoto) ? "origin" : remoto,
      string.IsNullOrEmpty(baseDeTrabalho) ? "main" : baseDeTrabalho);
  }

  /// <summary>Sincroniza e clona o repositório na pasta dos repositórios. Quando a sincronização foi cancelada ou o projeto desta máquina não é este, não clona.</summary>
  public async Task<string?> SincronizarEClonar(string? programaGit, string pastaDosRepositorios)
  {
    ArgumentNullException.ThrowIfNull(pastaDosRepositorios);
    var erro = await Sincronizar().ConfigureAwait(false);
    // When the sync succeeded but the file no longer names this project, the generic message is
    // returned instead of null.
    if (erro == SincronizacaoCancelada || ProjetoAtual(pasta) != projeto)
    {
      return erro ?? "sem a configuração do projeto";
    }
    return await ClonarRepositorio(programaGit, pastaDosRepositorios).ConfigureAwait(false);
  }

  /// <summary>Clona (ou repara) o repositório na pasta dos repositórios, sem sincronizar de novo. Com o repositório já presente e sem git nesta máquina, nada a fazer.</summary>
  public async Task<string?> ClonarRepositorio(string? programaGit, string pastaDosRepositorios)
  {
    ArgumentNullException.ThrowIfNull(pastaDosRepositorios);
    var repo = Repositorio();
    // No valid projection, or no clone address, is not an error: there is simply nothing to clone.
    if (repo is null)
    {
      return null;
    }
    // Checked again because this reads the stored file, not the body that Projecao already
    // checked.
    if (Git.TrazCredencial(repo.Value.Clone))
    {
      return "configuração importada, mas o endereço de clone não pode trazer usuário nem senha";
    }
    var destino = Path.Combine(pastaDosRepositorios, projeto);
    // .git may be either a directory or a file, as git uses a file for worktrees and submodules.
    var temGit = Directory.Exists(Path.Combine(destino, ".git")) || File.Exists(Path.Combine(destino, ".git"));
    // An existing repository is left as is when git is unusable. A missing repository without git
    // is reported below.
    if (temGit && (string.IsNullOrWhiteSpace(programaGit) || !File.Exists(programaGit)))
    {
      return null;
    }
    if (string.IsNullOrWhiteSpace(programaGit) || !File.Exists(programaGit))
    {
      return "configuração importada, mas falta o git nesta máquina para clonar o repositório";
    }
    var endereco = Git.PorSsh(repo.Value.Clone);
    var git = new Git(programaGit, destino, pastaDosRepositorios, repo.Value.Remoto, repo.Value.Base);
    try
    {
      await git.Clonar(endereco).ConfigureAwait(false);
    }
    catch (ErroGit falha)
    {
      // Both the converted and the stored address go to MensagemSemSegredo together with the
      // message.
      return Sessao.Limpo(Git.MensagemSemSegredo($"configuração importada, mas o repositório não foi clonado: {falha.Message}", endereco, repo.Value.Clone), 500);
    }
    catch (Exception falha) when (falha is UnauthorizedAccessException or IOException)
    {
      return "configuração importada, mas o repositório não foi clonado: não consegui limpar a pasta do repositório nesta máquina";
    }
    return null;
  }

  /// <summary>Esquece o projeto nesta máquina: avança a geração da pasta (uma sincronização em curso deixa de publicar), apaga a credencial do Jira do cofre e o arquivo do projeto.</summary>
  public static void Esquecer(string pasta, ICofre cofre)
  {
    ArgumentNullException.ThrowIfNull(pasta);
    ArgumentNullException.ThrowIfNull(cofre);
    // The generation bump and the credential removal share the lock with TokenDoJira's
    // check-and-store. A store therefore either completes before the forget, or sees the new
    // generation and skips.
    lock (Geracoes)
    {
      var id = Path.GetFullPath(pasta);
      Geracoes[id] = Geracoes.GetValueOrDefault(id) + 1;
      cofre.Apagar(ItemDoJira);
    }
    // The file is deleted outside the lock. Sincronizar's post-write generation check covers a
    // write that races with this delete.
    var caminho = Path.Combine(pasta, Arquivo);
    if (File.Exists(caminho))
    {
      File.Delete(caminho);
    }
  }

  /// <summary>Monta a projeção local a partir do corpo da configuração: rastreador, repositório e o último valor de cada parâmetro de execução que o Orquestrador reconhece. Da credencial do Jira só entra o id do segredo escolhido: o valor nunca passa pela projeção.</summary>
  public static JsonObject Projecao(JsonObject corpo)
  {
    ArgumentNullException.ThrowIfNull(corpo);
    // Version 1 is accepted as int, long or double, so 1.0 also passes. A missing field or one
    // that is not a plain value fails.
    if (!FormatoUm(corpo["versaoformato"]))
    {
      throw new ErroDoPortal(null, "formato da configuração do Portal não suportado (versaoformato diferente de 1)");
    }
    var rastreador = corpo["rastreador"] as JsonObject ?? [];
    // Entries missing either text field are dropped, and the last entry per stage wins. Two
    // "feito" rows named A then B give status_feito = B.
    var statuses = Lista(rastreador["status"])
      .Where(l => Texto(l, "etapa") is not null && Texto(l, "nomestatus") is not null)
      .GroupBy(l => Texto(l, "etapa")!)
      .ToDictionary(g => g.Key, g => Texto(g.Last(), "nomestatus")!, StringComparer.Ordinal);
    // The last label whose purpose is ux is used.
    var ux = Lista(rastreador["etiquetas"]).LastOrDefault(l => Texto(l, "finalidade") == "ux" && Texto(l, "etiqueta") is not null);
    var segredoJira = SegredoDoJira(corpo);
    var jira = new JsonObject
    {
      ["tipos_fora_da_fila"] = Textos(rastreador["tiposignorados"]),
      ["areas_com_dono"] = new JsonArray(Lista(corpo["areas"]).Select(a => Texto(a, "nome")).Where(n => n is not null).Select(n => (JsonNode?)n).ToArray())
    };
    // Copiar skips nulls, so an absent field leaves no property rather than a JSON null.
    Copiar(jira, "site", Texto(rastreador["conexao"] as JsonObject, "urlbase"));
    Copiar(jira, "projeto", Texto(rastreador, "chaveexterna"));
    Copiar(jira, "usuario", Texto(segredoJira, "conta"));
    Copiar(jira, "etiqueta_ux", ux is null ? null : Texto(ux, "etiqueta"));
    foreach (var (id, propriedade) in Etapas)
    {
      Copiar(jira, propriedade, statuses.GetValueOrDefault(id));
    }
    // Only the first repository is used. A clone address carrying credentials rejects the whole
    // configuration.
    var repo = Lista(corpo["repositorios"]).FirstOrDefault();
    if (repo is not null && repo["urlclone"]?.GetValueKind() is JsonValueKind.String && Git.TrazCredencial(repo["urlclone"]!.GetValue<string>()))
    {
      throw new ErroDoPortal(null, "o endereço de clone do repositório não pode trazer usuário nem senha");
    }
    var parametros = new JsonObject();
    foreach (var parametro in Lista(corpo["parametros"]))
    {
      var codigo = Texto(parametro, "codigo");
      // Later entries with the same code overwrite earlier ones. Values are deep-cloned because a
      // JsonNode can have only one parent.
      if (codigo is not null && ParametrosConhecidos.Contains(codigo) && parametro["valor"] is not null)
      {
        parametros[codigo] = parametro["valor"]!.DeepClone();
      }
    }
    var dados = new JsonObject
    {
      ["jira"] = jira,
      ["repo"] = repo is null
        ? (JsonNode)new JsonObject()
        : new JsonObject { ["remoto"] = repo["remoto"]?.DeepClone(), ["base"] = repo["branchbase"]?.DeepClone(), ["clone"] = repo["urlclone"]?.DeepClone() },
      ["parametros"] = parametros
    };
    // Only the secret's id is stored here. TokenDoJira later fetches the value straight into the
    // vault.
    Copiar(dados, "segredo_jira", Texto(segredoJira, "id"));
    return dados;
  }

  /// <summary>Escolhe o segredo do Jira do rastreador: só os da conexão do rastreador, quando ele traz uma; os desta máquina na frente e, entre eles, o de finalidade tokenapi antes dos demais.</summary>
  private static JsonObject? SegredoDoJira(JsonObject corpo)
  {
    // Ids are compared as text, so a numeric 7 and a string "7" match.
    var conexao = Id((corpo["rastreador"] as JsonObject)?["conexao"] as JsonObject, "id");
    var maquina = Id(corpo["maquina"] as JsonObject, "id");
    // Without a tracker connection id, any tracker secret qualifies. The ordering is stable, so
    // ties keep the body's order.
    return Lista(corpo["segredos"])
      .Where(i => Texto(i, "provedor") == "jira" && Texto(i, "finalidadeconexao") == "rastreador" && (conexao is null || Id(i, "conexaoid") == conexao))
      .OrderBy(i => maquina is not null && Id(i, "maquinaid") == maquina ? 0 : 1)
      .ThenBy(i => Texto(i, "finalidade") == "tokenapi" ? 0 : 1)
      .FirstOrDefault();
  }

  /// <summary>
  /// Fetches the secret value and stores it only if no forget ran since the sync began. A 403 or
  /// 404, or an expired grant on anything but a 401, removes the stored credential before the error
  /// is rethrown.
  /// </summary>
  private async Task TokenDoJira(string segredo, ulong inicio)
  {
    JsonObject valorDoSegredo;
    try
    {
      var (_, corpo, _) = await Buscar($"segredos/{Uri.EscapeDataString(segredo)}", null).ConfigureAwait(false);
      valorDoSegredo = corpo;
    }
    catch (ErroDoPortal falha)
    {
      if (falha.Codigo is 403 or 404 || (falha.Codigo != 401 && ConcessaoVencida() is not null))
      {
        cofre.Apagar(ItemDoJira);
      }
      // The Portal's own message is replaced by a fixed one that carries the status code.
      throw new ErroDoPortal(falha.Codigo, MotivoDoSegredo(falha.Codigo));
    }
    var valor = Texto(valorDoSegredo, "valor");
    if (string.IsNullOrEmpty(valor))
    {
      cofre.Apagar(ItemDoJira);
      throw new ErroDoPortal(null, "o Portal não devolveu o valor do segredo do Jira");
    }
    // This is the same lock object Esquecer uses. The ref flag ensures Exit runs only when the
    // lock was actually taken.
    var guarda = Geracoes;
    var tomou = false;
    try
    {
      Monitor.Enter(guarda, ref tomou);
      if (Geracoes.GetValueOrDefault(Path.GetFullPath(pasta)) != inicio)
      {
        // A forget has run, so the value is dropped silently. Sincronizar's own generation check
        // then reports the cancellation.
        return;
      }
      cofre.Guardar(ItemDoJira, valor);
    }
    finally
    {
      if (tomou)
      {
        Monitor.Exit(guarda);
      }
    }
  }

  /// <summary>
  /// A 404, for example, gives "não consegui ler o segredo do Jira (HTTP 404)". Motivo then sees
  /// the code already present and appends nothing.
  /// </summary>
  private static string MotivoDoSegredo(int? codigo) => codigo is { } status
    ? $"não consegui ler o segredo do Jira (HTTP {status.ToString(CultureInfo.InvariantCulture)})"
    : "não consegui ler o segredo do Jira";

  private async Task<(int Status, JsonObject Corpo, string? ETag)> Buscar(string caminho, string? etag)
  {
    // The Portal token is read from the vault on every request. Without it, the request fails
    // before any network use.
    var token = cofre.Obter(Sessao.ItemDaMaquina)
      ?? throw new ErroDoPortal(null, "token do Portal não guardado no cofre ('agents-hub-portal')");
    using var pedido = new HttpRequestMessage(HttpMethod.Get, new Uri(portal, "api/integracoes/v1/" + caminho));
    pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    // The no-cache directive makes caches revalidate, so the conditional request reaches the
    // Portal.
    pedido.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
    if (etag is not null)
    {
      // The stored ETag is added without validation, so it goes back exactly as the server sent
      // it.
      pedido.Headers.TryAddWithoutValidation("If-None-Match", etag);
    }
    int codigo;
    string corpoTexto;
    string? novaEtag;
    try
    {
      using var resposta = await rede.SendAsync(pedido).ConfigureAwait(false);
      codigo = (int)resposta.StatusCode;
      novaEtag = resposta.Headers.ETag?.ToString();
      corpoTexto = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
    }
    catch (Exception falha) when (falha is HttpRequestException or TaskCanceledException or IOException)
    {
      throw new ErroDoPortal(null, "sem rede: Portal inacessível");
    }
    JsonNode? corpo;
    try
    {
      // An empty or invalid JSON body becomes null instead of failing, so error statuses still
      // produce a message.
      corpo = corpoTexto.Length == 0 ? null : JsonNode.Parse(corpoTexto);
    }
    catch (JsonException)
    {
      corpo = null;
    }
    // 304 and 2xx succeed. Anything else throws with its status code, which Sincronizar uses to
    // tell unpairing (403, 404) apart from other failures.
    if (codigo != 304 && codigo is < 200 or >= 300)
    {
      throw new ErroDoPortal(codigo, Sessao.Mensagem(corpo, codigo));
    }
    // A body that is not an object, such as a 304's empty one, becomes an empty object.
    return (codigo, corpo as JsonObject ?? [], novaEtag);
  }

  /// <summary>
  /// A null from Sessao.Ler becomes an empty object, so callers never handle null.
  /// </summary>
  private JsonObject Copia() => Sessao.Ler(pasta, Arquivo) ?? [];

  private void Gravar(JsonObject dados)
  {
    Directory.CreateDirectory(pasta);
    var caminho = Path.Combine(pasta, Arquivo);
    // The content is written to a side file and then moved over the target, so a failed write
    // leaves the previous file intact.
    File.WriteAllText(caminho + ".novo", dados.ToJsonString());
    File.Move(caminho + ".novo", caminho, overwrite: true);
  }

  private static ulong Geracao(string pasta)
  {
    lock (Geracoes)
    {
      // A folder never forgotten reads as generation zero.
      return Geracoes.GetValueOrDefault(Path.GetFullPath(pasta));
    }
  }

  private static string Motivo(ErroDoPortal erro) =>
    erro.Codigo is { } codigo && !erro.Message.Contains(codigo.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
      ? $"{erro.Message} ({codigo.ToString(CultureInfo.InvariantCulture)})"
      : erro.Message;

  /// <summary>
  /// Non-arrays and non-object items are ignored, so a malformed section reads as empty.
  /// </summary>
  private static IEnumerable<JsonObject> Lista(JsonNode? valor) => (valor as JsonArray ?? []).OfType<JsonObject>();

  /// <summary>
  /// Keeps only string items, dropping numbers, objects and nulls.
  /// </summary>
  private static JsonArray Textos(JsonNode? valor) => new((valor as JsonArray ?? [])
    .Where(v => v?.GetValueKind() == JsonValueKind.String)
    .Select(v => (JsonNode?)v!.GetValue<string>())
    .ToArray());

  private static string? Texto(JsonObject? objeto, string campo) =>
    objeto?[campo]?.GetValueKind() == JsonValueKind.String ? objeto[campo]!.GetValue<string>() : null;

  private static bool FormatoUm(JsonNode? valor)
  {
    if (valor is not JsonValue simples)
    {
      return false;
    }
    if (simples.TryGetValue<int>(out var numero))
    {
      return numero == 1;
    }
    if (simples.TryGetValue<long>(out var grande))
    {
      return grande == 1;
    }
    return simples.TryGetValue<double>(out var real) && real == 1;
  }

  private static string? Id(JsonObject? objeto, string campo) =>
    objeto?[campo]?.GetValueKind() is JsonValueKind.Number or JsonValueKind.String ? objeto[campo]!.ToString() : null;

  private static void Copiar(JsonObject destino, string campo, string? valor)
  {
    if (valor is not null)
    {
      destino[campo] = valor;
    }
  }
}
