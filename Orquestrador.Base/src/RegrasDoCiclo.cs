/*
 * Builds the cycle rules for one machine from the jira settings section and the parameters object.
 * Ler collects the named status entries, rejects the settings when no queue status is given, and
 * then fills the optional lists, label and revision limit.
 */
namespace Orquestrador.Base;

/// <summary>Regras do ciclo em uma máquina, lidas da seção jira e dos parâmetros: os status do Jira, o site, os tipos e áreas à parte e o limite de revisões.</summary>
public sealed class RegrasDoCiclo
{
    private RegrasDoCiclo(string maquina, string site, Dictionary<string, string> status)
    {
        Maquina = maquina;
        Site = site;
        Status = status;
    }

    public string Maquina { get; }
    public string Site { get; }
    public IReadOnlyDictionary<string, string> Status { get; }
    public IReadOnlyList<string> TiposForaDaFila { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AreasComDono { get; init; } = Array.Empty<string>();
    public int ValidadeMin { get; init; } = 90;
    public TimeSpan Espera { get; set; } = TimeSpan.FromSeconds(3);
    public int PausaPadraoMin { get; init; } = 30;
    public int MaxRevisoes { get; init; } = 3;
    public string? EtiquetaUx { get; init; }

    public static RegrasDoCiclo? Ler(string maquina, System.Text.Json.Nodes.JsonObject? jira, System.Text.Json.Nodes.JsonObject? parametros)
    {
        ArgumentNullException.ThrowIfNull(maquina);
        var status = new Dictionary<string, string>();
        // Each key is read as "status_" plus the key; empty or missing values are left out of
        // Status.
        foreach (var chave in new[] { "fila", "pendencia", "autorizacao", "pronto_dev", "dev", "pronto_teste", "teste", "validacao", "feito" })
        {
            var valor = CicloJson.Texto(jira, "status_" + chave);
            if (!string.IsNullOrEmpty(valor))
            {
                status[chave] = valor;
            }
        }
        if (!status.ContainsKey("fila"))
        {
            // A queue status is required; without it there are no rules at all.
            return null;
        }
        var maxRevisoes = 3;
        // Only a positive integer replaces the default of 3; zero or a negative value keeps 3.
        if (parametros?["ciclomaxrevisoes"] is System.Text.Json.Nodes.JsonValue vMax
            && vMax.TryGetValue<int>(out var limite)
            && limite > 0)
        {
            maxRevisoes = limite;
        }
        // TrimEnd removes every trailing slash, not just one.
        return new RegrasDoCiclo(maquina, (CicloJson.Texto(jira, "site") ?? string.Empty).TrimEnd('/'), status)
        {
            TiposForaDaFila = CicloJson.Textos(jira?["tipos_fora_da_fila"]),
            AreasComDono = CicloJson.Textos(jira?["areas_com_dono"]),
            EtiquetaUx = CicloJson.Texto(jira, "etiqueta_ux"),
            MaxRevisoes = maxRevisoes,
        };
    }

    public bool Faz(Ferramenta ferramenta, Papel papel) => true;
}
