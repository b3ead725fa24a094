/*
 * Decides how a card is routed and builds what the analysis phase exchanges with agents and the
 * tracker. Classificar and EUx route a card by the cycle rules. DadosParaPrompt trims the full
 * card into the JSON an agent sees, and Marca hashes that same JSON so a later run can tell
 * whether the card changed. MontarPrompt fills templates with such values, Valida accepts an
 * analysis only when its fields hold known values, and Comentario turns it into comment text.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Orquestrador.Base;

public static class Analise
{
    /// <summary>
    /// Quantas vezes uma fase pode falhar para a mesma mudança do card, por papel.
    /// </summary>
    public const int MaxFalhas = 3;

    /// <summary>
    /// Linha final do comentário da análise, pedindo a autorização.
    /// </summary>
    public const string Pedido = "Aguardando autorização de um aprovador.";
    /// <summary>
    /// Marca drops every comment whose text starts with this prefix, compared ordinally and
    /// case-sensitively, so posting an execution sheet never changes a card's fingerprint.
    /// </summary>
    const string PrefixoDaFicha = "Ficha da execução";

    /// <summary>
    /// Checks run in a fixed order and the first match wins: an excluded type gives "ignorado",
    /// then an owned area or a status other than the queue status gives "fora_da_fila", and only a
    /// card passing all three is "elegivel" with an empty reason; an excluded type in an owned area
    /// is reported only as ignored.
    /// </summary>
    public static (string Destino, string Motivo) Classificar(CardDoJira card, RegrasDoCiclo regras)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(regras);

        if (regras.TiposForaDaFila.Any(tipo => String.Equals(Jira.Normalizar(tipo), Jira.Normalizar(card.Tipo ?? String.Empty), StringComparison.Ordinal)))
            return ("ignorado", "tipo " + (card.Tipo ?? String.Empty));

        var area = card.AreaComDono(regras.AreasComDono);

        if (area is not null) return ("fora_da_fila", "área com dono: " + area);

        // A rule set without a "fila" entry passes null on, which Igual treats as an empty string.
        var fila = regras.Status.TryGetValue("fila", out var status) ? status : null;

        if (!Igual(card.Status, fila)) return ("fora_da_fila", "status " + (card.Status ?? String.Empty));

        return ("elegivel", String.Empty);
    }

    /// <summary>Card marcado por um UX Designer é do UX Designer.</summary>
    public static bool EUx(CardDoJira card, RegrasDoCiclo regras)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(regras);

        // An empty or missing label setting means no card is ever treated as UX; otherwise one
        // matching label is enough.
        if (String.IsNullOrEmpty(regras.EtiquetaUx)) return false;

        var etiqueta = Jira.Normalizar(regras.EtiquetaUx);

        return card.Etiquetas.Any(item => String.Equals(Jira.Normalizar(item), etiqueta, StringComparison.Ordinal));
    }

    /// <summary>
    /// Comments flagged by Reserva.EReserva are dropped before the last 20 are kept, so with 25
    /// comments of which 3 are flagged, 22 remain and their oldest two are left out. Each text is
    /// cut to 4000 characters and the description to 20000.
    /// </summary>
    public static JsonObject DadosParaPrompt(CardCompleto completo)
    {
        ArgumentNullException.ThrowIfNull(completo);

        var comentarios = new JsonArray();

        foreach (var comentario in completo.Comentarios.Where(item => !Reserva.EReserva(item.Texto)).TakeLast(20))
        {
            var texto = comentario.Texto.Length > 4000 ? comentario.Texto[..4000] : comentario.Texto;

            comentarios.Add(new JsonObject
            {
                ["autor"] = comentario.Autor is null ? TextoJson.Nulo() : comentario.Autor,
                ["criado"] = comentario.Criado is null ? TextoJson.Nulo() : comentario.Criado,
                ["texto"] = texto,
            });
        }

        var card = completo.Card;
        var etiquetas = new JsonArray();

        foreach (var etiqueta in card.Etiquetas) etiquetas.Add(etiqueta);

        var componentes = new JsonArray();

        foreach (var componente in card.Componentes) componentes.Add(componente);

        var descricao = card.Descricao.Length > 20000 ? card.Descricao[..20000] : card.Descricao;

        return new JsonObject
        {
            ["chave"] = card.Chave,
            ["titulo"] = card.Titulo,
            ["tipo"] = card.Tipo is null ? TextoJson.Nulo() : card.Tipo,
            ["etiquetas"] = etiquetas,
            ["componentes"] = componentes,
            ["descricao"] = descricao,
            ["comentarios"] = comentarios,
        };
    }

    /// <summary>Hash dos dados, sem a ficha da execução.</summary>
    public static string Marca(JsonObject dados)
    {
        ArgumentNullException.ThrowIfNull(dados);

        // Serializing and parsing again yields a detached copy, so the filtering below never
        // alters the caller's object.
        var limpo = JsonNode.Parse(TextoJson.De(dados))!.AsObject();

        if (limpo["comentarios"] is JsonArray comentarios)
        {
            var filtrado = new JsonArray();

            foreach (var node in comentarios)
            {
                var texto = node is JsonObject objeto ? CicloJson.Texto(objeto, "texto") ?? String.Empty : String.Empty;

                // DeepClone is needed because a JsonNode can belong to only one parent and this
                // node still sits in the old array; entries that are not objects count as empty
                // text and are kept.
                if (!texto.StartsWith(PrefixoDaFicha, StringComparison.Ordinal)) filtrado.Add(node?.DeepClone());
            }

            limpo["comentarios"] = filtrado;
        }

        // Lowercase hex of SHA-1 over the UTF-8 serialization, 40 characters, so it follows
        // exactly how TextoJson.De writes the data.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(TextoJson.De(limpo)))).ToLowerInvariant();
    }

    /// <summary>
    /// A missing field reads as an empty string and fails its check; all three must pass.
    /// </summary>
    public static bool Valida(JsonObject dados)
    {
        ArgumentNullException.ThrowIfNull(dados);

        var decisao = CicloJson.Texto(dados, "decisao") ?? String.Empty;
        var porte = CicloJson.Texto(dados, "porte") ?? String.Empty;

        return (decisao == "pronto" || decisao == "falta_informacao")
            && (porte == "pequeno" || porte == "medio" || porte == "grande")
            && Ferramentas.Tentar(CicloJson.Texto(dados, "executor_sugerido"), out _);
    }

    /// <summary>Monta o comentário da análise publicado no Jira.</summary>
    public static string Comentario(JsonObject analise, string maquina)
    {
        ArgumentNullException.ThrowIfNull(analise);
        ArgumentNullException.ThrowIfNull(maquina);

        List<string> partes =
        [
            "Análise do orquestrador (máquina " + maquina + ").",
            String.Empty,
            (CicloJson.Texto(analise, "resumo") ?? String.Empty).Trim(),
        ];

        // Only the exact value "falta_informacao" takes the question branch; any other decision,
        // including a missing one, gets the size line and the approval request.
        if (String.Equals(CicloJson.Texto(analise, "decisao"), "falta_informacao", StringComparison.Ordinal))
        {
            partes.Add(String.Empty);
            partes.Add("Falta informação para seguir. Perguntas:");

            var numero = 1;

            // Numbered from 1 in invariant culture, so two questions become "1. ..." and "2. ...".
            foreach (var pergunta in CicloJson.Textos(analise["perguntas"]))
            {
                partes.Add(numero.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + pergunta);
                numero++;
            }

            partes.Add(String.Empty);
            partes.Add("Responda neste card e volte o status para a fila.");
        }
        else
        {
            var sugerido = Ferramentas.Tentar(CicloJson.Texto(analise, "executor_sugerido"), out var executor) ? Ferramentas.Nome(executor) : String.Empty;

            partes.Add(String.Empty);
            partes.Add("Porte: " + (CicloJson.Texto(analise, "porte") ?? String.Empty) + ". Execução sugerida: " + sugerido + ".");

            var observacoes = CicloJson.Texto(analise, "observacoes");

            if (!String.IsNullOrEmpty(observacoes)) partes.Add("Observações: " + observacoes);

            partes.Add(String.Empty);
            partes.Add(Pedido);
        }

        return String.Join('\n', partes);
    }

    /// <summary>
    /// Substitui os placeholders {{NOME}}. Lança FalhaDoAgente se algum sobrar.
    /// </summary>
    public static string MontarPrompt(string modelo, IReadOnlyDictionary<string, JsonNode?> variaveis)
    {
        ArgumentNullException.ThrowIfNull(modelo);
        ArgumentNullException.ThrowIfNull(variaveis);

        var texto = modelo;

        foreach (var (nome, valor) in variaveis)
        {
            // String values go in as raw text without JSON quotes, other kinds as serialized JSON,
            // and null as nothing.
            var substituto = valor is null ? String.Empty : valor.GetValueKind() == System.Text.Json.JsonValueKind.String ? valor.GetValue<string>() : TextoJson.De(valor);

            texto = texto.Replace("{{" + nome + "}}", substituto, StringComparison.Ordinal);
        }

        MatchCollection restantes;

        try
        {
            // The check runs on the final text, so a placeholder brought in by a substituted value
            // also fails; only names of capitals and underscores are detected. A match taking over
            // one second is reported as the same failure.
            restantes = Regex.Matches(texto, @"\{\{([A-Z_]+)\}\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        catch (RegexMatchTimeoutException)
        {
            throw new FalhaDoAgente("Prompt com variáveis não preenchidas.");
        }

        if (restantes.Count == 0) return texto;

        // The sorted set lists each missing name once: {{B}} twice and {{A}} once, neither
        // supplied, fail with "A, B".
        var nomes = new SortedSet<String>();

        foreach (Match match in restantes) nomes.Add(match.Groups[1].Value);

        throw new FalhaDoAgente("Prompt com variáveis não preenchidas: " + String.Join(", ", nomes));
    }

    /// <summary>Marca de quem executou o card, para ninguém executar o card do outro.</summary>
    public static string MarcaDoExecutor(Ferramenta ferramenta) => "[orq-executor=" + Ferramentas.Codigo(ferramenta) + "]";

    /// <summary>Comparação sem distinguir maiúscula de minúscula nem acento.</summary>
    public static bool Igual(string um, string outro) => String.Equals(Jira.Normalizar(um ?? String.Empty), Jira.Normalizar(outro ?? String.Empty), StringComparison.Ordinal);
}
