/*
 * Converts instants to and from ISO 8601 text carrying a time zone.
 */
using System.Globalization;

namespace Orquestrador.Base;

/// <summary>Data no formato que o plano de controle entende (ISO 8601, com fuso).</summary>
internal static class Datas
{
    /// <summary>
    /// A zero offset ends in Z and any other offset in ±hh:mm, such as -03:00; fractions of a
    /// second are dropped.
    /// </summary>
    internal static string Iso(DateTimeOffset data)
    {
        return data.Offset == TimeSpan.Zero
            ? data.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : data.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns false instead of throwing when the text cannot be parsed.
    /// </summary>
    internal static bool Tentar(string texto, out DateTimeOffset data)
    {
        return DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out data);
    }
}
