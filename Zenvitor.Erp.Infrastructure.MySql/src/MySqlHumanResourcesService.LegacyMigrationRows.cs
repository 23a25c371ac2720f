/*
 * Declares private record types that carry data for the legacy HR migration, and a LegacyRow
 * wrapper that reads loosely typed database row values by column name and converts them to
 * strings, decimals, integers, flags and dates. Every conversion uses the invariant culture, and a
 * missing or DBNull column becomes an empty string, null or zero.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvitor.Assistant;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;


public sealed partial class MySqlHumanResourcesService : IHumanResourcesService
{

    sealed record OperationalSource(HrEmployee Employee, LegacyRow Contract);
    sealed record LegacyLink(string Kind, int SourceId, long RecordId);
    sealed record MigrationRecord(string Kind, int SourceId, HrRecord Record, bool IsNew = true);
    sealed record MigrationFiscalPlan(IReadOnlyList<HrFiscalPolicy> New, int Total);
    sealed record LegacyPayrollRow(
        int Id,
        DateTime? Period,
        DateTime? PaidOn,
        decimal Gross,
        decimal Irt,
        decimal Inss,
        decimal Net,
        long Annulled);

    sealed class LegacyRow(IDictionary<string, object?> row)
    {
        /// <summary>
        /// Copies the row with a case-insensitive comparer so lookups ignore column-name casing;
        /// two source keys differing only in case would make this constructor throw.
        /// </summary>
        readonly Dictionary<string, object?> _row = new(row, StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, object?> Fields => _row;
        public string Str(string key) => Convert.ToString(_row.GetValueOrDefault(key), CultureInfo.InvariantCulture)?.Trim() ?? "";
        /// <summary>
        /// Unlike Str, this does not trim, and it renders a DateTime in round-trip "O" format
        /// rather than the default text.
        /// </summary>
        public string Raw(string key) => _row.GetValueOrDefault(key) switch
        {
            null or DBNull => "",
            DateTime when true => ((DateTime)_row.GetValueOrDefault(key)!).ToString("O", CultureInfo.InvariantCulture),
            _ => Convert.ToString(_row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "",
        };
        /// <summary>
        /// A double is parsed from its "R" round-trip text so the decimal keeps every digit needed
        /// to reproduce it, whereas Convert.ToDecimal rounds doubles to 15 significant digits.
        /// </summary>
        public decimal? OptionalValue(string key) => _row.GetValueOrDefault(key) switch
        {
            null or DBNull => null,
            double exact => decimal.Parse(exact.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
            var value => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        };
        public decimal Value(string key) => OptionalValue(key) ?? 0;
        /// <summary>
        /// A fractional value such as 12.5 fails the check, while 12.0 returns 12; an absent column
        /// returns 0.
        /// </summary>
        public int Int(string key) { decimal value = Value(key); Require(value == decimal.Truncate(value), "Um identificador VB6 não é um número inteiro."); return (int)value; }
        public bool Flag(string key) => Value(key) != 0;
        /// <summary>
        /// Only DateTime values and strings are accepted, and any year outside 1900–2199 is treated
        /// as no date.
        /// </summary>
        public DateOnly? Day(string key)
        {
            if (_row.GetValueOrDefault(key) is DateTime exact)
                return exact.Year is >= 1900 and <= 2199 ? DateOnly.FromDateTime(exact) : null;
            if (_row.GetValueOrDefault(key) is not string text || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value))
                return null;
            return value.Year is >= 1900 and <= 2199 ? DateOnly.FromDateTime(value) : null;
        }
        /// <summary>
        /// Separates a present but unusable value (unparseable text, another type, or an
        /// out-of-range year) from an absent one.
        /// </summary>
        public bool HasInvalidDate(string key) { object? value = _row.GetValueOrDefault(key); return value is not (null or DBNull) && Day(key) is null; }
        public string Serialize() => JsonSerializer.Serialize(_row);
    }
}
