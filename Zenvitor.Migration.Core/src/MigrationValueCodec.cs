/*
 * Checks, decodes and canonicalises Access cells against a target column, refusing any value the
 * target could not store unchanged. ExpectedKind maps a numeric Access type code to a cell kind
 * string. ValidateShape uses that kind to compare whole columns, and Validate uses it for each
 * cell before checking nullability, length, charset, range, scale or precision. Decode turns a
 * cell's text into a CLR value, and Canonical turns that value back into a stable "kind:value"
 * string. Exact numeric comparisons go through ExactNumber, a BigInteger-scaled value that avoids
 * floating-point rounding.
 */
using System.Globalization;
using Zenvitor.Shared.Contracts.Migration;
using System.Numerics;

namespace Zenvitor.Migration.Core;

internal static class MigrationValueCodec
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Several codes share one kind, and any code not listed throws UNSUPPORTED_ACCESS_TYPE, so an
    /// unknown type never gets a kind.
    /// </summary>
    internal static string ExpectedKind(int type) => type switch
    {
        2 or 3 or 16 or 17 or 18 or 19 or 20 or 21 => "integer", 4 => "single", 5 => "double",
        6 or 131 => "decimal", 7 => "date", 11 => "boolean", 72 => "guid",
        129 or 130 or 200 or 201 or 202 or 203 => "string", 128 or 204 or 205 => "binary",
        _ => throw new MigrationValidationException("UNSUPPORTED_ACCESS_TYPE", "Tipo Access não suportado: " + type)
    };
    /// <summary>
    /// Numbers parse with the invariant culture and Float style, so exponent notation is accepted.
    /// Dates must be round-trip "O" text, binary is Base64, booleans accept only "-1" or "0", and
    /// guids come back as hyphenated text rather than as Guid.
    /// </summary>
    internal static object? Decode(AccessCell cell) => cell.Kind switch
    {
        "null" => DBNull.Value,
        "string" => cell.Value ?? throw Invalid(),
        "integer" => IntegerValue(cell.Value!),
        "boolean" => cell.Value switch { "-1" => -1, "0" => 0, _ => throw Invalid() },
        "decimal" => decimal.Parse(cell.Value!, System.Globalization.NumberStyles.Float, Invariant),
        "double" => double.Parse(cell.Value!, System.Globalization.NumberStyles.Float, Invariant),
        "single" => float.Parse(cell.Value!, System.Globalization.NumberStyles.Float, Invariant),
        "date" => DateTime.ParseExact(cell.Value!, "O", Invariant, DateTimeStyles.RoundtripKind),
        "binary" => Convert.FromBase64String(cell.Value!),
        "guid" => Guid.Parse(cell.Value!).ToString("D"),
        _ => throw Invalid()
    };
    /// <summary>
    /// Returns the first of long or ulong that holds the value. For example, "-5" gives a long,
    /// "18446744073709551615" exceeds long and gives a ulong, and anything beyond both throws
    /// INVALID_CELL.
    /// </summary>
    static object IntegerValue(string text)
    {
        var value = BigInteger.Parse(text, CultureInfo.InvariantCulture);
        if (value >= long.MinValue && value <= long.MaxValue) return (long)value;
        if (value >= 0 && value <= ulong.MaxValue) return (ulong)value;
        throw Invalid();
    }
    /// <summary>
    /// A decimal cell "1.50" decodes to 1.50m and normalises through ExactNumber to "decimal:1.5".
    /// Null cells become plain "null" without being decoded.
    /// </summary>
    internal static string Canonical(AccessCell cell) => cell.Kind == "null" ? "null" : cell.Kind + ":" + CanonicalValue(Decode(cell)!, cell.Kind);
    /// <summary>
    /// Dates become their tick count, so the DateTime Kind is not part of the string. Doubles and
    /// singles use "R" so the text round-trips at their own width.
    /// </summary>
    internal static string CanonicalValue(object value, string kind) => kind switch
    {
        "string" => Convert.ToString(value, Invariant) ?? "",
        "integer" or "boolean" => IntegerCanonical(value),
        "decimal" => ExactNumber.Parse(Convert.ToString(value, Invariant)!).ToString(),
        "double" => Convert.ToDouble(value, Invariant).ToString("R", Invariant),
        "single" => Convert.ToSingle(value, Invariant).ToString("R", Invariant),
        "date" => ((DateTime)value).Ticks.ToString(Invariant),
        "binary" => Convert.ToBase64String((byte[])value), "guid" => Guid.Parse(Convert.ToString(value, Invariant)!).ToString("D"),
        _ => throw Invalid()
    };
    /// <summary>
    /// Checks run in a fixed order: nullability, then the cell kind against the source metadata,
    /// then one branch for text/guid, binary, date or number. Each branch returns or throws, so a
    /// cell passes only if no rule fires.
    /// </summary>
    internal static void Validate(AccessCell cell, AccessColumn source, TargetColumn target)
    {
        if (cell.Kind == "null") { if (!target.Nullable) throw new MigrationValidationException("NULL_NOT_ALLOWED", "A origem contém NULL num campo obrigatório do destino."); return; }
        if (cell.Kind != ExpectedKind(source.DataType)) throw new MigrationValidationException("CELL_KIND_MISMATCH", "O tipo de uma célula não coincide com os metadados Access.");
        var value = Decode(cell)!;
        if (cell.Kind is "string" or "guid")
        {
            if (!target.IsText) throw new MigrationValidationException("TEXT_COERCION", "Texto ou identificador não pode ser convertido implicitamente para outro tipo.");
            var text = Convert.ToString(value, Invariant)!; var maxCharacters = target.Characters;
            // Length counts Unicode scalar values rather than UTF-16 chars, so a surrogate pair
            // counts as one character.
            if (maxCharacters.HasValue && text.EnumerateRunes().LongCount() > maxCharacters.Value) throw new MigrationValidationException("TEXT_TOO_LONG", "Texto excede o tamanho do destino.");
            if (target.Type == "char" && text.EndsWith(' ')) throw new MigrationValidationException("CHAR_TRAILING_SPACE", "Um campo CHAR perderia espaços finais da origem.");
            if (text.EnumerateRunes().Any(r => !Representable(r.Value, target.Charset))) throw new MigrationValidationException("CHARSET_LOSS", "O conjunto de caracteres do destino não preserva este texto.");
            return;
        }
        if (cell.Kind == "binary")
        {
            if (!target.IsBinary) throw new MigrationValidationException("BINARY_COERCION", "Dados binários exigem um campo binário compatível.");
            if (target.Bytes is { } max && ((byte[])value).LongLength > max) throw new MigrationValidationException("BINARY_TOO_LONG", "Dados binários excedem o tamanho do destino.");
            // A fixed BINARY column must match its declared size exactly, and one without a size
            // is refused, because shorter data would be padded.
            if (target.Type == "binary" && (target.Bytes is not { } size || ((byte[])value).LongLength != size)) throw new MigrationValidationException("BINARY_PADDING_LOSS", "Um campo BINARY acrescentaria bytes à origem.");
            return;
        }
        if (cell.Kind == "date")
        {
            if (target.Type == "timestamp") throw new MigrationValidationException("TIMEZONE_POLICY_REQUIRED", "Uma data histórica Access exige DATETIME; TIMESTAMP necessita de uma política explícita de fuso horário.");
            if (target.Type is not ("datetime" or "date" or "timestamp")) throw new MigrationValidationException("DATE_COERCION", "Uma data exige um campo temporal compatível.");
            var dt = (DateTime)value;
            // Only values of Unspecified kind from year 1000 on are accepted. Round-trip text
            // carrying an offset or "Z" parses as Local or Utc and is rejected here.
            if (dt.Kind != DateTimeKind.Unspecified || dt.Year < 1000) throw new MigrationValidationException("DATE_RANGE", "Data sem representação histórica exacta no destino.");
            if (target.Type == "date" && dt.TimeOfDay != TimeSpan.Zero) throw new MigrationValidationException("DATE_TIME_LOSS", "O campo DATE perderia a componente horária.");
            // This is the tick divisor (100 ns per tick) for the smallest unit the target keeps.
            // DATE and a missing precision keep whole seconds (10^7), while a precision of 3 keeps
            // milliseconds (10^4).
            var ticks = (long)Math.Pow(10, 7 - (target.Type == "date" ? 0 : target.DatePrecision ?? 0));
            if (dt.Ticks % ticks != 0) throw new MigrationValidationException("DATE_FRACTION_LOSS", "O destino não preserva as fracções de segundo da origem.");
            if (target.Type == "timestamp" && (dt < new DateTime(1970, 1, 1, 0, 0, 1) || dt > new DateTime(2038, 1, 19, 3, 14, 7)))
                throw new MigrationValidationException("TIMESTAMP_RANGE", "Data fora do intervalo TIMESTAMP.");
            return;
        }
        if (!target.IsNumeric) throw new MigrationValidationException("NUMBER_COERCION", "Um valor numérico exige um campo numérico compatível.");
        // The raw cell text is parsed rather than the decoded value, so the checks below compare
        // against the source digits exactly.
        var exact = ExactNumber.Parse(cell.Value!);
        if (target.IsInteger)
        {
            if (exact.Scale != 0) throw new MigrationValidationException("INTEGER_FRACTION_LOSS", "Um campo inteiro perderia a parte decimal.");
            // Any integer type not listed falls back to 64 bits.
            var bits = target.Type switch { "tinyint" => 8, "smallint" => 16, "mediumint" => 24, "int" or "integer" => 32, _ => 64 };
            var unsigned = target.ColumnType.Contains("unsigned", StringComparison.OrdinalIgnoreCase);
            // Signed smallint gives -32768..32767, and unsigned tinyint gives 0..255.
            var minimum = unsigned ? BigInteger.Zero : -(BigInteger.One << (bits - 1));
            var maximum = unsigned ? (BigInteger.One << bits) - 1 : (BigInteger.One << (bits - 1)) - 1;
            if (exact.Units < minimum || exact.Units > maximum) throw new MigrationValidationException("INTEGER_RANGE", "Valor fora do intervalo inteiro do destino.");
        }
        else if (target.Type is "decimal" or "numeric")
        {
            // A missing precision or scale counts as 0. For DECIMAL(5,2), 123.45 passes, 123.456
            // fails on scale, and 1234.5 fails because its 4 integer digits exceed 5-2.
            if (exact.Scale > target.Scale.GetValueOrDefault() || exact.IntegerDigits > target.Precision.GetValueOrDefault() - target.Scale.GetValueOrDefault()) throw new MigrationValidationException("DECIMAL_PRECISION_LOSS", "A precisão/escala do destino perderia dados.");
        }
        else
        {
            // Single values going into double or real targets are accepted without any further
            // comparison.
            if (target.Type is "double" or "real" && cell.Kind == "single") return;
            if (target.Type == "float" && cell.Kind == "double")
            {
                // The double is narrowed to single and widened back; any change means the float
                // column would round it.
                var singleValue = Convert.ToSingle(value, Invariant);
                if (Convert.ToDouble(singleValue, Invariant) != Convert.ToDouble(value, Invariant))
                    throw new MigrationValidationException("FLOAT_PRECISION_LOSS", "O campo FLOAT perderia precisão do valor DOUBLE de origem.");
            }
            // The value is formatted at the target width and compared with the exact source. For
            // example, the integer 9007199254740993 formats as 9.007199254740992E+15 in a DOUBLE,
            // so it is rejected.
            if (ExactNumber.Parse(target.Type == "float" ? Convert.ToSingle(value, Invariant).ToString("R", Invariant) : Convert.ToDouble(value, Invariant).ToString("R", Invariant)) != exact) throw new MigrationValidationException("FLOAT_PRECISION_LOSS", "A precisão flutuante do destino perderia dados.");
        }
    }
    static MigrationValidationException Invalid() => new("INVALID_CELL", "Célula Access inválida ou sem representação suportada.");
    static string IntegerCanonical(object value)
    {
        var exact = ExactNumber.Parse(Convert.ToString(value, Invariant)!);
        if (exact.Scale != 0) throw Invalid();
        return exact.Units.ToString(Invariant);
    }
    /// <summary>
    /// latin1 allows the first 256 code points plus a fixed list of others. Three-byte utf8 and
    /// ucs2 allow only the BMP, and an unlisted charset allows only ASCII.
    /// </summary>
    static bool Representable(int rune, string charset) => charset switch
    {
        "utf8mb4" or "utf16le" or "utf16" or "utf32" => true,
        "utf8mb3" or "utf8" or "ucs2" => rune <= 0xFFFF,
        "latin1" => rune <= 0xFF || rune is 0x20AC or 0x0152 or 0x0153 or 0x0160 or 0x0161 or 0x0178 or 0x017D or 0x017E or 0x0192 or 0x02C6 or 0x02DC or 0x2013 or 0x2014 or 0x2018 or 0x2019 or 0x201A or 0x201C or 0x201D or 0x201E or 0x2020 or 0x2021 or 0x2022 or 0x2026 or 0x2030 or 0x2039 or 0x203A or 0x2122,
        _ => rune <= 0x7F
    };
    /// <summary>
    /// Only the broad category is checked here, so a column that passes can still fail per cell on
    /// length, range or precision.
    /// </summary>
    internal static void ValidateShape(AccessColumn source, TargetColumn target)
    {
        var compatible = ExpectedKind(source.DataType) switch
        {
            "string" or "guid" => target.IsText, "binary" => target.IsBinary, "date" => target.Type is "datetime" or "date" or "timestamp", _ => target.IsNumeric
        };
        if (!compatible) throw new MigrationValidationException("COLUMN_TYPE_MISMATCH", "Tipos de origem e destino incompatíveis: " + source.Name + ".");
    }
}
/// <summary>
/// Holds Units × 10^-Scale. The constructor normalises each number to one representation, so the
/// record's generated equality compares values, and 1.50 equals 1.5.
/// </summary>
readonly record struct ExactNumber
{
    public BigInteger Units { get; }
    public int Scale { get; }
    /// <summary>
    /// With units 12345 and scale 2 (123.45) the result is 3; for 0.05, Math.Max keeps it at 0.
    /// </summary>
    public int IntegerDigits => Units.IsZero ? 0 : Math.Max(0, BigInteger.Abs(Units).ToString(CultureInfo.InvariantCulture).Length - Scale);
    private ExactNumber(BigInteger units, int scale)
    {
        // A negative scale is multiplied out and trailing zeros are stripped. Units 150 at scale 2
        // become 15 at scale 1, and units 12 at scale -2 become 1200 at scale 0.
        if (scale < 0) { units *= BigInteger.Pow(10, -scale); scale = 0; }
        while (scale > 0 && units % 10 == 0) { units /= 10; scale--; }
        Units = units; Scale = scale;
    }
    /// <summary>
    /// The exponent after e/E is subtracted from the count of fractional digits. For "1.2e3", scale
    /// is 1-3 = -2 with units 12, giving 1200. A sign stays in the mantissa for BigInteger.Parse.
    /// </summary>
    public static ExactNumber Parse(string value)
    {
        var exponentIndex = value.IndexOfAny(['e', 'E']);
        var exponent = exponentIndex < 0 ? 0 : int.Parse(value[(exponentIndex + 1)..], CultureInfo.InvariantCulture);
        var mantissa = exponentIndex < 0 ? value : value[..exponentIndex];
        var decimalIndex = mantissa.IndexOf('.');
        var scale = (decimalIndex < 0 ? 0 : mantissa.Length - decimalIndex - 1) - exponent;
        // The absolute scale is capped at 1000 so the power of ten in the constructor stays
        // bounded.
        if (Math.Abs(scale) > 1000) throw new MigrationValidationException("NUMBER_RANGE", "Número fora do intervalo suportado.");
            return new ExactNumber(BigInteger.Parse(mantissa.Replace(".", "", StringComparison.Ordinal), CultureInfo.InvariantCulture), scale);
    }
    /// <summary>
    /// Both operands are aligned to the larger scale before their units are added. For example, 1.5
    /// + 0.25 becomes 150 + 25 at scale 2, which gives 1.75.
    /// </summary>
    public static ExactNumber operator +(ExactNumber a, ExactNumber b)
    { var scale = Math.Max(a.Scale, b.Scale); return new(a.Units * BigInteger.Pow(10, scale - a.Scale) + b.Units * BigInteger.Pow(10, scale - b.Scale), scale); }
    /// <summary>
    /// Subtraction adds the negated units at the same scale.
    /// </summary>
    public static ExactNumber operator -(ExactNumber a, ExactNumber b) => a + new ExactNumber(-b.Units, b.Scale);
    /// <summary>
    /// Digits are left-padded to Scale+1 so a leading zero appears: units -5 at scale 2 give "005",
    /// then "0.05", then "-0.05".
    /// </summary>
    public override string ToString()
    { var sign = Units.Sign < 0 ? "-" : ""; var digits = BigInteger.Abs(Units).ToString(CultureInfo.InvariantCulture).PadLeft(Scale + 1, '0'); return sign + (Scale == 0 ? digits : digits.Insert(digits.Length - Scale, ".")); }
}
