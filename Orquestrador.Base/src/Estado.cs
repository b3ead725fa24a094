/*
 * Keeps the cycle state for one folder in ciclo.json: the constructor loads it once, and every
 * later change takes the lock, updates the in-memory fields and rewrites the whole file through
 * Salvar. Readers get values or copies taken under the same lock, so per-card changes happen only
 * inside Atualizar's callback. DoCard holds a card's fingerprint, analysis, publish flag and
 * failure counts, with the analyst and dev counts in their own fields and other roles in a map
 * keyed by role code.
 */
using System.Text.Json.Nodes;

namespace Orquestrador.Base;

/// <summary>O estado do ciclo em disco, atrás de uma trava.</summary>
public sealed class EstadoDoCiclo
{
    readonly object trava = new();
    readonly string pasta;
    /// <summary>
    /// Kept from load and written back whole, so keys this class does not manage survive every
    /// save.
    /// </summary>
    readonly JsonObject raiz;
    readonly Dictionary<string, DoCard> cards = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTimeOffset> pausas = new(StringComparer.Ordinal);
    PausaDaMaquina? pausada;
    AgentesConfig agentes;
    DateTimeOffset? ultimoCiclo;

    public EstadoDoCiclo(string pasta)
    {
        ArgumentNullException.ThrowIfNull(pasta);
        this.pasta = pasta;

        // A missing file starts from an empty object, and agent settings that are missing or
        // unreadable default to 1, 1, 1.
        raiz = Sessao.Ler(pasta, Maquina.ArquivoDoCiclo) ?? new JsonObject();
        agentes = AgentesConfig.Ler(raiz["agentes"]) ?? new AgentesConfig(AgentesConfig.Padrao, AgentesConfig.Padrao, AgentesConfig.Padrao);

        // A machine pause is restored only when its "em" parses as a date; the string is kept as
        // read.
        if (raiz["pausada"] is JsonObject objeto
            && Datas.Tentar(CicloJson.Texto(objeto, "em"), out var em))
            pausada = new PausaDaMaquina(CicloJson.Texto(objeto, "por") ?? String.Empty, CicloJson.Texto(objeto, "motivo") ?? String.Empty, CicloJson.Texto(objeto, "em") ?? Datas.Iso(em));

        if (Datas.Tentar(CicloJson.Texto(raiz, "ultimo_ciclo"), out var ultimo))
            ultimoCiclo = ultimo;

        if (raiz["pausas"] is JsonObject pausasJson)
            foreach (var (ferramenta, valor) in pausasJson)
                if (valor?.GetValueKind() == System.Text.Json.JsonValueKind.String && Datas.Tentar(valor.GetValue<string>(), out var ate))
                    pausas[ferramenta] = ate;

        // Entries that are not objects are skipped and, since Salvar rebuilds "cards" from memory,
        // disappear at the next save.
        if (raiz["cards"] is JsonObject cardsJson)
            foreach (var (chave, valor) in cardsJson)
                if (valor is JsonObject carta)
                    cards[chave] = DoCard.Ler(carta);
    }

    public PausaDaMaquina? Pausada { get { lock (trava) return pausada; } }

    public AgentesConfig Agentes { get { lock (trava) return agentes; } }

    public DateTimeOffset? UltimoCiclo { get { lock (trava) return ultimoCiclo; } }

    public DoCard Card(string chave)
    {
        // Returns a copy, so changes to it are not stored; an unknown key yields a fresh DoCard
        // that is not added.
        lock (trava) return cards.TryGetValue(chave, out var card) ? card.Copia() : new DoCard();
    }

    /// <summary>
    /// The callback runs with the lock held and is followed by a full save; if it throws, Salvar is
    /// skipped but a created entry and any change already made stay in memory.
    /// </summary>
    public void Atualizar(string chave, Action<DoCard> mudar)
    {
        ArgumentNullException.ThrowIfNull(mudar);

        lock (trava)
        {
            if (!cards.TryGetValue(chave, out var card))
            {
                card = new DoCard();
                cards[chave] = card;
            }

            mudar(card);
            Salvar();
        }
    }

    public void Pausar(Ferramenta ferramenta, DateTimeOffset ate)
    {
        lock (trava)
        {
            pausas[Ferramentas.Codigo(ferramenta)] = ate;
            Salvar();
        }
    }

    public DateTimeOffset? EmPausa(Ferramenta ferramenta, DateTimeOffset agora)
    {
        // A pause counts only while its end is strictly after agora, so one until 10:00 is over at
        // 10:00; expired entries are never removed.
        lock (trava)
            return pausas.TryGetValue(Ferramentas.Codigo(ferramenta), out var ate) && ate > agora ? ate : null;
    }

    public IReadOnlyDictionary<string, DateTimeOffset> Pausas(DateTimeOffset agora)
    {
        lock (trava) return pausas.Where(par => par.Value > agora).ToDictionary(par => par.Key, par => par.Value, StringComparer.Ordinal);
    }

    public void PausarMaquina(PausaDaMaquina pausa)
    {
        lock (trava)
        {
            pausada = pausa;
            Salvar();
        }
    }

    public void DefinirAgentes(AgentesConfig escolha)
    {
        lock (trava)
        {
            agentes = escolha;
            Salvar();
        }
    }

    public void MarcarCiclo(DateTimeOffset quando)
    {
        lock (trava)
        {
            ultimoCiclo = quando;
            Salvar();
        }
    }

    /// <summary>
    /// Called only with the lock held; rebuilds each managed key from memory, and a null machine
    /// pause removes its key.
    /// </summary>
    void Salvar()
    {
        if (pausada is null)
            raiz.Remove("pausada");
        else
            raiz["pausada"] = new JsonObject { ["por"] = pausada.Por, ["motivo"] = pausada.Motivo, ["em"] = pausada.Em };

        raiz["agentes"] = new JsonObject { ["grok"] = agentes.Grok, ["claude"] = agentes.Claude, ["codex"] = agentes.Codex };

        var cardsJson = new JsonObject();

        foreach (var (chave, card) in cards) cardsJson[chave] = card.Json();

        raiz["cards"] = cardsJson;

        var pausasJson = new JsonObject();

        foreach (var (ferramenta, ate) in pausas) pausasJson[ferramenta] = Datas.Iso(ate);

        raiz["pausas"] = pausasJson;

        // Without a last cycle time the key keeps whatever raiz already held.
        if (ultimoCiclo is { } ultimo) raiz["ultimo_ciclo"] = Datas.Iso(ultimo);

        Sessao.Gravar(pasta, Maquina.ArquivoDoCiclo, raiz);
    }
}

public sealed record PausaDaMaquina(string Por, string Motivo, string Em);

public sealed class DoCard
{
    public Dictionary<string, int> FalhasPorPapel { get; } = new(StringComparer.Ordinal);

    public string? Marca { get; set; }

    public string? Analise { get; set; }

    public bool Publicada { get; set; }

    public int Falhas { get; set; }

    public int FalhasDev { get; set; }

    /// <summary>
    /// Any role other than analyst and dev reads from FalhasPorPapel, giving 0 when absent.
    /// </summary>
    public int FalhasDe(Papel papel)
    {
        return papel switch
        {
            Papel.Analista => Falhas,
            Papel.Dev => FalhasDev,
            _ => FalhasPorPapel.TryGetValue(Papeis.Codigo(papel), out var falhas) ? falhas : 0,
        };
    }

    /// <summary>
    /// Replaces the count rather than adding to it.
    /// </summary>
    public void Contar(Papel papel, int valor)
    {
        switch (papel)
        {
            case Papel.Analista:
                Falhas = valor;
                break;

            case Papel.Dev:
                FalhasDev = valor;
                break;

            default:
                FalhasPorPapel[Papeis.Codigo(papel)] = valor;
                break;
        }
    }

    public DoCard Copia()
    {
        var copia = new DoCard { Marca = Marca, Analise = Analise, Publicada = Publicada, Falhas = Falhas, FalhasDev = FalhasDev };

        foreach (var (papel, falhas) in FalhasPorPapel) copia.FalhasPorPapel[papel] = falhas;

        return copia;
    }

    internal static DoCard Ler(JsonObject objeto)
    {
        var card = new DoCard
        {
            Marca = CicloJson.Texto(objeto, "marca"),
            Analise = CicloJson.Texto(objeto, "analise"),
            Publicada = objeto["publicada"]?.GetValueKind() == System.Text.Json.JsonValueKind.True,
            Falhas = CicloJson.Inteiro(objeto, "falhas"),
            FalhasDev = CicloJson.Inteiro(objeto, "falhasDev"),
        };

        if (objeto["falhasPorPapel"] is JsonObject mapa)
            foreach (var (papel, _) in mapa)
                card.FalhasPorPapel[papel] = CicloJson.Inteiro(mapa, papel);

        return card;
    }

    internal JsonObject Json()
    {
        var objeto = new JsonObject { ["publicada"] = Publicada, ["falhas"] = Falhas, ["falhasDev"] = FalhasDev };

        // Null values and an empty map are left out, and Ler reads their absence back as null and
        // an empty map.
        if (Marca is not null) objeto["marca"] = Marca;
        if (Analise is not null) objeto["analise"] = Analise;

        if (FalhasPorPapel.Count > 0)
        {
            var mapa = new JsonObject();
            foreach (var (papel, falhas) in FalhasPorPapel) mapa[papel] = falhas;
            objeto["falhasPorPapel"] = mapa;
        }

        return objeto;
    }
}
