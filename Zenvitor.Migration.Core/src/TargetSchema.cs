using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvitor.Migration.Core;

/// <summary>
/// A table or view column as it appears in the target database. The type components mirror what
/// <c>information_schema.columns</c> reports.
/// </summary>
/// <param name="Name">The column name verbatim.</param>
/// <param name="Type">The data type name, for example <c>varchar</c> or <c>longblob</c>.</param>
/// <param name="ColumnType">The full column type, for example <c>varchar(255)</c>.</param>
/// <param name="Nullable">Whether the column accepts null.</param>
/// <param name="Characters">The length limit in characters for string columns.</param>
/// <param name="Bytes">The length limit in bytes for string columns.</param>
/// <param name="Precision">The numeric precision for numeric columns.</param>
/// <param name="Scale">The numeric scale for numeric columns.</param>
/// <param name="DatePrecision">The fractional-second precision for temporal columns.</param>
/// <param name="Charset">The character set name, when there is one.</param>
/// <param name="Default">The declared default expression.</param>
/// <param name="Extra">Additional column attributes.</param>
internal sealed record TargetColumn(
    string Name,
    string Type,
    string ColumnType,
    bool Nullable,
    long? Characters,
    long? Bytes,
    int? Precision,
    int? Scale,
    int? DatePrecision,
    string? Charset,
    string? Default,
    string? Extra)
{
    /// <summary>
    /// Gets a value indicating whether the column holds text.
    /// </summary>
    public bool IsText => Type is "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext";

    /// <summary>
    /// Gets a value indicating whether the column holds binary data.
    /// </summary>
    public bool IsBinary => Type is "binary" or "varbinary" or "tinyblob" or "blob" or "mediumblob" or "longblob";

    /// <summary>
    /// Gets a value indicating whether the column holds an integer value.
    /// </summary>
    public bool IsInteger => Type is "tinyint" or "smallint" or "mediumint" or "int" or "integer" or "bigint";

    /// <summary>
    /// Gets a value indicating whether the column holds a numeric value.
    /// </summary>
    public bool IsNumeric => IsInteger || Type is "decimal" or "numeric" or "float" or "double" or "real";
}

/// <summary>
/// A table of the target schema with its columns in declaration order.
/// </summary>
/// <param name="Name">The table name verbatim.</param>
/// <param name="Engine">The storage engine, when there is one.</param>
/// <param name="Columns">The columns of the table in declaration order.</param>
internal sealed record TargetTable(string Name, string? Engine, IReadOnlyList<TargetColumn> Columns);

/// <summary>
/// One column pair of a foreign key.
/// </summary>
/// <param name="Child">The child column name.</param>
/// <param name="Parent">The referenced column name.</param>
internal sealed record ForeignColumn(string Child, string Parent);

/// <summary>
/// A foreign key of the target schema.
/// </summary>
/// <param name="Name">The constraint name verbatim.</param>
/// <param name="Table">The child table name.</param>
/// <param name="ParentSchema">The parent schema.</param>
/// <param name="ParentTable">The parent table name.</param>
/// <param name="Columns">The mapped column pairs in declaration order.</param>
internal sealed record TargetForeignKey(
    string Name,
    string Table,
    string? ParentSchema,
    string ParentTable,
    IReadOnlyList<ForeignColumn> Columns);

/// <summary>
/// The schema of a target database.
/// </summary>
/// <param name="Tables">The tables.</param>
/// <param name="ForeignKeys">The foreign keys.</param>
/// <param name="TriggerTables">The tables that carry triggers.</param>
internal sealed record TargetSchema(
    IReadOnlyList<TargetTable> Tables,
    IReadOnlyList<TargetForeignKey> ForeignKeys,
    IReadOnlyList<string> TriggerTables)
{
    /// <summary>
    /// Gets the hex SHA-256 of this schema's JSON serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Hash => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))));
}
