/*
 * Builds the JSON object the machine's panel reads, and decides where navigation to an address
 * should go. Nucleo checks an absolute address against Homologacao.Nucleo by scheme and server
 * only. Addresses on that origin stay in the window unless their path ends in ".csv", which go to
 * the browser instead, along with any other https address. Painel.Montar takes machine data,
 * history, cycle state and the optional running snapshot, and gives each section to a private
 * helper. ContarHoje derives today's counts from the history records. Many keys are always filled
 * with fixed values: JSON null, zero, false or empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Orquestrador.Base
{
    public static class Nucleo
    {
        /// <summary>
        /// The relative "interface/" is resolved against Homologacao.Nucleo by standard URI rules,
        /// so a base path without a trailing slash loses its last segment.
        /// </summary>
        public static Uri Pagina { get; } = new(Homologacao.Nucleo, "interface/");

        /// <summary>
        /// Matches on scheme, host and port only, ignoring case, path, query and fragment. A
        /// relative address is rejected before Uri.Compare is reached.
        /// </summary>
        public static bool DaOrigem(Uri endereco)
        {
            ArgumentNullException.ThrowIfNull(endereco);
            return endereco.IsAbsoluteUri
                && Uri.Compare(
                    endereco,
                    Homologacao.Nucleo,
                    UriComponents.SchemeAndServer,
                    UriFormat.Unescaped,
                    StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static bool FicaNaJanela(Uri endereco)
        {
            ArgumentNullException.ThrowIfNull(endereco);
            // Planilha is called only after DaOrigem succeeds, which guarantees an absolute
            // address. It must stay that way, because AbsolutePath throws on a relative Uri.
            return DaOrigem(endereco) && !Planilha(endereco);
        }

        public static bool VaiAoNavegador(Uri endereco)
        {
            ArgumentNullException.ThrowIfNull(endereco);
            // A relative address goes neither to the window nor to the browser.
            if (!endereco.IsAbsoluteUri)
            {
                return false;
            }
            return DaOrigem(endereco) ? Planilha(endereco) : endereco.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Only the path is tested, case-insensitively. "/r/DADOS.CSV" counts, but "/r?f=a.csv"
        /// does not, because the query is not part of AbsolutePath.
        /// </summary>
        private static bool Planilha(Uri endereco)
            => endereco.AbsolutePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
    }

    public static class Painel
    {
        /// <summary>
        /// Only the reference parameters without "?" are null-checked. The nullable texts become
        /// JSON null through TextoOuNulo, and a missing emExecucao means nothing is running.
        /// </summary>
        public static JsonObject Montar(
            string maquina,
            string versao,
            string pasta,
            string endereco,
            string? projeto,
            string? portal,
            Historico historico,
            EstadoDoCiclo estado,
            SituacaoDaMaquina? emExecucao,
            Func<Ferramenta, bool> instalada,
            bool bloqueada,
            string? motivoDoPortal,
            string? ultimoContato,
            bool portalLigado,
            int naFila,
            int separados,
            int intervaloMin,
            DateTimeOffset agora)
        {
            ArgumentNullException.ThrowIfNull(maquina);
            ArgumentNullException.ThrowIfNull(versao);
            ArgumentNullException.ThrowIfNull(pasta);
            ArgumentNullException.ThrowIfNull(endereco);
            ArgumentNullException.ThrowIfNull(historico);
            ArgumentNullException.ThrowIfNull(estado);
            ArgumentNullException.ThrowIfNull(instalada);

            var agentes = estado.Agentes;
            // With no snapshot, the list is empty, so every column is empty, "trabalhando" is an
            // empty object and situacao.trabalhando is 0.
            var ativos = emExecucao?.EmExecucao ?? [];
            // The result of Resumo goes under "historico" as it is, with no further processing
            // here.
            var numeros = historico.Resumo(agora, 30);
            var (noDia, falhas) = ContarHoje(historico, agora);
            // Paused means estado.Pausada is present. The same value picks "pausada" or "ativa"
            // under "situacao", and it drives the warning list.
            var pausada = estado.Pausada is not null;
            var trabalhando = ativos.Count;

            // In "portal", "configurado" depends on projeto alone, not on portal. "motivo" is null
            // while the portal is connected; otherwise it is motivoDoPortal, or a default text
            // when that is null.
            return new JsonObject
            {
                ["maquina"] = maquina,
                ["pessoa"] = TextoJson.Nulo(),
                ["versao"] = versao,
                ["gerado_em"] = Datas.Iso(agora),
                ["ultimo_ciclo"] = TextoOuNulo(
                    estado.UltimoCiclo is { } ultimo ? Datas.Iso(ultimo) : null),
                ["pausada"] = Pausada(estado.Pausada),
                ["numeros"] = new JsonObject
                {
                    ["abertos"] = TextoJson.Nulo(),
                    ["esperando"] = 0,
                    ["execucoes"] = noDia,
                    ["falhas"] = falhas,
                },
                ["colunas"] = Colunas(ativos),
                ["agentes"] = new JsonObject
                {
                    ["grok"] = agentes.Grok,
                    ["claude"] = agentes.Claude,
                    ["codex"] = agentes.Codex,
                },
                ["trabalhando"] = Trabalhando(ativos),
                ["capaz"] = new JsonObject
                {
                    ["claude"] = instalada(Ferramenta.Claude),
                    ["grok"] = instalada(Ferramenta.Grok),
                    ["codex"] = instalada(Ferramenta.Codex),
                },
                ["pausas"] = Pausas(estado, agora),
                ["consumo"] = Consumo(estado, agora),
                ["portal"] = new JsonObject
                {
                    ["configurado"] = projeto is not null,
                    ["ligado"] = portalLigado,
                    ["bloqueada"] = bloqueada,
                    ["ultimo_contato"] = TextoOuNulo(ultimoContato),
                    ["motivo"] = portalLigado ? TextoJson.Nulo() : motivoDoPortal ?? "ainda sem contato com o Portal",
                    ["na_fila"] = naFila,
                    ["separados"] = separados,
                },
                ["avisos"] = Avisos(estado.Pausada),
                ["simulacao"] = false,
                ["historico"] = numeros,
                ["intervalo_min"] = intervaloMin,
                ["agora"] = new JsonArray(),
                ["versoes"] = new JsonObject
                {
                    ["rodando"] = versao,
                    ["main"] = TextoJson.Nulo(),
                    ["liberada"] = TextoJson.Nulo(),
                    ["automatica"] = false,
                    ["piloto"] = false,
                },
                ["situacao"] = new JsonObject
                {
                    ["estado"] = pausada ? "pausada" : "ativa",
                    ["trabalhando"] = trabalhando,
                },
                ["ferramentas"] = FerramentasDaMaquina(agentes, estado, instalada, agora),
                ["configuracao"] = new JsonObject
                {
                    ["maquina"] = maquina,
                    ["dados"] = pasta,
                    ["painel"] = endereco,
                    ["intervalo_min"] = intervaloMin,
                    ["portal_url"] = TextoOuNulo(portal),
                    ["projeto"] = TextoOuNulo(projeto),
                    ["token_keychain"] = Sessao.ItemDaMaquina,
                },
                ["autorizadores"] = TextoJson.Nulo(),
                ["respostas_pendentes"] = new JsonArray(),
            };
        }

        /// <summary>
        /// Returns JSON null when there is no pause, so the panel can test the key directly.
        /// </summary>
        private static JsonNode Pausada(PausaDaMaquina? pausa)
        {
            if (pausa is null)
            {
                return TextoJson.Nulo();
            }
            return new JsonObject { ["por"] = pausa.Por, ["motivo"] = pausa.Motivo, ["em"] = pausa.Em };
        }

        /// <summary>
        /// Yields at most one warning, only while the machine is paused. An empty Motivo is
        /// replaced with a fixed sentence so the warning never shows a blank reason.
        /// </summary>
        private static JsonArray Avisos(PausaDaMaquina? pausa)
        {
            var avisos = new JsonArray();
            if (pausa is not null)
            {
                avisos.Add(new JsonObject
                {
                    ["tom"] = "neutro",
                    ["selo"] = "Pausada",
                    ["motivo"] = pausa.Motivo.Length == 0 ? "A máquina não pega card novo." : pausa.Motivo,
                    ["acao"] = "retomar",
                });
            }
            return avisos;
        }

        /// <summary>
        /// Always yields the four columns in the fixed order Analista, Dev, UX, Revisor, with
        /// na_fila fixed at 0.
        /// </summary>
        private static JsonArray Colunas(IReadOnlyList<ExecucaoAtiva> ativos)
        {
            // Index i of this array is the cards list of the i-th column built below.
            var porPapel = new[] { new JsonArray(), new JsonArray(), new JsonArray(), new JsonArray() };
            foreach (var execucao in ativos)
            {
                // Matching is exact and case-sensitive. "dev" goes to Dev, but "Dev" or any
                // unknown role falls into Analista (index 0).
                var coluna = execucao.Papel switch
                {
                    "dev" => 1,
                    "ux" => 2,
                    "revisor" or "revisor-ux" => 3,
                    _ => 0,
                };
                // Each card keeps its running order within its column, because executions are
                // visited in list order.
                porPapel[coluna].Add(new JsonObject
                {
                    ["chave"] = execucao.Card,
                    ["executor"] = execucao.Agente,
                    ["desde"] = Datas.Iso(execucao.Inicio),
                });
            }
            return new JsonArray
            {
                new JsonObject { ["nome"] = "Analista", ["na_fila"] = 0, ["cards"] = porPapel[0] },
                new JsonObject { ["nome"] = "Dev", ["na_fila"] = 0, ["cards"] = porPapel[1] },
                new JsonObject { ["nome"] = "UX", ["na_fila"] = 0, ["cards"] = porPapel[2] },
                new JsonObject { ["nome"] = "Revisor", ["na_fila"] = 0, ["cards"] = porPapel[3] },
            };
        }

        /// <summary>
        /// Counts running executions per agent name and skips names Ferramentas.Tentar does not
        /// accept. For example, two "claude" and one "grok" give {"claude":2,"grok":1}.
        /// </summary>
        private static JsonObject Trabalhando(IReadOnlyList<ExecucaoAtiva> ativos)
        {
            var trabalhando = new JsonObject();
            foreach (var execucao in ativos)
            {
                if (!Ferramentas.Tentar(execucao.Agente, out _))
                {
                    continue;
                }
                // A missing key reads as null, so the first execution of an agent starts from 0.
                var atual = trabalhando[execucao.Agente] as JsonValue;
                var quantos = atual is not null && atual.TryGetValue<int>(out var valor) ? valor : 0;
                trabalhando[execucao.Agente] = quantos + 1;
            }
            return trabalhando;
        }

        private static JsonObject Pausas(EstadoDoCiclo estado, DateTimeOffset agora)
        {
            var pausas = new JsonObject();
            // Each pause is written under its own key. A repeated key keeps the last value seen.
            foreach (var (chave, ate) in estado.Pausas(agora))
            {
                pausas[chave] = Datas.Iso(ate);
            }
            return pausas;
        }

        /// <summary>
        /// Only the three fixed keys are ever filled. A pause under any other key is dropped
        /// because consumo[chave] is then not a JsonObject.
        /// </summary>
        private static JsonObject Consumo(EstadoDoCiclo estado, DateTimeOffset agora)
        {
            var consumo = new JsonObject
            {
                ["claude"] = new JsonObject(),
                ["grok"] = new JsonObject(),
                ["codex"] = new JsonObject(),
            };
            foreach (var (chave, ate) in estado.Pausas(agora))
            {
                if (consumo[chave] is JsonObject janelas)
                {
                    // Codex's window is named "primaria" and the others "semana". For example,
                    // ("grok", t) sets consumo.grok.semana.zera to the ISO form of t.
                    janelas[chave == "codex" ? "primaria" : "semana"] = new JsonObject { ["zera"] = Datas.Iso(ate) };
                }
            }
            return consumo;
        }

        private static JsonArray FerramentasDaMaquina(
            AgentesConfig agentes,
            EstadoDoCiclo estado,
            Func<Ferramenta, bool> instalada,
            DateTimeOffset agora)
        {
            // The order is fixed as Claude, Grok, Codex, whatever the configured counts are.
            var ferramentas = new JsonArray();
            Acrescentar(ferramentas, Ferramenta.Claude, agentes.Claude, estado, instalada, agora);
            Acrescentar(ferramentas, Ferramenta.Grok, agentes.Grok, estado, instalada, agora);
            Acrescentar(ferramentas, Ferramenta.Codex, agentes.Codex, estado, instalada, agora);
            return ferramentas;
        }

        private static void Acrescentar(
            JsonArray saida,
            Ferramenta ferramenta,
            int quantidade,
            EstadoDoCiclo estado,
            Func<Ferramenta, bool> instalada,
            DateTimeOffset agora)
        {
            // "ativo" reflects only a configured count above zero, so a tool can be active yet not
            // installed. "pausa_ate" is null when EmPausa returns nothing.
            saida.Add(new JsonObject
            {
                ["id"] = Ferramentas.Codigo(ferramenta),
                ["nome"] = Ferramentas.Nome(ferramenta),
                ["ativo"] = quantidade > 0,
                ["instalado"] = instalada(ferramenta),
                ["pausa_ate"] = TextoOuNulo(
                    estado.EmPausa(ferramenta, agora) is { } ate ? Datas.Iso(ate) : null),
                ["versao"] = TextoJson.Nulo(),
                ["login"] = TextoJson.Nulo(),
            });
        }

        /// <summary>
        /// Vazio vira <c>null</c>.
        /// </summary>
        private static JsonNode TextoOuNulo(string? texto)
            => string.IsNullOrEmpty(texto) ? TextoJson.Nulo() : JsonValue.Create(texto);

        /// <summary>
        /// Execuções encerradas hoje, em UTC, e quantas
        /// destas acabaram falhando.
        /// </summary>
        private static (int NoDia, int Falhas) ContarHoje(Historico historico, DateTimeOffset agora)
        {
            // The day is taken in UTC. An execution ending at 23:30 local time at UTC−3 counts on
            // the next UTC day, so local midnight and the counter's reset differ.
            var dia = agora.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var noDia = 0;
            var falhas = 0;
            foreach (var registro in historico.Execucoes())
            {
                // Skips records whose termino is missing, is not a JSON string, does not parse
                // with Datas.Tentar, or falls on another UTC day.
                if (registro["termino"] is not { } termino
                    || termino.GetValueKind() != JsonValueKind.String
                    || !Datas.Tentar(termino.GetValue<string>(), out var quando)
                    || quando.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) != dia)
                {
                    continue;
                }
                noDia++;
                // Only the exact string "falhou" counts as a failure. Because this is checked only
                // after the day test, falhas never exceeds noDia.
                if (registro["situacao"] is { } situacao && situacao.GetValueKind() == JsonValueKind.String
                    && situacao.GetValue<string>() == "falhou")
                {
                    falhas++;
                }
            }
            return (noDia, falhas);
        }
    }
}
