/*
 * Builds a copy of a document grid's rows with hidden helper columns holding the parsed date, the
 * month, the number as a decimal and a natural-sort form of the number, then filters, sorts and
 * totals that copy. Project must run first, because Matches, Filter and SortKey read the helper
 * columns and the numeric flag it stores on the table. Filter carries that flag onto its clone.
 * Date and Number parse loosely typed cell values for both the projection and the totals. All
 * helper columns share one prefix, so IsInternal can keep them out of the text search and strip
 * old copies before a new projection.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>Read projection shared by operational document history pages.</summary>
public static class OperationalDocumentData
{
    public const string DateKey = "__ZenvitorDocDate";
    public const string MonthKey = "__ZenvitorDocMonth";
    public const string NumberKey = "__ZenvitorDocNumber";
    public const string NaturalNumberKey = "__ZenvitorDocNaturalNumber";
    /// <summary>
    /// Key in the table's ExtendedProperties. Project sets it true only when every row with a
    /// non-empty number parsed as a decimal.
    /// </summary>
    private const string NumericNumberFlag = "__ZenvitorDocNumericNumber";
    /// <summary>
    /// pt-AO is used for display text, the search match and the total amounts.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-AO");
    private static readonly CompareInfo Compare = Culture.CompareInfo;
    private static readonly NumberFormatInfo CommaDecimal = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    /// <summary>
    /// Finds a column case-insensitively and returns its real name, or null, so callers can index
    /// rows with the exact casing.
    /// </summary>
    public static string? Column(DataTable table, string name) => table.Columns.Cast<DataColumn>()
        .FirstOrDefault(column => column.ColumnName.Equals(name, StringComparison.OrdinalIgnoreCase))?.ColumnName;

    public static bool IsInternal(string name) => name.StartsWith("__ZenvitorDoc", StringComparison.Ordinal);

    public static DataTable Project(DataView? source)
    {
        var projection = source?.ToTable() ?? new DataTable();
        // ToArray is needed because removing columns while enumerating the collection would throw.
        // Removing old helper columns lets an existing projection be projected again without
        // duplicate-name errors on the Adds below.
        foreach (var column in projection.Columns.Cast<DataColumn>().Where(column => IsInternal(column.ColumnName)).ToArray())
        {
            projection.Columns.Remove(column);
        }

        projection.Columns.Add(DateKey, typeof(DateTime));
        projection.Columns.Add(MonthKey, typeof(string));
        projection.Columns.Add(NumberKey, typeof(decimal));
        projection.Columns.Add(NaturalNumberKey, typeof(string));
        var date = Column(projection, "Data");
        var numberColumn = Column(projection, "Número") ?? Column(projection, "Numero");
        var allNumbersAreNumeric = true;
        foreach (DataRow row in projection.Rows)
        {
            var parsedDate = date is null ? null : Date(row[date]);
            row[DateKey] = parsedDate.HasValue ? parsedDate.Value : DBNull.Value;
            // "yyyy-MM" strings sort chronologically as plain text. Rows without a date share the
            // group "Sem data".
            row[MonthKey] = parsedDate?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "Sem data";
            var rawNumber = numberColumn is null ? "" : Convert.ToString(row[numberColumn], CultureInfo.InvariantCulture) ?? "";
            // Each run of digits becomes its length padded to six digits, a colon, then the digits
            // without leading zeros, so ordinal order follows numeric value. For example, "FT
            // 2024/0007" becomes "FT 000004:2024/000001:7" and sorts before "FT 2024/12", which
            // becomes "FT 000004:2024/000002:12".
            row[NaturalNumberKey] = Regex.Replace(rawNumber, "[0-9]+", match =>
            {
                var digits = match.Value.TrimStart('0');
                if (digits.Length == 0) digits = "0";
                return digits.Length.ToString("D6", CultureInfo.InvariantCulture) + ":" + digits;
            });
            // A blank number leaves the flag unchanged, so empty cells alone never force natural
            // sorting.
            if (rawNumber.Length == 0)
            {
                row[NumberKey] = DBNull.Value;
                continue;
            }

            // The null-forgiving operator holds here: a non-empty rawNumber implies that
            // numberColumn was found.
            if (Number(row[numberColumn!]) is { } number)
            {
                row[NumberKey] = number;
            }
            else
            {
                row[NumberKey] = DBNull.Value;
                allNumbersAreNumeric = false;
            }
        }
        projection.ExtendedProperties[NumericNumberFlag] = allNumbersAreNumeric;
        return projection;
    }

    public static DataTable Filter(DataTable projection, OperationalDocumentFilter filter)
    {
        var filtered = projection.Clone();
        // Clone copies only the schema, so the flag is copied by hand to let SortKey choose the
        // same key on the filtered table.
        filtered.ExtendedProperties[NumericNumberFlag] = projection.ExtendedProperties[NumericNumberFlag];
        foreach (DataRow row in projection.Rows)
        {
            if (Matches(row, filter)) filtered.ImportRow(row);
        }

        return filtered;
    }

    public static bool Matches(DataRow row, OperationalDocumentFilter filter)
    {
        string Value(string name)
        {
            var column = Column(row.Table, name);
            return column is null ? "" : Convert.ToString(row[column], Culture) ?? "";
        }

        // Type and State must match the cell text exactly. If the column is missing, the value is
        // "", which fails any non-null filter.
        if (filter.Type is not null && !Value("Tipo").Equals(filter.Type, StringComparison.Ordinal)) return false;
        if (filter.State is not null && !Value("Estado").Equals(filter.State, StringComparison.Ordinal)) return false;
        var date = row[DateKey] is DateTime parsed ? (DateTime?)parsed : null;
        // Bounds compare calendar days, so From and Through are both inclusive. A row without a
        // parsed date is excluded whenever either bound is set.
        if (filter.From is not null && (date is null || date.Value.Date < filter.From.Value.Date)) return false;
        if (filter.Through is not null && (date is null || date.Value.Date > filter.Through.Value.Date)) return false;
        var text = filter.Search.Trim();
        if (text.Length == 0) return true;
        foreach (DataColumn column in row.Table.Columns)
        {
            if (IsInternal(column.ColumnName)) continue;
            var value = Convert.ToString(row[column], Culture) ?? "";
            // IgnoreNonSpace ignores accents, so "numero" finds "Número".
            if (Compare.IndexOf(value, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0) return true;
        }

        // The date is also searched as dd/MM/yyyy, because the raw Data cell may be stored in
        // another format.
        return date?.ToString("dd/MM/yyyy", Culture).Contains(text, StringComparison.OrdinalIgnoreCase) == true;
    }

    public static string SortKey(DataTable table, string column)
    {
        // An unknown column throws instead of returning a key that does not exist.
        var actual = Column(table, column) ?? throw new ArgumentException("Coluna de ordenação indisponível.", nameof(column));
        if (actual.Equals("Data", StringComparison.OrdinalIgnoreCase)) return DateKey;
        if (actual.Equals("Número", StringComparison.OrdinalIgnoreCase) || actual.Equals("Numero", StringComparison.OrdinalIgnoreCase))
        {
            // The decimal key is used only when the flag is the boolean true. Otherwise the
            // natural text key orders mixed numbers such as "FT 2024/7".
            return table.ExtendedProperties[NumericNumberFlag] is true ? NumberKey : NaturalNumberKey;
        }

        return actual;
    }

    public static string Totals(DataTable table)
    {
        var total = Column(table, "Total");
        if (total is null) return "";
        var currency = Column(table, "Moeda");
        // Rows are grouped by currency code, trimmed and upper-cased. A missing or blank code goes
        // to "Sem moeda". Groups are ordered ordinally and joined with a bullet separator.
        return string.Join("   •   ", table.Rows.Cast<DataRow>()
            .GroupBy(row => currency is null || row.IsNull(currency) || string.IsNullOrWhiteSpace(Convert.ToString(row[currency], Culture))
                ? "Sem moeda"
                : Convert.ToString(row[currency], Culture)!.Trim().ToUpperInvariant())
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group =>
            {
                try
                {
                    // Totals that do not parse are skipped, and a group with none shows a dash. An
                    // overflow in the decimal sum is caught per group, so the other currencies
                    // still show.
                    var values = group.Select(row => Number(row[total!])).Where(value => value.HasValue).ToArray();
                    return group.Key + ": " + (values.Length == 0 ? "—" : values.Sum(value => value!.Value).ToString("N2", Culture));
                }
                catch (OverflowException)
                {
                    return group.Key + ": total fora do intervalo";
                }
            }));
    }

    public static DateTime? Date(object? value)
    {
        // Any other value is converted with the invariant culture and must match one of the listed
        // formats exactly. Otherwise the result is null.
        if (value is DateTime known) return known;
        return DateTime.TryParseExact(Convert.ToString(value, CultureInfo.InvariantCulture),
            ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    public static decimal? Number(object? value)
    {
        // Other numeric types reach the parse below through their invariant string form.
        if (value is null || value is DBNull) return null;
        if (value is decimal known) return known;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // The last separator decides the format. "1.234,56" is read with comma decimal and dot
        // grouping and "1,234.56" with the invariant culture, and both give 1234.56.
        var culture = text.LastIndexOf(',') > text.LastIndexOf('.') ? CommaDecimal : NumberFormatInfo.InvariantInfo;
        // NumberStyles.Number accepts a sign, surrounding whitespace, group separators and a
        // decimal point, but not currency symbols or exponents.
        return decimal.TryParse(text, NumberStyles.Number, culture, out var number) ? number : null;
    }
}

/// <summary>
/// The document grid's filter: free text over every column, and an exact type and state, between
/// two dates, when given.
/// </summary>
public sealed record OperationalDocumentFilter(string Search, string? Type, string? State, DateTime? From, DateTime? Through);
