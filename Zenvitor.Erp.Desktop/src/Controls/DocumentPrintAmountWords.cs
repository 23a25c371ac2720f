/*
 * Turns a decimal amount into Portuguese words with the currency name for printing. Format picks
 * unit names from the currency code, rejects what it can't express, and rounds to cents. It then
 * calls the recursive InWords separately for the whole part and for the cents.
 */
using System;
using System.Globalization;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Converte totais documentais para a forma escrita.
/// A regra não depende da impressora nem de WPF.
/// </summary>
internal static class DocumentPrintAmountWords
{
    private static readonly string[] Small =
    [
        "zero", "um", "dois", "três", "quatro", "cinco", "seis", "sete", "oito",
        "nove", "dez", "onze", "doze", "treze", "catorze", "quinze", "dezasseis",
        "dezassete", "dezoito", "dezanove"
    ];

    /// <summary>
    /// This table is indexed by the tens digit. Slots 0 and 1 stay empty because numbers below 20
    /// come from Small.
    /// </summary>
    private static readonly string[] Tens =
        ["", "", "vinte", "trinta", "quarenta", "cinquenta", "sessenta", "setenta", "oitenta", "noventa"];

    /// <summary>
    /// Slot 1 is cento because exactly 100 is caught earlier as cem; for example, 101 gives cento e
    /// um.
    /// </summary>
    private static readonly string[] Hundreds =
    [
        "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos",
        "seiscentos", "setecentos", "oitocentos", "novecentos"
    ];

    /// <summary>
    /// Devolve o valor por extenso (inclusive centavos). Moedas desconhecidas ou
    /// montantes fora do limite estrutural são omitidos, sem abreviações nem substituições.
    /// </summary>
    public static string Format(decimal? amount, string currency)
    {
        (string one, string many, string cent, string centMany) = currency.Trim().ToUpperInvariant() switch
        {
            "AOA" or "AKZ" => ("kwanza", "kwanzas", "cêntimo", "cêntimos"),
            "EUR" => ("euro", "euros", "cêntimo", "cêntimos"),
            "USD" => ("dólar", "dólares", "centavo", "centavos"),
            _ => ("", "", "", "")
        };
        // A null amount, an unknown currency (empty names) or a magnitude of a trillion or more
        // yields an empty string.
        if (!amount.HasValue || one.Length == 0 || amount.Value is >= 1_000_000_000_000m or <= -1_000_000_000_000m)
            return "";

        decimal total = Math.Round(Math.Abs(amount.Value), 2, MidpointRounding.AwayFromZero);
        long units = (long)total;
        // Example: 1.5 EUR rounds to 1.50, giving units 1 and cents 50, hence um euro e cinquenta
        // cêntimos.
        int cents = (int)((total - units) * 100m);
        // The sign is checked after rounding, so -0.004 becomes zero and gets no menos.
        string minus = amount.Value < 0 && total > 0 ? "menos " : "";
        // Whole millions take de before the currency: 2,000,000 gives dois milhões de kwanzas.
        string before = units > 0 && units % 1_000_000 == 0 ? " de " : " ";
        string result = minus + InWords(units) + before + (units == 1 ? one : many);
        if (cents > 0)
            result += " e " + InWords(cents) + " " + (cents == 1 ? cent : centMany);
        return result;
    }

    /// <summary>
    /// Converte apenas a parte inteira. Os centavos são tratados por
    /// <see cref="Format"/>, com a moeda do documento.
    /// </summary>
    private static string InWords(long number)
    {
        if (number < 20)
            return Small[number];
        if (number < 100)
            return Join(Tens[number / 10], number % 10);
        if (number == 100)
            return "cem";
        if (number < 1_000)
            return Join(Hundreds[number / 100], number % 100);
        foreach ((long scale, string singular, string plural) in new[]
        {
            (1_000_000_000L, "", "mil milhões"), (1_000_000L, "um milhão", "milhões"), (1_000L, "mil", "mil")
        })
        {
            if (number < scale)
                continue;
            long prefix = number / scale;
            long rest = number % scale;
            // A prefix of 1 uses the singular, so 1,000 is mil and 1,000,000 is um milhão. The
            // billion scale has no singular and falls back to mil milhões.
            string head = prefix == 1 ? (singular.Length == 0 ? plural : singular) : InWords(prefix) + " " + plural;
            if (rest == 0)
                return head;
            // The e connector is used only for remainders below 100 or round hundreds: 1,100 gives
            // mil e cem, but 1,250 gives mil duzentos e cinquenta.
            return head + (rest < 100 || rest % 100 == 0 ? " e " : " ") + InWords(rest);
        }

        return number.ToString(CultureInfo.InvariantCulture);
    }

    private static string Join(string first, long rest) => rest == 0 ? first : first + " e " + InWords(rest);
}
