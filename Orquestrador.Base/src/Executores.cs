/*
 * Runs one coding-agent command-line tool for a workflow role and turns what it prints into a JSON
 * answer or a typed failure. Executar finds the program and builds the role's arguments and
 * permissions with Argumentos, Claude and Grok. For Grok it writes the prompt to a temporary file;
 * for the other tools it passes the prompt on standard input. Rodar then runs the program with the
 * short environment from Ambiente under a time limit. Interpretar reads the output in each tool's
 * own format through LerSaida, extracts the final JSON, and raises FalhaDoAgente or
 * LimiteAtingido. Every error text passes through Mascarar, and Retomada reads any reset time out
 * of a limit notice.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Orquestrador.Base;

/// <summary>
/// Roda os agentes de IA de linha de comando em cada papel: monta os argumentos e as
/// permissões, entrega o prompt, espera a resposta dentro do tempo e interpreta o que veio.
/// </summary>
/// <remarks>
/// O mesmo contrato serve às três ferramentas — entra o prompt, sai o envelope em JSON,
/// e as permissões entram como trava do próprio agente no papel.
/// </remarks>
public sealed class Executores(Func<DateTimeOffset>? relogio = null, TimeZoneInfo? fuso = null,
    Func<Ferramenta, string?>? achar = null)
{
    /// <summary>
    /// Clock used as "now" when a run is interpreted, so reset times are measured from it; defaults
    /// to the current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> relogio = relogio ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Zone used for a reset time when the notice names no zone of its own in parentheses; defaults
    /// to the machine's local zone.
    /// </summary>
    private readonly TimeZoneInfo fuso = fuso ?? TimeZoneInfo.Local;
    /// <summary>
    /// Lookup tried before the static Achar; if it is absent or returns null, Executar falls back
    /// to Achar.
    /// </summary>
    private readonly Func<Ferramenta, string?>? achar = achar;

    /// <summary>
    /// The only inherited variables an agent receives, besides any LC_* ones. Ambiente matches
    /// these names case-insensitively.
    /// </summary>
    private static readonly string[] Permitidas =
    {
        "USERNAME", "USERPROFILE", "PATH", "SYSTEMROOT", "TEMP", "TMP", "APPDATA", "LOCALAPPDATA",
        "HOMEDRIVE", "HOMEPATH", "COMSPEC", "PATHEXT", "LANG", "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY",
    };

    /// <summary>
    /// Any of these phrases marks text as a usage-limit notice, ignoring case. In "hit your
    /// .{0,40}limit", up to 40 characters may sit between "hit your" and "limit", so "hit your
    /// weekly limit" matches.
    /// </summary>
    private static readonly Regex TextoDeLimite = new(
        "hit your .{0,40}limit|usage limit|rate limit|limit reached|out of (extra )?usage|too many requests|quota",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Needs an am/pm suffix, so a 24-hour time alone never matches. "resto" lazily captures up to
    /// 40 characters before the hour, where a weekday or a month and day may appear. For example,
    /// "resets Fri 9am" gives resto "Fri ", h 9, no m, and ap "am".
    /// </summary>
    private static readonly Regex HorarioDeReset = new(
        @"resets?\s+(?:at\s+)?(?<resto>[^\n""]{0,40}?)(?<h>\d{1,2})(?::(?<m>\d{2}))?\s*(?<ap>am|pm)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Applied only to the "resto" capture. Group 1 is the three-letter month, which is looked up
    /// in Meses; longer spellings and a trailing dot are accepted.
    /// </summary>
    private static readonly Regex MesEscrito = new(
        @"(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+(?<dia>\d{1,2})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Singleline lets a block span lines, and the lazy body stops each match at the first closing
    /// fence after it.
    /// </summary>
    private static readonly Regex BlocoJson = new(
        @"```json\s*(.*?)```",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Group 1 keeps the word "bearer" plus its spaces, so "Bearer abcdefgh123" becomes "Bearer
    /// ***". The other two alternatives match the listed token prefixes, or three dot-separated
    /// segments shaped like a JWT, and are replaced whole.
    /// </summary>
    private static readonly Regex Segredo = new(
        @"\b(bearer\s+)[\w.~+/=-]{8,}|\b(?:sk|xai|ghp|gho|ATATT)[-_][\w-]{12,}|\beyJ[\w-]{10,}\.[\w-]{10,}\.[\w-]{5,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Index 0 is Monday, which matches how Retomada renumbers DayOfWeek. Names are found as
    /// substrings of resto, so "Friday" is found by "fri".
    /// </summary>
    private static readonly string[] Dias =
    {
        "mon", "tue", "wed", "thu", "fri", "sat", "sun",
    };

    /// <summary>
    /// A month's index plus one is its calendar month number when the target date is built.
    /// </summary>
    private static readonly string[] Meses =
    {
        "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec",
    };

    // Teto da pausa por limite: um horário de reset nunca leva a retomada além disto.
    private const int PausaMaximaDias = 7;

    /// <summary>O caminho do programa da <paramref name="ferramenta"/> nesta máquina, ou <c>null</c> se não houver.</summary>
    public static string? Achar(Ferramenta ferramenta)
    {
        // Only a name with the .exe suffix is searched for, so a script wrapper with another
        // extension is not found.
        string nome = Ferramentas.Codigo(ferramenta) + ".exe";
        // PATH folders come before the per-user install folders, and the first existing file wins.
        foreach (string pasta in PastasDoPrograma())
        {
            string caminho = Path.Combine(pasta, nome);
            if (File.Exists(caminho))
            {
                return caminho;
            }
        }

        return null;
    }

    /// <summary>
    /// Roda uma ferramenta num papel e devolve o que ela produziu. Lança <see cref="FalhaDoAgente"/>
    /// quando falha, e <see cref="LimiteAtingido"/> quando o motivo é o limite da conta dela.
    /// </summary>
    public async Task<ResultadoDoAgente> Executar(Ferramenta ferramenta, Papel papel, string prompt,
        string pasta, TimeSpan? tempo = null)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(pasta);
        // Fails before anything touches the disk if neither lookup finds the program.
        string programa = this.achar?.Invoke(ferramenta) ?? Achar(ferramenta)
            ?? throw new FalhaDoAgente(Ferramentas.Nome(ferramenta) + " não encontrado nesta máquina.");

        string? prompts = null;
        try
        {
            // O prompt do Grok segue por arquivo, nunca pela linha de comando: ele já leva
            // textos longos, perto do teto de argumentos do Windows.
            if (ferramenta == Ferramenta.Grok)
            {
                // The GUID gives every run its own file, so parallel runs never share a prompt
                // file.
                prompts = Path.Combine(Path.GetTempPath(), "orq-prompt-" + Guid.NewGuid().ToString("N") + ".txt");

                // UTF-8 sem BOM: o BOM antes do texto atrapalha a leitura do prompt.
                File.WriteAllText(prompts, prompt, new UTF8Encoding(false));
            }

            (string[] argumentos, string? entrada) = Argumentos(ferramenta, papel, prompt, pasta, prompts);
            // An explicit time limit wins over the role's default. The chosen value also appears
            // in the timeout message.
            TimeSpan limite = tempo ?? Papeis.Limites(papel).Tempo;
            (int? codigo, string saida, string erroProcesso) =
                await Rodar(programa, argumentos, pasta, Ambiente(), entrada, limite).ConfigureAwait(false);
            // The injected clock and zone reach Interpretar here, which makes reset times depend
            // only on them.
            return Interpretar(ferramenta, papel, saida, erroProcesso, codigo, limite, this.relogio(), this.fuso);
        }
        finally
        {
            // The finally block runs on success, on failure and on a thrown limit, so the
            // temporary prompt file never outlives the call unless deletion itself fails.
            if (prompts != null)
            {
                try
                {
                    File.Delete(prompts);
                }
                catch (Exception)
                {
                    // Sobra na pasta temporária do sistema; um arquivo a mais ali não quebra nada.
                }
            }
        }
    }

    /// <summary>
    /// Roda um comando qualquer (ex.: git) e espera por ele: falha se passou do tempo.
    /// </summary>
    public Task RodarAte(string programa, IReadOnlyList<string> argumentos, string pasta, TimeSpan tempo)
    {
        // The checks run here in the public entry, so the private overload can assume non-null
        // arguments.
        ArgumentNullException.ThrowIfNull(programa);
        ArgumentNullException.ThrowIfNull(argumentos);
        ArgumentNullException.ThrowIfNull(pasta);
        return RodarAte(programa, argumentos, pasta, tempo, CancellationToken.None);
    }

    private async Task RodarAte(string programa, IReadOnlyList<string> argumentos, string pasta, TimeSpan tempo, CancellationToken token)
    {
        (int? codigo, _, _) = await Rodar(programa, argumentos, pasta, Ambiente(), null, tempo, token).ConfigureAwait(false);
        // Only a timeout raises an error here; a nonzero exit code is returned silently to the
        // caller's await, with no exception.
        if (codigo == null)
        {
            throw new FalhaDoAgente("passou do tempo limite de "
                + ((int)tempo.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "s");
        }
    }

    /// <summary>
    /// Returns a null code exactly when the time limit expired and the process was killed. In that
    /// case both texts are empty and any partial output is dropped.
    /// </summary>
    private static async Task<(int? codigo, string saida, string erroProcesso)> Rodar(string programa,
        IReadOnlyList<string> argumentos, string pasta, IReadOnlyDictionary<string, string> ambiente,
        string? entrada, TimeSpan tempo,
        CancellationToken token = default)
    {
        // The process is disposed in the finally block whether the run starts, fails to start or
        // times out.
        var processo = new Process();

        try
        {
            processo.StartInfo.FileName = programa;
            processo.StartInfo.WorkingDirectory = pasta;
            // UseShellExecute must be false for the redirections and for the custom Environment to
            // apply.
            processo.StartInfo.UseShellExecute = false;
            processo.StartInfo.CreateNoWindow = true;
            processo.StartInfo.RedirectStandardOutput = true;
            processo.StartInfo.RedirectStandardError = true;
            processo.StartInfo.RedirectStandardInput = true;
            foreach (string argumento in argumentos)
            {
                // ArgumentList quotes each item on its own, so a folder path with spaces stays a
                // single argument.
                processo.StartInfo.ArgumentList.Add(argumento);
            }

            // O ambiente vai montado do zero: entra só a lista curta e o resto — segredos,
            // por exemplo — fica de fora.
            processo.StartInfo.Environment.Clear();
            foreach (KeyValuePair<string, string> variavel in ambiente)
            {
                processo.StartInfo.Environment[variavel.Key] = variavel.Value;
            }

            // A failure to start, such as a missing file or no permission, becomes FalhaDoAgente
            // with the reason attached. A FalhaDoAgente thrown inside is rethrown as is, so it is
            // not wrapped twice.
            try
            {
                if (!processo.Start())
                {
                    throw new FalhaDoAgente(Path.GetFileName(programa) + " não abriu.");
                }
            }
            catch (FalhaDoAgente)
            {
                throw;
            }
            catch (Exception excecao)
            {
                throw new FalhaDoAgente(Path.GetFileName(programa) + " não abriu: " + excecao.Message);
            }

            // Both reads start before the prompt is written. Otherwise a child that fills its
            // output pipe while still reading input could block both sides.
            Task<string> saida = processo.StandardOutput.ReadToEndAsync(token);
            Task<string> erro = processo.StandardError.ReadToEndAsync(token);
            try
            {
                if (entrada != null)
                {
                    await processo.StandardInput.WriteAsync(entrada.AsMemory(), token).ConfigureAwait(false);
                }

                // Closing standard input signals end of input. The tools that take the prompt on
                // stdin, and Codex with "-", wait for this before answering.
                processo.StandardInput.Close();
            }
            catch (IOException)
            {
                // A tool that exits before reading the whole prompt closes the pipe; its exit
                // code and its error output then say why.
            }

            Task concluido = processo.WaitForExitAsync(token);
            Task temporizado = Task.Delay(tempo, token);
            // A timeout takes this branch, and so does a process that is still reported as running
            // after the wait.
            if (await Task.WhenAny(concluido, temporizado).ConfigureAwait(false) != concluido || !processo.HasExited)
            {
                // Mata a árvore inteira: o agente costuma abrir processos filhos.
                try
                {
                    if (!processo.HasExited)
                    {
                        // Kill(true) ends the whole process tree, not only the direct child. The
                        // catch covers a process that exits between the check and the kill.
                        processo.Kill(true);
                    }
                }
                catch (Exception)
                {
                }

                // Espera um pouco o processo encerrado sair de vez.
                try
                {
                    // The wait for exit after the kill is capped at two seconds, and its errors
                    // are ignored, so a stuck tree cannot hold the caller.
                    await processo.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }

                return (null, string.Empty, string.Empty);
            }

            string texto = string.Empty;
            string textoErro = string.Empty;
            try
            {
                // Each read may wait at most two seconds after exit. If stdout times out, both
                // texts stay empty; if only stderr does, the stdout text is kept.
                texto = await saida.WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                textoErro = await erro.WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Se as saídas não fecharem a tempo, segue com o que já se tem.
            }

            // ExitCode is read before the finally block disposes the process.
            return (processo.ExitCode, texto, textoErro);
        }
        finally
        {
            processo?.Dispose();
        }
    }

    /// <summary>
    /// Leitura da saída de uma execução: a resposta final, o consumo e o que o programa dizia
    /// quando falhou. Aceita as saídas das três ferramentas: o Claude Code em stream-json (o
    /// envelope é o evento result), o Grok Build num JSON só e o Codex em JSON Lines, com o
    /// consumo somado de todos os turnos.
    /// </summary>
    public static ResultadoDoAgente Interpretar(Ferramenta ferramenta, Papel papel, string saida,
        string erroProcesso, int? codigo, TimeSpan limite, DateTimeOffset agora, TimeZoneInfo? fuso = null)
    {
        // Decision order: no code means timeout, a nonzero code forces an error message, and
        // otherwise the final JSON is extracted. If extraction fails, the error text is checked
        // for a usage limit before a plain failure is raised.
        ArgumentNullException.ThrowIfNull(saida);
        ArgumentNullException.ThrowIfNull(erroProcesso);

        // Interpretar is public and static, so it falls back to the local zone when no zone is
        // passed.
        TimeZoneInfo zona = fuso ?? TimeZoneInfo.Local;

        (string texto, string? erroCorpo, Consumo consumo) = LerSaida(ferramenta, saida);

        // Sem código, o processo passou do tempo e foi encerrado.
        if (!codigo.HasValue)
        {
            // For example, a 90.7-second limit truncates to "90s".
            string motivo = "passou do tempo limite de " + ((int)limite.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "s";
            // Trim().Length == 0 treats output made only of whitespace as silence too.
            if (ferramenta == Ferramenta.Grok && saida.Trim().Length == 0)
            {
                // Sem resposta nenhuma o Build costuma ter ficado esperando o login no navegador
                // — a credencial veio inválida — e isso precisa aparecer, não um timeout genérico.
                motivo += " sem responder nada; credencial do Grok inválida? Rode grok login e conclua no navegador";
            }

            // Usage measured before the timeout travels with the failure, so cost is not lost.
            throw new FalhaDoAgente(Ferramentas.Nome(ferramenta) + " (" + Papeis.Codigo(papel) + ") " + motivo + ".", consumo);
        }

        // Só uma execução que falhou pode ter sido barrada pelo limite da conta.
        bool podeSerLimite = erroCorpo != null || codigo != 0;

        // Código diferente de zero manda: a mensagem passa a ser a da saída de erro.
        if (codigo != 0)
        {
            // Stderr wins, then the error the envelope announced, then the answer text. Only the
            // last 300 characters are kept and masked.
            string erro = PrimeiroTexto(erroProcesso, erroCorpo ?? string.Empty, texto);
            erroCorpo = "saiu com código " + codigo.Value.ToString(CultureInfo.InvariantCulture) + ": "
                + Mascarar(Sufixo(erro, 300));
        }

        // Only an exit code of 0 with no declared error reaches JSON extraction.
        if (erroCorpo == null)
        {
            try
            {
                // The cost and usage travel with the parsed object.
                return new ResultadoDoAgente(ExtrairJson(texto), consumo);
            }
            catch (FalhaDoAgente excecao)
            {
                erroCorpo = excecao.Message;
                // Reasons are compared in upper case, so "end_turn" or "Stop" count as normal and
                // are not appended. Any other reason, such as a turn limit, is added to the error.
                if (consumo.Parada != null
                    && consumo.Parada.ToUpperInvariant() is not "END_TURN" and not "SUCCESS" and not "STOP" and not "COMPLETED")
                {
                    erroCorpo += " Motivo da parada informado pelo " + Ferramentas.Nome(ferramenta) + ": " + consumo.Parada + ".";
                }
            }
        }

        // A detecção do limite olha o texto, em qualquer ferramenta.
        string momento = Sufixo(texto + "\n" + (erroCorpo ?? string.Empty) + "\n" + erroProcesso, 3000);
        // podeSerLimite was fixed before extraction, so a clean exit whose JSON merely failed to
        // parse is never treated as a limit.
        if (podeSerLimite && DetectarLimite(momento, agora, zona, out DateTimeOffset? reset))
        {
            // All whitespace runs collapse to one space before the last 200 characters are kept
            // and masked.
            string contexto = Regex.Replace(momento, @"\s+", " ", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Trim();
            throw new LimiteAtingido(ferramenta, reset, Mascarar(Sufixo(contexto, 200)));
        }

        throw new FalhaDoAgente(Ferramentas.Nome(ferramenta) + " (" + Papeis.Codigo(papel) + "): "
            + Mascarar(erroCorpo ?? string.Empty), consumo);
    }

    /// <summary>
    /// A saída da execução lida do jeito de cada ferramenta. Devolve o texto final, o problema
    /// que a própria resposta anunciou (<c>null</c> se nenhum) e o consumo que ela mostrou.
    /// </summary>
    private static (string texto, string? erroCorpo, Consumo consumo) LerSaida(Ferramenta ferramenta, string saida)
    {
        // Codex prints a line of events, not one envelope, so it has its own reader.
        if (ferramenta == Ferramenta.Codex)
        {
            return EventosDoCodex(saida);
        }

        // Claude output may be a single object, an array or a stream of lines. The other tools
        // must print one JSON object as the whole output.
        JsonObject? envelope = ferramenta == Ferramenta.Claude ? EnvelopeDoClaude(saida) : Objeto(saida);

        // Sem envelope nenhum, a saída inteira é o texto e vale como erro, sem consumo.
        Consumo consumo = Detalhes(envelope);
        if (envelope == null)
        {
            // With no envelope, cost is pinned to 0 explicitly.
            consumo.CustoUsd = 0;
            return (saida, "a saída não veio em JSON", consumo);
        }

        string texto;
        string? erroCorpo;
        if (ferramenta == Ferramenta.Claude)
        {
            // Result e is_error vêm certos nesse modo, então o problema declarado basta.
            texto = Campo(envelope, "result");
            // Only a literal true counts as an error; a string "true" or a missing field does not.
            erroCorpo = Logico(envelope, "is_error") ? "o Claude Code marcou a execução como erro" : null;
        }
        else
        {
            // No Build, o envelope do tipo error é o único em que a resposta não vem em text.
            bool erro = string.Equals(Campo(envelope, "type"), "error", StringComparison.Ordinal);
            texto = erro ? Campo(envelope, "message") : Campo(envelope, "text");
            // Outside an error envelope, a string-valued "error" field becomes the announced
            // problem. A non-string error field is ignored.
            erroCorpo = erro ? (texto.Length == 0 ? "o Grok Build informou erro" : texto) : CampoOpcional(envelope, "error");
        }

        // O custo vem no campo da raiz ou num objeto cost com o total dentro.
        consumo.CustoUsd = Numero(envelope, "total_cost_usd") ?? Numero(envelope, "cost") ?? 0;
        // If cost is an object, its total_usd overrides the root values, but only when present and
        // numeric.
        if (envelope["cost"] is JsonObject cost)
        {
            consumo.CustoUsd = Numero(cost, "total_usd") ?? consumo.CustoUsd;
        }

        // With no numeric num_turns, the turn count stays as Detalhes left it. The double is
        // truncated to an int.
        consumo.Turnos = (int)(Numero(envelope, "num_turns") ?? consumo.Turnos);

        return (texto, erroCorpo, consumo);
    }

    /// <summary>
    /// Diz se o texto é o aviso de limite de uso da conta da ferramenta e, quando ele traz o
    /// horário de reset, quando retomar. Não há API de consulta, então o texto é o aviso possível.
    /// </summary>
    public static bool DetectarLimite(string texto, DateTimeOffset agora, TimeZoneInfo fuso, out DateTimeOffset? retomada)
    {
        // Checks only for a limit phrase. Retomada is tried afterwards, so a notice without a
        // readable reset time still returns true with a null resume time.
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentNullException.ThrowIfNull(fuso);

        // The out value is set before the early return, so callers always see null when there is
        // no limit.
        retomada = null;

        if (!Casa(TextoDeLimite, texto))
        {
            return false;
        }

        retomada = Retomada(texto, agora, fuso);
        return true;
    }

    /// <summary>
    /// A resposta final sai marcada entre três crases seguidas de json. O último bloco conta,
    /// porque uma resposta longa pode citar JSON de entrada antes do da resposta.
    /// </summary>
    public static JsonObject ExtrairJson(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);

        MatchCollection blocos;
        try
        {
            // Matches is lazy, so a timeout could surface while the collection is used. Count is
            // read outside this try.
            blocos = BlocoJson.Matches(texto);
        }
        catch (RegexMatchTimeoutException)
        {
            // Timeout de análise: trata como ausência de bloco.
            blocos = BlocoJson.Matches(string.Empty);
        }

        if (blocos.Count > 0)
        {
            // The fenced body goes through Tolerante first, so raw line breaks inside its strings
            // do not break parsing. A valid block that is an array or a value becomes a failure,
            // and so does a body that is empty or not JSON.
            try
            {
                return JsonNode.Parse(Tolerante(blocos[blocos.Count - 1].Groups[1].Value)) as JsonObject
                    ?? throw new FalhaDoAgente("O JSON final do agente precisa ser um objeto.");
            }
            catch (System.Text.Json.JsonException)
            {
                throw new FalhaDoAgente("O bloco ```json do agente não é um JSON válido.");
            }
        }

        // Sem fence: vale o último objeto JSON completo no fim do texto.
        if (ObjetoNoFim(texto) is JsonObject resultado)
        {
            return resultado;
        }

        // No erro vai o fim da resposta, que costuma dizer o porquê.
        string fim = Regex.Replace(texto, @"\s+", " ", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Trim();
        // Only the last 160 characters, with whitespace collapsed, go into the message, and they
        // are masked first.
        fim = Mascarar(Sufixo(fim, 160));
        throw new FalhaDoAgente("Resposta do agente sem bloco ```json." + (fim.Length == 0 ? string.Empty : " Fim da resposta: " + fim));
    }

    /// <summary>
    /// Tira do texto o que parece segredo — token de API, JWT, bearer — antes que ele vá para
    /// o cartão, o relatório ou o log.
    /// </summary>
    public static string Mascarar(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);

        // Heurística: pode deixar passar um segredo num formato não previsto aqui.
        try
        {
            // Replacement happens on every match, so several secrets in one text are all hidden.
            return Segredo.Replace(texto, marca => marca.Groups[1].Success
                ? marca.Groups[1].Value + "***"
                : "***");
        }
        catch (RegexMatchTimeoutException)
        {
            // Orçamento da heurística estourado: devolve o texto como veio.
            return texto;
        }
    }

    /// <summary>
    /// Os eventos do Codex em JSON Lines: o texto é a última mensagem do agente e o consumo
    /// soma o de cada turn.completed, com o cache lido fora dos tokens de entrada.
    /// </summary>
    private static (string texto, string? erroCorpo, Consumo consumo) EventosDoCodex(string saida)
    {
        // Cache reads start at 0 rather than unset, so the sum on each turn.completed always has a
        // base to add to.
        var consumo = new Consumo { TokensCacheLeitura = 0 };
        var texto = string.Empty;
        string? corpo = null;
        var concluido = false;

        foreach (JsonObject evento in Linhas(saida))
        {
            // Any event carrying a model name updates it, so the last one seen wins.
            string? modelo = Campo(evento, "model");
            if (modelo.Length > 0)
            {
                consumo.Modelo = modelo;
            }

            switch (Campo(evento, "type"))
            {
                case "item.completed":
                    // Each agent or assistant message replaces the previous one, so the text is
                    // the final message of the run.
                    if (evento["item"] is JsonObject item
                        && Campo(item, "type") is "agent_message" or "assistant_message")
                    {
                        texto = Campo(item, "text");
                    }

                    break;

                case "turn.completed":
                    if (evento["usage"] is JsonObject usage)
                    {
                        // Cached tokens are taken out of the input count. For example,
                        // input_tokens 1000 with 800 cached adds 200 to input and 800 to cache
                        // reads; Math.Max keeps a larger cached value from going negative.
                        var lidos = (int)(Numero(usage, "cached_input_tokens") ?? 0);
                        consumo.TokensEntrada += Math.Max(0, (int)(Numero(usage, "input_tokens") ?? 0) - lidos);
                        consumo.TokensCacheLeitura = consumo.TokensCacheLeitura is { } ja ? ja + lidos : null;
                        consumo.TokensSaida += (int)(Numero(usage, "output_tokens") ?? 0);
                    }

                    // The turn count goes up even when the event has no usage object.
                    consumo.Turnos++;
                    concluido = true;
                    break;

                case "turn.failed":
                case "error":
                    // Keeps the last 500 characters of the message; a failure with no message gets
                    // a fixed text. Only the latest failure is kept.
                    if (Campo(evento, "message").Length > 0)
                    {
                        corpo = Sufixo(Campo(evento, "message"), 500);
                    }
                    else
                    {
                        corpo = "o Codex informou erro";
                    }

                    // A failure clears the completed flag, so the run counts as complete only when
                    // a turn.completed comes after every failure. A later completed turn does not
                    // clear a stored error.
                    concluido = false;
                    break;
            }
        }

        // Sem turn.completed no fim, a execução ficou incompleta.
        consumo.Parada = concluido ? null : "incompleta";
        // This covers output with no events at all, such as empty text or plain lines with no
        // JSON.
        if (corpo == null && !concluido)
        {
            corpo = "o Codex não concluiu o turno (saída sem turn.completed)";
        }

        return (texto, corpo, consumo);
    }

    /// <summary>
    /// Reads usage fields shared by the formats. Null input gives an empty Consumo, which the
    /// callers then complete.
    /// </summary>
    private static Consumo Detalhes(JsonObject? envelope)
    {
        var consumo = new Consumo();
        if (envelope == null)
        {
            return consumo;
        }

        // A missing or non-object usage becomes an empty object, so every lookup below yields null
        // and the counts end at 0.
        JsonObject uso = envelope["usage"] as JsonObject ?? new JsonObject();
        // Both naming schemes are summed. Only one is expected in a given envelope, so the sum
        // picks whichever is present.
        consumo.TokensEntrada = (int)((Numero(uso, "input_tokens") ?? 0)
            + (Numero(uso, "prompt_tokens") ?? 0));
        consumo.TokensSaida = (int)((Numero(uso, "output_tokens") ?? 0)
            + (Numero(uso, "completion_tokens") ?? 0));
        // Cache counts stay unset when the key is absent. A key present with a non-number value
        // becomes 0.
        if (uso.ContainsKey("cache_read_input_tokens"))
        {
            consumo.TokensCacheLeitura = (int)(Numero(uso, "cache_read_input_tokens") ?? 0);
        }

        if (uso.ContainsKey("cache_creation_input_tokens"))
        {
            consumo.TokensCacheEscrita = (int)(Numero(uso, "cache_creation_input_tokens") ?? 0);
        }

        // O motivo da parada vem como stop_reason, stopReason ou, em erro, subtype; o modelo,
        // na raiz ou dentro de usage.
        consumo.Parada = CampoOpcional(envelope, "stop_reason") ?? CampoOpcional(envelope, "stopReason")
            ?? CampoOpcional(envelope, "subtype");
        // A string model at the root wins over one inside usage.
        consumo.Modelo = CampoOpcional(envelope, "model") ?? CampoOpcional(uso, "model");

        return consumo;
    }

    /// <summary>
    /// O envelope do Claude Code: o objeto inteiro na raiz, ou uma lista onde o item de tipo
    /// "result" traz tudo. O stream-json sai em linhas — uma por evento, com o balanço no type
    /// "result". O último resultado do fluxo vence.
    /// </summary>
    private static JsonObject? EnvelopeDoClaude(string texto)
    {
        // Trimmed whole-output parse. A single JSON object is returned as is, without checking its
        // type field.
        JsonNode? raiz = ObjetoOuLista(texto);
        if (raiz is JsonObject objeto)
        {
            return objeto;
        }

        if (raiz is JsonArray painel)
        {
            // Scans backwards, so the last result item in an array wins.
            for (var posicao = painel.Count - 1; posicao >= 0; posicao--)
            {
                if (painel[posicao] is JsonObject item && string.Equals(Campo(item, "type"), "result", StringComparison.Ordinal))
                {
                    return item;
                }
            }
        }

        // Fallback for line streams: every line is checked and the last result event is kept.
        JsonObject? resultado = null;
        foreach (JsonObject linha in Linhas(texto))
        {
            if (string.Equals(Campo(linha, "type"), "result", StringComparison.Ordinal))
            {
                resultado = linha;
            }
        }

        return resultado;
    }

    /// <summary>Objetos em linha de uma saída mista — os programas de fluxo misturam avisos e progresso; só vale o que é JSON.</summary>
    private static IEnumerable<JsonObject> Linhas(string texto)
    {
        // Splitting on '\n' and trimming also removes a trailing '\r' from Windows line endings.
        foreach (string pedaco in texto.Split('\n'))
        {
            string linha = pedaco.Trim();
            // A line must start with a brace and parse as an object; progress text, arrays and
            // broken lines are skipped quietly.
            if (linha.StartsWith('{') && Objeto(linha) is JsonObject cada)
            {
                yield return cada;
            }
        }
    }

    /// <summary>Varre de trás para frente atrás de uma chave que abra um objeto válido até o fim do texto.</summary>
    private static JsonObject? ObjetoNoFim(string texto)
    {
        // Looks back at most 20000 characters from the end. Each '{' found is tried with the rest
        // of the text, so trailing text other than whitespace rejects it. In "x {"a":{"b":1}}",
        // the inner "{"b":1}}" fails and the outer object parses.
        for (var posicao = texto.Length - 1; posicao >= 0 && texto.Length - posicao < 20000; posicao--)
        {
            if (texto[posicao] == '{' && Objeto(texto[posicao..]) is JsonObject objeto)
            {
                return objeto;
            }
        }

        return null;
    }

    private static JsonObject? Objeto(string texto)
    {
        try
        {
            // Parse results that are arrays or values become null through the "as" cast, just as
            // invalid JSON does through the catch.
            return JsonNode.Parse(Tolerante(texto)) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static JsonNode? ObjetoOuLista(string texto)
    {
        try
        {
            // Unlike Objeto, this keeps arrays, which EnvelopeDoClaude needs to search for the
            // result item.
            return JsonNode.Parse(Tolerante(texto.Trim()));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Escapa quebras de linha e tabulações cruas dentro de strings, que quebrariam o JSON por
    /// nada. Só dentro da string; fora dela são espaço válido.
    /// </summary>
    private static string Tolerante(string texto)
    {
        var limpo = new StringBuilder(texto.Length);
        // dentroDeTexto is true while inside a string literal, and escape is true right after a
        // backslash inside one.
        var dentroDeTexto = false;
        var escape = false;
        foreach (char caractere in texto)
        {
            // For example, a raw line break inside "a<LF>b" becomes the two characters \n. Outside
            // strings, and right after a backslash, characters pass through unchanged.
            if (dentroDeTexto && !escape && caractere is '\r' or '\n' or '\t')
            {
                limpo.Append(caractere == '\r' ? "\\r" : caractere == '\n' ? "\\n" : "\\t");
                continue;
            }

            limpo.Append(caractere);
            if (escape)
            {
                escape = false;
            }
            else if (caractere == '\\' && dentroDeTexto)
            {
                // Flags the next character as escaped, so an escaped quote does not end the
                // string.
                escape = true;
            }
            else if (caractere == '"')
            {
                // Every unescaped quote toggles string state. Quotes outside strings are not
                // expected in valid JSON.
                dentroDeTexto = !dentroDeTexto;
            }
        }

        return limpo.ToString();
    }

    /// <summary>
    /// O horário de reset escrito no aviso, com am/pm. Com mês e dia vale essa data; com dia da
    /// semana, a próxima ocorrência dele; sem nada, hoje ou amanhã. Um fuso entre parênteses logo
    /// depois manda; senão vale o local.
    /// </summary>
    private static DateTimeOffset? Retomada(string texto, DateTimeOffset agora, TimeZoneInfo local)
    {
        // Any failure to read a time returns null. The caller then still reports a limit, but with
        // no resume time.
        Match hora;
        try
        {
            hora = HorarioDeReset.Match(texto);
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }

        if (!hora.Success)
        {
            return null;
        }

        TimeZoneInfo fuso = local;
        // The zone name is searched only inside the next 40 characters after the match.
        int depois = hora.Index + hora.Length;
        if (depois < texto.Length)
        {
            int fim = Math.Min(texto.Length, depois + 40);
            // A "(" past that window is ignored, but the matching ")" may lie beyond it.
            int abre = texto.IndexOf('(', depois, fim - depois);
            int fecha = abre < 0 ? -1 : texto.IndexOf(')', abre);
            if (abre >= 0 && fecha > abre)
            {
                string quem = texto.Substring(abre + 1, fecha - abre - 1);
                if (quem.Equals("UTC", StringComparison.OrdinalIgnoreCase)
                    || quem.Equals("GMT", StringComparison.OrdinalIgnoreCase))
                {
                    // UTC and GMT are handled by name here, in case the system zone lookup does
                    // not know them.
                    fuso = TimeZoneInfo.Utc;
                }
                else
                {
                    try
                    {
                        // Otherwise the text must be a system zone id. An unknown name falls back
                        // to the caller's zone, with no error.
                        fuso = TimeZoneInfo.FindSystemTimeZoneById(quem);
                    }
                    catch (Exception)
                    {
                        fuso = local;
                    }
                }
            }
        }

        if (!int.TryParse(hora.Groups["h"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var h))
        {
            return null;
        }

        var m = 0;
        if (hora.Groups["m"].Success)
        {
            // The regex guarantees two digits, so a failed parse only leaves the minute at 0.
            int.TryParse(hora.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out m);
        }

        // Converts 12-hour time to 24-hour time. For example, 11pm gives 11 % 12 + 12 = 23, 12am
        // gives 0, and 12pm gives 0 + 12 = 12.
        h = h % 12 + (hora.Groups["ap"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
        // "Today" and "this year" are taken in the notice's zone, not the machine's.
        DateTime noFuso = TimeZoneInfo.ConvertTime(agora, fuso).DateTime;
        string resto = hora.Groups["resto"].Value;
        Match mes = MesEscrito.Match(resto);
        DateTime alvo;
        if (mes.Success)
        {
            var indice = Array.FindIndex(Meses, nome => nome.Equals(mes.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            if (indice < 0 || !int.TryParse(mes.Groups["dia"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var dia))
            {
                return null;
            }

            try
            {
                alvo = new DateTime(noFuso.Year, indice + 1, dia, h, m, 0, DateTimeKind.Unspecified);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Mês e dia sem par no calendário (Feb 30, Sep 31): a saída da ferramenta é
                // texto livre, e a data inválida não pode derrubar a detecção — fica sem retomada.
                return null;
            }

            // A month and day already past this year move to next year.
            if (ParaFuso(alvo, fuso) <= agora)
            {
                alvo = alvo.AddYears(1);
            }
        }
        else
        {
            // If the text names no month, the first weekday name found in resto picks the day.
            // With no weekday, the target is today at that time.
            var indice = Array.FindIndex(Dias, nome => resto.Contains(nome, StringComparison.OrdinalIgnoreCase));
            alvo = new(noFuso.Year, noFuso.Month, noFuso.Day, h, m, 0, DateTimeKind.Unspecified);
            if (indice >= 0)
            {
                // DayOfWeek counts from Sunday = 0. Adding 6 mod 7 makes Monday 0 and Sunday 6,
                // matching Dias.
                var hoje = ((int)alvo.DayOfWeek + 6) % 7;
                // Days forward to the named weekday, never negative. For example, Friday (4) from
                // Wednesday (2) gives 2; Monday (0) from Friday (4) gives ((0 - 4) % 7 + 7) % 7 =
                // 3.
                var somar = ((indice - hoje) % 7 + 7) % 7;
                alvo = alvo.AddDays(somar);
                if (ParaFuso(alvo, fuso) <= agora)
                {
                    // A weekday time already past today moves a full week ahead.
                    alvo = alvo.AddDays(7);
                }
            }
            else if (ParaFuso(alvo, fuso) <= agora)
            {
                // With no day named, a time already past today means tomorrow.
                alvo = alvo.AddDays(1);
            }
        }

        DateTimeOffset retoma = ParaFuso(alvo, fuso);
        // Caps the pause at seven days from now, so a misread year or date cannot stall the
        // workflow for long.
        DateTimeOffset teto = agora.AddDays(PausaMaximaDias);

        // Dois minutos de folga depois do reset, nunca além do teto.
        return retoma.AddMinutes(2) < teto ? retoma.AddMinutes(2) : teto;
    }

    /// <summary>
    /// The wall-clock time in the zone is paired with the offset the zone reports for it.
    /// </summary>
    private static DateTimeOffset ParaFuso(DateTime local, TimeZoneInfo fuso) =>
        new(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), fuso.GetUtcOffset(local));

    private static (string[] argumentos, string? entrada) Argumentos(Ferramenta ferramenta, Papel papel,
        string prompt, string pasta, string? arquivo)
    {
        // The role's turn limit goes to every tool except Codex, which gets none here.
        int turnos = Papeis.Limites(papel).Turnos;
        var etapas = turnos.ToString(CultureInfo.InvariantCulture);

        switch (ferramenta)
        {
            case Ferramenta.Claude:
            {
                // As permissões do papel entram como ferramentas liberadas e bloqueadas.
                (string leitura, string bloqueio, string? permissao) = Claude(papel);
                // Sets print mode, streamed JSON output, verbose output and the role's turn limit.
                // The allowed and blocked tool lists come from Claude(papel).
                List<string> argumentos =
                [
                    "-p",
                    "--output-format", "stream-json",
                    "--verbose",
                    "--max-turns", etapas,
                    "--allowedTools", leitura,
                    "--disallowedTools", bloqueio,
                ];

                // Only roles with a permission mode, currently just Dev, get the --permission-mode
                // flag.
                if (permissao != null)
                {
                    argumentos.Add("--permission-mode");
                    argumentos.Add(permissao);
                }

                // O pedido segue inteiro pela entrada padrão: ele traz caracteres que na linha
                // de comando do Windows são metacaracteres e quebrariam a execução.
                return (argumentos.ToArray(), prompt);
            }

            case Ferramenta.Grok:
            {
                // O Build lê o prompt por arquivo, sai em JSON e recebe o limite de etapas; a
                // permissão entra como trava do próprio programa, que recusa o que ficou de fora.
                List<string> argumentos =
                [
                    "--no-auto-update",
                    "--cwd", pasta,
                ];
                argumentos.AddRange(Grok(papel));
                argumentos.Add("--max-turns");
                argumentos.Add(etapas);
                argumentos.Add("--prompt-file");
                // Executar always writes a file for Grok before calling this, so the empty
                // fallback is not reached from there.
                argumentos.Add(arquivo ?? string.Empty);
                argumentos.Add("--output-format");
                argumentos.Add("json");

                // A null entrada means nothing is written to stdin; Rodar still closes it.
                return (argumentos.ToArray(), null);
            }

            // Any tool other than Claude and Grok gets the Codex command line.
            case Ferramenta.Codex:
            default:
            {
                // `-a never exec`: nunca pede aprovação, porque na rotina não há terminal
                // interativo. O dev escreve no workspace e o aviso de commit vai junto do prompt,
                // já que o orquestrador grava o commit depois que o dev termina.
                var papeisTexto = papel == Papel.Dev
                    ? "Aviso do orquestrador: neste ambiente o commit não é permitido. Faça as alterações e rode "
                        + "os testes, mas deixe tudo sem commit: o orquestrador grava o commit com a chave do card "
                        + "assim que você concluir.\n\n"
                    : string.Empty;
                // Only Dev and Revisor get a writable sandbox; every other role runs read-only.
                // The final "-" makes the tool read the prompt, with any Dev notice before it,
                // from stdin.
                return
                (
                    new[]
                    {
                        "-a", "never", "exec", "--json", "--color", "never", "--skip-git-repo-check",
                        "--sandbox", (papel == Papel.Dev || papel == Papel.Revisor) ? "workspace-write" : "read-only",
                        "--cd", pasta, "-"
                    },
                    papeisTexto + prompt
                );
            }
        }
    }

    /// <summary>
    /// Returns the allowed tool list, the blocked tool list, and an optional permission mode. Each
    /// Bash(x:*) entry names a command prefix.
    /// </summary>
    private static (string leitura, string bloqueio, string? permissao) Claude(Papel papel)
    {
        switch (papel)
        {
            case Papel.Analista:
            {
                // Só leitura do código e do histórico, sem rede nem segredos.
                #pragma warning disable S103 // lista longa de ferramentas
                const string leitura = "Read,Grep,Glob,Bash(git log:*),Bash(git show:*),Bash(git grep:*),Bash(git diff:*),"
                    + "Bash(ls:*)";
                const string bloqueio = "Edit,Write,MultiEdit,WebFetch,WebSearch,Bash(curl:*),Bash(wget:*),Bash(ssh:*),"
                    + "Bash(scp:*),Bash(sudo:*),Bash(secret-tool:*)";
                #pragma warning restore S103
                return (leitura, bloqueio, null);
            }

            case Papel.Dev:
            {
                // Dev is the only role with unrestricted Bash, edit and write tools; the blocked
                // list then narrows Bash.
                const string leitura = "Read,Grep,Glob,Edit,Write,MultiEdit,Bash";

                // O dev edita e roda comandos, mas sem rede, sem segredos e sem mexer na main
                // nem publicar.
                const string bloqueio = "WebFetch,WebSearch,Bash(curl:*),Bash(wget:*),Bash(ssh:*),Bash(scp:*),"
                    + "Bash(sudo:*),Bash(secret-tool:*),Bash(git checkout main:*),Bash(git push:*),Bash(git merge:*),"
                    + "Bash(rm -rf /:*)";
                // acceptEdits lets file edits go through without stopping to ask, since no one is
                // at a terminal.
                return (leitura, bloqueio, "acceptEdits");
            }

            case Papel.Revisor:
            {
                // O revisor lê e roda comandos, mas não edita nem commita, e fica sem rede.
                const string leitura = "Read,Grep,Glob,Bash";
                #pragma warning disable S103 // lista longa de ferramentas
                const string bloqueio = "Edit,Write,MultiEdit,WebFetch,WebSearch,Bash(curl:*),Bash(wget:*),Bash(ssh:*),"
                    + "Bash(scp:*),Bash(sudo:*),Bash(secret-tool:*),Bash(git commit:*),Bash(git add:*)";
                #pragma warning restore S103
                return (leitura, bloqueio, null);
            }

            default:
            {
                // Demais papéis: só leitura, como o analista.
                const string leitura = "Read,Grep,Glob,Bash(git log:*),Bash(git show:*),Bash(git grep:*),Bash(git diff:*),Bash(ls:*)";
                #pragma warning disable S103 // lista longa de ferramentas
                const string bloqueio = "Edit,Write,MultiEdit,WebFetch,WebSearch,Bash(curl:*),Bash(wget:*),Bash(ssh:*),"
                    + "Bash(scp:*),Bash(sudo:*),Bash(secret-tool:*)";
                #pragma warning restore S103
                return (leitura, bloqueio, null);
            }
        }
    }

    private static string[] Grok(Papel papel)
    {
        // Read, Grep and Glob are allowed in every role.
        string[] navegar = ["--allow", "Read", "--allow", "Grep", "--allow", "Glob"];

        // A busca na web fica desligada em todos os papéis; os que têm shell recebem também
        // a lista de comandos de rede e de segredos negados.
        string[] bloqueio =
        [
            "--disable-web-search",
            "--deny", "Bash(curl*)", "--deny", "Bash(wget*)", "--deny", "Bash(ssh*)",
            "--deny", "Bash(sudo*)", "--deny", "Bash(secret-tool*)",
        ];
        // Permission flags per role. Prefixo puts the mode flags before the read tools, and the
        // shell-capable roles add the network and secret denies.
        return papel switch
        {
            // dontAsk recusa a chamada de ferramenta que sai da lista, sem nunca perguntar.
            Papel.Analista => Prefixo(["--permission-mode", "dontAsk", "--sandbox", "strict", "--disable-web-search"], navegar).Concat(
                [
                    "--allow", "Bash(git log *)",
                    "--allow", "Bash(git diff *)",
                ]).ToArray(),

            Papel.Dev =>
            [
                .. Prefixo(["--permission-mode", "dontAsk"], navegar),
                "--allow", "Edit", "--allow", "Write", "--allow", "Bash",
                "--deny", "Bash(git push*)", "--deny", "Bash(git merge*)",
                "--deny", "Bash(git checkout main*)",
                .. bloqueio,
            ],

            // O revisor lê e roda comandos, mas não edita nem commita.
            Papel.Revisor => Prefixo(["--permission-mode", "dontAsk"], navegar).Concat(
                [
                    "--allow", "Bash",
                    "--deny", "Bash(git commit*)", "--deny", "Bash(git add*)", "--deny", "Edit", "--deny", "Write",
                ]).Concat(bloqueio).ToArray(),

            _ => Prefixo(["--permission-mode", "dontAsk", "--disallowed-tools", "Bash"], navegar).Append("--disable-web-search").ToArray(),
        };
    }

    /// <summary>
    /// Builds a new array: every item of inicio followed by every item of fim. Neither input is
    /// changed.
    /// </summary>
    private static string[] Prefixo(string[] inicio, string[] fim)
    {
        var juntos = new string[inicio.Length + fim.Length];
        inicio.CopyTo(juntos, 0);
        fim.CopyTo(juntos, inicio.Length);
        return juntos;
    }

    /// <summary>
    /// O ambiente que o agente recebe: só as variáveis da lista curta e as LC_*, com a pasta do
    /// git à frente do PATH.
    /// </summary>
    private static Dictionary<string, string> Ambiente()
    {
        // The case-insensitive comparer keeps one PATH entry, whatever casing the system uses for
        // its name.
        var ambiente = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entrada in Environment.GetEnvironmentVariables())
        {
            if (entrada.Key is string nome && entrada.Value is string valor
                && (nome.StartsWith("LC_", StringComparison.OrdinalIgnoreCase)
                    || Array.Exists(Permitidas, item => item.Equals(nome, StringComparison.OrdinalIgnoreCase))))
            {
                ambiente[nome] = valor;
            }
        }

        // O agente usa o git por baixo; com ele à frente do PATH, acha o git mesmo quando ele
        // não está no PATH da máquina.
        string? git = Git.AcharPrograma();
        if (git != null)
        {
            string? pasta = Path.GetDirectoryName(git);
            if (!string.IsNullOrEmpty(pasta))
            {
                // The git folder goes in front of any existing PATH. With no inherited PATH, it
                // becomes the only entry.
                string atual = ambiente.TryGetValue("PATH", out string? caminho) ? caminho : string.Empty;
                ambiente["PATH"] = pasta + Path.PathSeparator + atual;
            }
        }

        return ambiente;
    }

    /// <summary>As pastas onde procurar os programas nesta máquina.</summary>
    private static IEnumerable<string> PastasDoPrograma()
    {
        // PATH is read from the current process, and empty segments and surrounding spaces are
        // dropped.
        var caminho = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(caminho))
        {
            foreach (string pasta in caminho.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return pasta.Trim();
            }
        }

        // Instalações por usuário costumam pôr os programas nestas pastas.
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // These user folders come after PATH, so they are checked only once no PATH folder has the
        // program.
        if (!string.IsNullOrEmpty(usuario))
        {
            yield return Path.Combine(usuario, ".local", "bin");
            yield return Path.Combine(usuario, ".grok", "bin");
            yield return Path.Combine(usuario, ".claude", "bin");
        }
    }

    /// <summary>Casamento dentro do orçamento de tempo do regex.</summary>
    private static bool Casa(Regex regex, string texto)
    {
        try
        {
            // A regex timeout counts as no match. For limit detection, that means the text is not
            // treated as a limit.
            return regex.IsMatch(texto);
        }
        catch (RegexMatchTimeoutException)
        {
            // Orçamento estourado: não assume limite.
            return false;
        }
    }

    /// <summary>
    /// Missing fields and non-string fields both read as the empty string.
    /// </summary>
    private static string Campo(JsonObject objeto, string nome) => CampoOpcional(objeto, nome) ?? string.Empty;

    /// <summary>
    /// Returns only string-typed values; a number or an object under the name gives null.
    /// </summary>
    private static string? CampoOpcional(JsonObject objeto, string nome) =>
        objeto[nome] is JsonNode campo && campo.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? campo.GetValue<string>()
            : null;

    /// <summary>
    /// Only a JSON true counts; false, strings, numbers and missing fields are all false.
    /// </summary>
    private static bool Logico(JsonObject objeto, string nome) =>
        objeto[nome] is JsonNode campo && campo.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Only JSON numbers that fit a double are read; a quoted number such as "12" gives null.
    /// </summary>
    private static double? Numero(JsonObject objeto, string nome) =>
        objeto[nome] is JsonNode campo && campo.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && campo.AsValue().TryGetValue<double>(out double valor)
                ? valor
                : null;

    /// <summary>
    /// Returns the first argument that is not blank, trimmed, or an empty string if all are blank.
    /// </summary>
    private static string PrimeiroTexto(params string[] textos)
    {
        foreach (string texto in textos)
        {
            if (!string.IsNullOrWhiteSpace(texto))
            {
                return texto.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Keeps the last characters. For example, Sufixo("abcdef", 3) gives "def", and a text within
    /// the limit is returned unchanged.
    /// </summary>
    private static string Sufixo(string texto, int limite) =>
        texto.Length > limite ? texto[^limite..] : texto;
}
