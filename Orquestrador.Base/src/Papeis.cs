/*
 * The code, cycle stage, history agent name and time and turn limits of each role.
 */
namespace Orquestrador.Base;

/// <summary>Códigos, etapas e limites dos papéis.</summary>
public static class Papeis
{
    /// <summary>O código do papel, como as colunas do painel o leem.</summary>
    public static string Codigo(Papel papel) => papel switch
    {
        Papel.Analista => "analista",
        Papel.Dev => "dev",
        Papel.Ux => "ux",
        Papel.Revisor => "revisor",
        _ => "revisor-ux",
    };

    /// <summary>A etapa do ciclo a que a execução do papel pertence.</summary>
    public static string Etapa(Papel papel) => papel switch
    {
        Papel.Analista => "analise",
        Papel.Dev or Papel.Ux => "dev",
        _ => "teste",
    };

    /// <summary>O nome do agente guardado no histórico.</summary>
    public static string Agente(Papel papel) => papel switch
    {
        Papel.Analista => "Analista",
        Papel.Dev => "Dev Geral",
        Papel.Ux => "UX",
        _ => "Revisor e Teste",
    };

    /// <summary>O tempo e os turnos que a ferramenta tem no papel.</summary>
    public static (TimeSpan Tempo, int Turnos) Limites(Papel papel) => papel switch
    {
        Papel.Analista => (TimeSpan.FromMinutes(15), 40),
        Papel.Dev => (TimeSpan.FromMinutes(60), 200),
        Papel.Ux => (TimeSpan.FromMinutes(45), 150),
        Papel.Revisor => (TimeSpan.FromMinutes(30), 100),
        _ => (TimeSpan.FromMinutes(20), 60),
    };
}
