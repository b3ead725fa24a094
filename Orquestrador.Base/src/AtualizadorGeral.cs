/*
 * Runs the update cycle: Repetir calls Checar once per interval, and Pedir starts an extra Checar
 * on demand. Checar asks the portal and lets Atualizacao decide. It then passes the offer through
 * PodeInstalar twice, before and after the download, and hands the checked installer path to the
 * instalar callback. Progress across cycles and restarts lives in a small JSON state file: offered
 * version, whether it is mandatory, first announcement, postponement deadline and last install
 * attempt. The trava lock guards that file, and the uma semaphore lets only one check run at a
 * time.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>
/// O recado para o gestor: o texto a mostrar (<c>null</c> apaga o aviso de
/// propósito) e se ele ainda pode adiar uma atualização opcional.
/// </summary>
public sealed record AvisoDeAtualizacao(string? Texto, bool PodeAdiar);

/// <summary>
/// A atualização automática do Orquestrador pelo portal. A cada intervalo
/// consulta a oferta, baixa o instalador, confere tamanho, sha256 e
/// assinatura digital e pede a instalação. A opcional é avisada antes e só
/// é instalada passada uma hora do aviso, a menos que o gestor a adie por
/// 24 horas; a obrigatória não espera.
///
/// O andamento fica na pasta do programa, em <see cref="ArquivoDoEstado"/>.
/// Falta de internet ou portal fora do ar não chegam ao gestor: o próximo
/// ciclo tenta de novo.
/// </summary>
public sealed class Atualizador : IDisposable
{
    /// <summary>O estado da atualização, numa linha de JSON, na pasta do programa.</summary>
    public const string ArquivoDoEstado = "atualizacao.json";

    /// <summary>O prazo do adiamento de um aviso opcional.</summary>
    public static readonly TimeSpan Adiamento = TimeSpan.FromHours(24);

    /// <summary>A partir do aviso, por este tempo a opcional não é instalada.</summary>
    public static readonly TimeSpan PrazoParaAdiar = TimeSpan.FromHours(1);

    private static readonly TimeSpan LimiteDaConsulta = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LimiteDoDownload = TimeSpan.FromMinutes(10);

    private readonly Uri portal;
    private readonly string ambiente;
    private readonly string instalada;
    private readonly string pasta;
    private readonly Func<string, bool> assinaturaValida;
    private readonly Action<string> instalar;
    private readonly Action<AvisoDeAtualizacao> avisar;
    private readonly Func<DateTimeOffset> agora;
    private readonly TimeSpan intervalo;
    private readonly HttpClient http;
    /// <summary>
    /// Checks never queue: a Checar that finds the semaphore taken returns Nada at once.
    /// </summary>
    private readonly SemaphoreSlim uma = new(1, 1);
    /// <summary>
    /// Guards the state file, which Checar, PodeInstalar and Adiar all read and rewrite, and the
    /// one-time start of the loop.
    /// </summary>
    private readonly object trava = new();
    private readonly CancellationTokenSource fim = new();
    private Task? laco;
    /// <summary>
    /// Set just before instalar runs and never cleared, so every later check of this instance
    /// returns Nada.
    /// </summary>
    private bool instalando;
    private bool consultou; // a última consulta trouxe um objeto JSON

    public Atualizador(
        Uri portal,
        string ambiente,
        string instalada,
        string pasta,
        Func<string, bool> assinaturaValida,
        Action<string> instalar,
        Action<AvisoDeAtualizacao> avisar,
        HttpMessageHandler? rede = null,
        Func<DateTimeOffset>? agora = null,
        TimeSpan? intervalo = null)
    {
        ArgumentNullException.ThrowIfNull(portal);
        ArgumentNullException.ThrowIfNull(ambiente);
        ArgumentNullException.ThrowIfNull(instalada);
        ArgumentNullException.ThrowIfNull(pasta);
        ArgumentNullException.ThrowIfNull(assinaturaValida);
        ArgumentNullException.ThrowIfNull(instalar);
        ArgumentNullException.ThrowIfNull(avisar);
        this.portal = portal;
        this.ambiente = ambiente;
        this.instalada = instalada;
        this.pasta = pasta;
        this.assinaturaValida = assinaturaValida;
        this.instalar = instalar;
        this.avisar = avisar;
        this.agora = agora ?? (() => DateTimeOffset.Now);
        this.intervalo = intervalo ?? TimeSpan.FromHours(1);
        // Sem cookies; o prazo de cada pedido vem do cancelamento.
        http = new HttpClient(rede ?? new HttpClientHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public void Dispose()
    {
        // Cancelling first ends the delay in Repetir and any pending request; the wait is capped
        // at two seconds, so disposal waits no longer than that for the loop.
        fim.Cancel();
        try
        {
            laco?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // fim do laço já avisado; o descarte segue
        }
        http.Dispose();
        uma.Dispose();
        fim.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Liga a atualização automática.
    /// Fora da montagem de produção não faz nada.
    /// </summary>
    public void Ligar()
    {
        if (!Atualizacao.Ligada(ambiente))
        {
            return;
        }
        lock (trava)
        {
            // Repeated calls keep the loop task already started.
            laco ??= Task.Run(Repetir);
        }
    }

    /// <summary>
    /// Procura nova versão agora (comando da bandeja do gestor) e devolve o
    /// recado do que vai acontecer.
    /// </summary>
    public string Pedir()
    {
        if (!Atualizacao.Ligada(ambiente))
        {
            return Atualizacao.Desligada;
        }
        // The check runs in the background under the loop's cancellation, so this returns at once;
        // if a check is already running, the semaphore makes the new one return without doing
        // anything.
        _ = Task.Run(() => Checar(fim.Token));
        return Atualizacao.Iniciada;
    }

    /// <summary>Adia o aviso opcional em andamento por 24 horas.</summary>
    public string Adiar()
    {
        lock (trava)
        {
            var estado = LerEstado();
            // With no recorded version, or a mandatory one, there is nothing to postpone.
            if (estado["versao"] is null || (estado["obrigatoria"]?.GetValue<bool>() ?? false))
            {
                return "Não há atualização para adiar.";
            }
            // Each call restarts the 24 hours from now and replaces any earlier deadline;
            // PodeInstalar compares the current time against it.
            estado["adiadaAte"] = Data(agora().Add(Adiamento));
            GravarEstado(estado);
        }
        return "Atualização adiada por 24 horas.";
    }

    /// <summary>
    /// Uma consulta, download e aviso. Devolve o que foi decidido. A
    /// instalação em si é pedida a <c>instalar</c> e roda por conta do
    /// chamador — depois de ela pedir, nenhuma nova consulta deste
    /// aparelho sai.
    /// </summary>
    public async Task<Decisao> Checar(CancellationToken cancelar = default)
    {
        if (!Atualizacao.Ligada(ambiente) ||
            !await uma.WaitAsync(0, cancelar).ConfigureAwait(false))
        {
            return Decisao.Nada;
        }
        try
        {
            if (Volatile.Read(ref instalando))
            {
                return Decisao.Nada;
            }
            var oferta = await Consultar(cancelar).ConfigureAwait(false);
            // Sem resposta do portal, o aviso atual fica como está.
            if (oferta is null && !consultou)
            {
                return Decisao.Nada;
            }
            var decisao = Atualizacao.Decidir(instalada, oferta);
            // A null offer gets here only when the portal answered with a JSON object that Ler
            // refused, such as an inactive offer; the notice is then cleared.
            if (decisao == Decisao.Nada || oferta is null)
            {
                avisar(new AvisoDeAtualizacao(null, false));
                return Decisao.Nada;
            }
            // The first PodeInstalar call records the offer and may announce it, and a refusal
            // skips the download. The second call, after the download, rereads the state, so a
            // postponement made in the meantime still stops the installation.
            if (!PodeInstalar(oferta, decisao, antesDoDownload: true))
            {
                return decisao;
            }
            var instalador = await Baixar(oferta, cancelar).ConfigureAwait(false);
            if (instalador is null || !PodeInstalar(oferta, decisao, antesDoDownload: false))
            {
                return decisao;
            }
            avisar(new AvisoDeAtualizacao(
                decisao == Decisao.Obrigatoria
                    ? "A versão " + oferta.Versao + " é obrigatória. O aplicativo " +
                      "instala agora e abre de novo."
                    : "Instalando a versão " + oferta.Versao + ". O aplicativo " +
                      "abre de novo em seguida.",
                false));
            // The attempt time is saved before instalar runs, so even after a restart PodeInstalar
            // refuses another attempt within one interval.
            lock (trava)
            {
                var estado = LerEstado();
                estado["tentativaEm"] = Data(agora());
                GravarEstado(estado);
            }
            Volatile.Write(ref instalando, true);
            instalar(instalador);
            return decisao;
        }
        catch (Exception)
        {
            // Nenhum erro da atualização chega ao gestor; o próximo ciclo
            // tenta de novo do mesmo jeito.
            return Decisao.Nada;
        }
        finally
        {
            uma.Release();
        }
    }

    private async Task Repetir()
    {
        while (!fim.IsCancellationRequested)
        {
            // The next wait starts only after the check finishes, so checks are spaced by the
            // interval plus their own duration.
            await Checar(fim.Token).ConfigureAwait(false);
            try
            {
                await Task.Delay(intervalo, fim.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<Oferta?> Consultar(CancellationToken cancelar)
    {
        // Reset first so a failed request leaves false, which Checar reads as no answer, keeping
        // the current notice.
        consultou = false;
        var endereco = Atualizacao.Endereco(portal);
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        // The 15-second limit covers both the headers and reading the body.
        prazo.CancelAfter(LimiteDaConsulta);
        try
        {
            using var resposta = await http.GetAsync(endereco, prazo.Token).ConfigureAwait(false);
            if (!resposta.IsSuccessStatusCode)
            {
                return null;
            }
            var corpo = await resposta.Content.ReadAsStringAsync(prazo.Token).ConfigureAwait(false);
            var objeto = JsonNode.Parse(corpo) as JsonObject;
            // True even when Ler then refuses the object, which lets Checar tell a refused offer
            // from no answer.
            consultou = objeto is not null;
            return Atualizacao.Ler(objeto);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Ainda pode baixar-e-instalar ou instalar esta oferta? Não, se houve
    /// tentativa há menos de um intervalo. A opcional só instala passada uma
    /// hora do aviso e fora do adiamento; a obrigatória não espera.
    /// </summary>
    private bool PodeInstalar(Oferta oferta, Decisao decisao, bool antesDoDownload)
    {
        var agora = this.agora();
        var avisado = false;
        bool pode;
        lock (trava)
        {
            var estado = LerEstado();
            // A different version starts a fresh state, dropping the announcement, postponement
            // and attempt times of the previous one.
            if (estado["versao"]?.GetValue<string>() != oferta.Versao)
            {
                estado = new JsonObject { ["versao"] = oferta.Versao };
            }
            estado["obrigatoria"] = decisao == Decisao.Obrigatoria;
            // A hora do primeiro aviso da opcional fica gravada.
            if (decisao == Decisao.Opcional && Ler(estado, "avisadaEm") is null)
            {
                estado["avisadaEm"] = Data(agora);
                avisado = true;
            }
            // Only the call before the download writes; the call after it just reads.
            if (antesDoDownload)
            {
                GravarEstado(estado);
            }
            // With no recorded attempt the sum is null and the comparison false, so installing is
            // allowed. Example: attempt at 10:00, interval one hour, now 10:30; 11:00 > 10:30, so
            // it waits.
            pode = !(Ler(estado, "tentativaEm") + intervalo > agora);
            if (decisao == Decisao.Opcional)
            {
                // For an optional offer avisadaEm is always set by this point. Example: announced
                // at 09:00, it may install from 10:00 on, unless adiadaAte is still in the future.
                pode = pode && agora >= Ler(estado, "avisadaEm")!.Value + PrazoParaAdiar &&
                       !(Ler(estado, "adiadaAte") is { } ate && ate > agora);
            }
        }
        if (decisao == Decisao.Opcional && antesDoDownload)
        {
            // The text goes out only on the first announcement; later calls send a null text,
            // clearing the notice while still allowing a postponement.
            avisar(new AvisoDeAtualizacao(avisado
                ? "A versão " + oferta.Versao + " está disponível. Ela é instalada no " +
                  "mínimo uma hora depois deste aviso, a qualquer hora. Para adiar, " +
                  "use \"Adiar atualização\" no ícone da bandeja."
                : null, true));
        }
        return pode;
    }

    /// <summary>
    /// Missing or unparsable timestamps read as null; Data writes the round-trip "O" format that
    /// this parses back.
    /// </summary>
    private static DateTimeOffset? Ler(JsonObject estado, string campo) =>
        DateTimeOffset.TryParse(estado[campo]?.GetValue<string>(),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var momento)
            ? momento
            : null;

    private static string Data(DateTimeOffset momento) =>
        momento.ToString("O", CultureInfo.InvariantCulture);

    private async Task<string?> Baixar(Oferta oferta, CancellationToken cancelar)
    {
        var pasta = Path.Combine(this.pasta, "atualizacao");
        var destino = System.IO.Path.Combine(pasta, "AgentsHubOrquestrador-" + oferta.Versao + ".msi");
        var parcial = destino + ".parcial";
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        prazo.CancelAfter(LimiteDoDownload);
        try
        {
            // The folder is emptied before each download, leaving at most one installer and no
            // stale partial file, which FileMode.CreateNew below relies on.
            if (Directory.Exists(pasta))
            {
                Directory.Delete(pasta, recursive: true);
            }
            Directory.CreateDirectory(pasta);
            using var resposta = await http.GetAsync(oferta.Url,
                HttpCompletionOption.ResponseHeadersRead, prazo.Token).ConfigureAwait(false);
            // A declared Content-Length that differs from the offered size stops the download
            // before any byte is read; without that header the size is checked by counting.
            if (!resposta.IsSuccessStatusCode ||
                resposta.Content.Headers.ContentLength is { } declarado && declarado != oferta.Tamanho)
            {
                return Descartar(parcial);
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            using (var origem = await resposta.Content.ReadAsStreamAsync(prazo.Token).ConfigureAwait(false))
            await using (var arquivo = new FileStream(parcial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                var bloco = new byte[81920];
                int lidos;
                while ((lidos = await origem.ReadAsync(bloco, prazo.Token).ConfigureAwait(false)) > 0)
                {
                    total += lidos;
                    // Reading stops once the body exceeds the offered size. The extra block is
                    // neither hashed nor written, and the size test below then rejects the file.
                    if (total > oferta.Tamanho)
                    {
                        break;
                    }
                    hash.AppendData(bloco, 0, lidos);
                    await arquivo.WriteAsync(bloco.AsMemory(0, lidos), prazo.Token).ConfigureAwait(false);
                }
            }
            // Only a file with exactly the offered size and SHA-256 gets its final name.
            if (total != oferta.Tamanho || Convert.ToHexStringLower(hash.GetHashAndReset()) != oferta.Sha256)
            {
                return Descartar(parcial);
            }
            File.Move(parcial, destino, overwrite: true);
            // Além do sha256, a assinatura digital do instalador é conferida.
            if (!assinaturaValida(destino))
            {
                return Descartar(destino);
            }
            // This path is what Checar hands to instalar.
            return destino;
        }
        catch (Exception)
        {
            // Um instalador meio baixado é apagado.
            Descartar(parcial);
            // Either file may exist depending on where the failure happened, so both are removed.
            return Descartar(destino);
        }
    }

    private static string? Descartar(string arquivo)
    {
        try
        {
            File.Delete(arquivo);
        }
        catch
        {
            // sem arquivo, nada para descartar
        }
        // Always null, so callers can reject and clean up in a single return.
        return null;
    }

    private JsonObject LerEstado()
    {
        try
        {
            // A missing, unreadable or non-object file reads as an empty state, which counts as no
            // known version.
            return JsonNode.Parse(File.ReadAllText(
                System.IO.Path.Combine(pasta, ArquivoDoEstado))) as JsonObject ??
                   new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }

    private void GravarEstado(JsonObject estado)
    {
        Directory.CreateDirectory(pasta);
        var destino = System.IO.Path.Combine(pasta, ArquivoDoEstado);
        // Writing a temporary file and moving it over the old one means an interrupted write
        // leaves the previous state file in place.
        File.WriteAllText(destino + ".tmp", estado.ToJsonString());
        File.Move(destino + ".tmp", destino, overwrite: true);
    }
}
