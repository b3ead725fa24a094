/*
 * Keeps one machine per card by treating marker comments on the tracker as the only record of a
 * reservation. Reservar reads the comments, removes this owner's lapsed marks, posts its own mark,
 * waits, re-reads and keeps the mark with the lowest numeric comment id still in force, deleting
 * its own mark if it lost. Every check goes through Reservas, which parses and sorts the marks,
 * and Ativas, which drops marks past their expiry plus Tolerancia. Both measure time against the
 * earlier of the local clock and Jira.HoraDoServidor. Conferir and DonoAtual reread the comments
 * on every call, and Liberar deletes an owner's marks without any time check.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Orquestrador.Base;

/// <summary>
/// A reserva de um card pelo orquestrador. Uma máquina por card.
/// </summary>
/// <remarks>
/// <para>
/// A <b>verdade</b> da reserva é o próprio comentário no Jira: a marca, a validade e o dono. Esta é uma
/// classe estática sem estado e sem disco. Conferir lê o Jira sempre.
/// </para>
/// <para>
/// Então uma máquina que morre larga a reserva sozinha, sem ninguém limpar nada: ela vale até o instante
/// gravado, e passado isso qualquer máquina reaproveita o card. O comentário de uma reserva antiga
/// sobrevive do lado do Jira e <see cref="Liberar"/> o apaga; isso é higiene, não regra.
/// </para>
/// <para>
/// Duas máquinas podem querer o mesmo card ao mesmo tempo, e o Jira não tem ETag para isso. O desempate
/// mora no código: de duas reservas vale a de identificador de comentário menor — cronológico, porque é a
/// ordem em que o Jira as registou. <see cref="Reservar"/> publica a sua, espera <c>espera</c>, lê tudo e
/// fica com a vencedora.
/// </para>
/// </remarks>
public static class Reserva
{
    /// <summary>A validade máxima de uma reserva, contada a partir de agora; a que grava mais do que isso não é reserva.</summary>
    public static readonly TimeSpan Limite = TimeSpan.FromHours(24);

    /// <summary>A folga que absorve divergência entre os relógios do Jira e da máquina.</summary>
    /// <remarks>Uma reserva ainda vale <c>Tolerancia</c> passada a validade gravada.</remarks>
    public static readonly TimeSpan Tolerancia = TimeSpan.FromMinutes(5);

    /// <summary>A reserva de um card deixou de ser desta máquina.</summary>
    public sealed class Perdida : Exception
    {
        /// <summary>Aponta o card que perdeu a reserva.</summary>
        public Perdida(string chave)
            : base($"a reserva do card {chave} não é mais desta máquina") => Chave = chave;

        /// <summary>O construtor padrão de exceção.</summary>
        public Perdida()
            => Chave = string.Empty;

        /// <summary>O construtor padrão de exceção, preservando a causa interna.</summary>
        public Perdida(string mensagem, Exception interna)
            : base(mensagem, interna) => Chave = string.Empty;

        /// <summary>O card em questão, para dizer qual.</summary>
        public string Chave { get; }
    }

    /// <summary>
    /// A marca de uma reserva no texto do comentário.
    /// </summary>
    /// <remarks>O <c>dono</c> e a <c>ate</c> saem daqui; o número vem do Jira e nunca do texto.</remarks>
    private static readonly Regex Marca = new(
        @"\[orq-reserva maquina=(?<dono>\S+) ate=(?<ate>\S+)\]",
        RegexOptions.CultureInvariant | RegexOptions.Compiled,
        TimeSpan.FromSeconds(1));

    /// <summary>Uma reserva lida de um comentário: o identificador, o dono e a validade.</summary>
    private sealed record Viva(string Id, string Dono, DateTimeOffset Ate);

    /// <summary>
    /// Monta o texto do comentário de reserva: uma linha legível e a marca que a conferência lê.
    /// </summary>
    /// <param name="dono">O identificador da máquina, para dizer qual é o dono em toda lista de reservas.</param>
    /// <param name="ate">O instante até o qual a reserva vale.</param>
    public static string Texto(string dono, DateTimeOffset ate)
    {
        // dono is written after maquina= and read back by Marca as \S+, so an owner containing
        // whitespace produces a comment that is never recognised as a reservation.
        ArgumentNullException.ThrowIfNull(dono);

        // A identidade é "maquina/agente"; a linha lida por gente mostra os dois lados separados.
        var barra = dono.IndexOf('/');
        // Only the first slash splits: "m1/a" becomes "m1, agente a", and a dono without a slash
        // is shown unchanged. Only the readable sentence changes; the mark keeps dono exactly as
        // given.
        var legivel = barra < 0 ? dono : string.Concat(dono.AsSpan(0, barra), ", agente ", dono.AsSpan(barra + 1));
        // The readable hour is local time with no year or offset, so it serves people only;
        // parsing relies solely on the ate value inside the mark.
        var hora = ate.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

        // Marca searches the whole text, so the readable sentence in front of the bracketed mark
        // never affects parsing.
        return $"Card reservado pelo orquestrador na máquina {legivel} até {hora}. [orq-reserva maquina={dono} ate={Iso(ate)}]";
    }

    /// <summary>Se o texto de um comentário traz a marca de uma reserva do orquestrador.</summary>
    public static bool EReserva(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);

        // A regex timeout yields Match.Empty in Achar, so a pathological text counts as no
        // reservation instead of throwing. Unlike Reservas, this does not check the date or the
        // comment id.
        return Achar(texto).Success;
    }

    /// <summary>
    /// O dono válido de um card, ou <c>null</c>.
    /// </summary>
    /// <param name="agora">O instante contra o qual a validade de cada reserva se mede. Uma que ele já passou não corta ninguém.</param>
    /// <remarks>
    /// Entre reservas válidas ao mesmo tempo vale a de identificador de Jira menor. Comentário sem a marca,
    /// sem data legível ou sem identificador numérico não é reserva nenhuma.
    /// </remarks>
    public static string? Dono(IReadOnlyList<Comentario> comentarios, DateTimeOffset agora)
    {
        ArgumentNullException.ThrowIfNull(comentarios);

        // Ativas is sorted by numeric id, so the first entry is the earliest mark still in force;
        // an empty list or one with only lapsed marks gives null. For example, ids 12 (ate 10:00)
        // and 15 (ate 11:00) at agora 10:06 leave only 15, because 10:05 is not after 10:06.
        return Ativas(comentarios, agora).FirstOrDefault()?.Dono;
    }

    /// <summary>
    /// Quem está reservado agora no card <paramref name="chave"/><i>, lido do Jira sempre</i>.
    /// </summary>
    /// <remarks>
    /// A validade se mede pelo menor entre o agora e a hora do Jira (<see cref="Jira.HoraDoServidor"/>).
    /// O <c>agora</c> opcional é a porta do teste.
    /// </remarks>
    public static async Task<string?> DonoAtual(
        Jira jira,
        string chave,
        DateTimeOffset? agora = null)
    {
        ArgumentNullException.ThrowIfNull(jira);
        ArgumentNullException.ThrowIfNull(chave);

        // Without agora the local clock is used, and Referencia may still pull it back to the
        // server time.
        var instante = agora ?? DateTimeOffset.Now;

        var comentarios = await jira.Comentarios(chave, 100).ConfigureAwait(false);
        var hora = await Referencia(jira, instante).ConfigureAwait(false);

        return Dono(comentarios, hora);
    }

    /// <summary>
    /// Confere que <paramref name="dono"/> ainda é o dono de <paramref name="chave"/><i>agora</i>, no Jira.
    /// </summary>
    /// <param name="agora">Como em <see cref="DonoAtual"/>.</param>
    /// <exception cref="Perdida">Quando a reserva não é mais desta máquina.</exception>
    public static async Task Conferir(
        Jira jira,
        string chave,
        string dono,
        DateTimeOffset? agora = null)
    {
        ArgumentNullException.ThrowIfNull(dono);

        var atual = await DonoAtual(jira, chave, agora).ConfigureAwait(false);

        // The comparison is ordinal. A null atual (no mark in force) and a different owner both
        // throw Perdida, so a lapsed own reservation is handled the same as one taken by another
        // machine.
        if (!string.Equals(atual, dono, StringComparison.Ordinal))
        {
            throw new Perdida(chave);
        }
    }

    /// <summary>
    /// Reserva <paramref name="chave"/> para <paramref name="dono"/> por até <paramref name="validadeMin"/> minutos.
    /// </summary>
    /// <param name="validadeMin">O limite da reserva, em minutos.</param>
    /// <param name="espera">A janela para a outra máquina que reservou ao mesmo tempo se manifestar. Teste passa zero; o padrão é três segundos.</param>
    /// <param name="agora">A linha de corte das validades. Teste passa o instante; a máquina usa o relógio dela, limitado pela hora do Jira.</param>
    /// <returns><c>true</c> se a reserva é desta máquina ao sair da janela; <c>false</c> se outra ficou com o card — este card é dela.</returns>
    public static async Task<bool> Reservar(
        Jira jira,
        string chave,
        string dono,
        int validadeMin,
        DateTimeOffset? agora = null,
        TimeSpan? espera = null)
    {
        ArgumentNullException.ThrowIfNull(jira);
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(dono);

        var instante = agora ?? DateTimeOffset.Now;
        var pausa = espera ?? TimeSpan.FromSeconds(3);

        // Minhas reservas antigas expiradas saem antes da disputa; elas já não valem nada contra ninguém.
        var comentarios = await jira.Comentarios(chave, 100).ConfigureAwait(false);
        // hora is the earlier of the two clocks, so a local clock running fast cannot make a
        // rival's mark look lapsed too soon.
        var referencia = await Referencia(jira, instante).ConfigureAwait(false);
        var hora = referencia;
        // Reservas already drops marks whose expiry lies beyond hora plus Limite, so such a mark
        // neither blocks the card nor gets deleted as lapsed below.
        var reservas = Reservas(comentarios, hora);
        // This is the same test as Ativas: a mark with ate 10:00 stays valid while hora is before
        // 10:05.
        var validas = reservas.Where(item => item.Ate + Tolerancia > hora).ToList();

        await Apagar(
                jira,
                chave,
                reservas
                    .Where(item => string.Equals(item.Dono, dono, StringComparison.Ordinal) && !validas.Contains(item))
                    .Select(item => item.Id)
                    .ToArray())
            .ConfigureAwait(false);

        // Já há reserva válida: o card é de quem a tem, desta máquina ou de outra.
        if (validas.Count > 0)
        {
            // validas keeps numeric-id order, so validas[0] is the current holder. If that holder
            // is already this owner, the existing mark is reused and nothing new is posted.
            return string.Equals(validas[0].Dono, dono, StringComparison.Ordinal);
        }

        // Expiry counts from the reference time. A validadeMin beyond Limite (1440 minutes) writes
        // an expiry that Reservas discards when measured against that same reference.
        var meu = await jira.Comentar(chave, Texto(dono, hora.AddMinutes(validadeMin))).ConfigureAwait(false);

        // A zero or negative espera skips the delay, so a rival's mark posted slightly later may
        // not yet be visible on the re-read.
        if (pausa > TimeSpan.Zero)
        {
            await Task.Delay(pausa).ConfigureAwait(false);
        }

        comentarios = await jira.Comentarios(chave, 100).ConfigureAwait(false);
        // The reference is recomputed from the same instante, so only a change in the server time
        // can move it between the two reads.
        referencia = await Referencia(jira, instante).ConfigureAwait(false);

        // A regra é determinística nos dois lados: do conjunto final inteiro fica a de id menor, sem
        // contar reservas que terminaram antes de eu publicar. Se sobrar a minha, reivindico o card.
        var ganhadora = Ativas(comentarios, referencia).FirstOrDefault();

        // The winner is matched by the comment id returned from Comentar, not by owner. An older
        // mark of this same owner that is still in force would therefore count as a loss.
        if (string.Equals(ganhadora?.Id, meu, StringComparison.Ordinal))
        {
            return true;
        }

        // Perdi: removo meu comentário e digo ao chamador para tentar outro card.
        await Apagar(jira, chave, [meu]).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Libera as reservas de <paramref name="dono"/> em <paramref name="chave"/>.
    /// </summary>
    /// <remarks>
    /// Não confere: liberar é limpeza de higiene, e dá no mesmo se algum comentário já sumiu.
    /// </remarks>
    public static async Task Liberar(Jira jira, string chave, string dono)
    {
        ArgumentNullException.ThrowIfNull(jira);
        ArgumentNullException.ThrowIfNull(chave);
        ArgumentNullException.ThrowIfNull(dono);

        var comentarios = await jira.Comentarios(chave, 100).ConfigureAwait(false);
        // Passing null skips the Limite filter, so every parseable mark of this owner is deleted,
        // whether lapsed, in force or far in the future.
        var proprias = Reservas(comentarios, null)
            .Where(item => string.Equals(item.Dono, dono, StringComparison.Ordinal))
            .Select(item => item.Id)
            .ToArray();

        await Apagar(jira, chave, proprias).ConfigureAwait(false);
    }

    private static Task<DateTimeOffset> Referencia(
        Jira jira,
        DateTimeOffset agora)
    {
        var hoje = jira.HoraDoServidor;

        // Gives the earlier of the two instants, or agora when no server time is present; for
        // example, agora 10:00 with a server time of 09:58 gives 09:58.
        return Task.FromResult(hoje is { } servidor && agora > servidor ? servidor : agora);
    }

    private static List<Viva> Reservas(
        IReadOnlyList<Comentario> comentarios,
        DateTimeOffset? agora)
    {
        var reservas = new List<Viva>();

        foreach (var comentario in comentarios)
        {
            var marca = Achar(comentario.Texto);

            // A comment counts only when it has the mark, a numeric id and a date carrying its
            // offset. When agora is given, its expiry must also be no later than agora plus
            // Limite.
            if (marca.Success
                && long.TryParse(comentario.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                && TentarData(marca.Groups["ate"].Value, out var ate)
                && !(agora is { } limite && ate > limite + Limite))
            {
                reservas.Add(new Viva(comentario.Id, marca.Groups["dono"].Value, ate));
            }
        }

        // Sorting is numeric, not by string, so id 9 comes before 10. long.Parse cannot fail here
        // because TryParse already filtered the ids.
        reservas.Sort((um, outro) => long.Parse(um.Id, NumberStyles.Integer, CultureInfo.InvariantCulture)
            .CompareTo(long.Parse(outro.Id, NumberStyles.Integer, CultureInfo.InvariantCulture)));

        return reservas;
    }

    /// <summary>
    /// The comparison is strict: at exactly ate plus Tolerancia the mark has lapsed.
    /// </summary>
    private static List<Viva> Ativas(
        IReadOnlyList<Comentario> comentarios,
        DateTimeOffset agora)
        => Reservas(comentarios, agora).Where(item => item.Ate + Tolerancia > agora).ToList();

    /// <summary>Apaga cada comentário, e deixa passar quem não conseguiu: a reserva é do Jira, não da memória daqui.</summary>
    private static async Task Apagar(
        Jira jira,
        string chave,
        IReadOnlyList<string> ids)
    {
        foreach (var id in ids)
        {
            try
            {
                // Only ErroDoJira is swallowed; any other exception stops the loop and leaves the
                // remaining ids undeleted.
                await jira.ApagarComentario(chave, id).ConfigureAwait(false);
            }
            catch (ErroDoJira)
            {
                // Comentário que já sumiu é o que se queria. A validade gravada faz o resto.
            }
        }
    }

    private static Match Achar(string texto)
    {
        try
        {
            return Marca.Match(texto);
        }
        catch (RegexMatchTimeoutException)
        {
            // Treating a regex timeout as no match makes a pathological comment invisible rather
            // than fatal for the whole read.
            return Match.Empty;
        }
    }

    /// <summary>A forma da data gravada na marca, no fuso local.</summary>
    private static string Iso(DateTimeOffset instante)
        => Datas.Iso(instante.ToLocalTime());

    /// <summary>Lê uma data, mas só aceita quando o texto traz o deslocamento dela.</summary>
    /// <remarks>
    /// Uma data sem fuso seria lida no relógio da máquina que faz a leitura: uma reserva gravada à mão sem
    /// o fuso valeria horas diferentes na outra ponta. Por isso quem não traz o fuso não é reserva.
    /// </remarks>
    private static bool TentarData(string texto, out DateTimeOffset data)
    {
        data = default;

        if (!TemFuso(texto))
        {
            return false;
        }

        return Datas.Tentar(texto, out data);
    }

    private static bool TemFuso(string texto)
    {
        // Three endings are accepted: Z or z, a sign with hh:mm, or a sign with hhmm. A value
        // ending in -03:00 or -0300 passes, while one ending in T10:00 fails because neither
        // position holds a sign.
        if (texto.EndsWith('Z') || texto.EndsWith('z'))
        {
            return true;
        }

        return (texto.Length >= 6 && texto[^6] is '+' or '-' && texto[^3] == ':'
                && char.IsDigit(texto[^5]) && char.IsDigit(texto[^4])
                && char.IsDigit(texto[^2]) && char.IsDigit(texto[^1]))
            || (texto.Length >= 5 && texto[^5] is '+' or '-'
                && char.IsDigit(texto[^4]) && char.IsDigit(texto[^3])
                && char.IsDigit(texto[^2]) && char.IsDigit(texto[^1]));
    }
}
