// STAND-IN, not part of the product: a test double for the Access reader (009), which needs Windows,
// an x86 process and the Jet provider. It speaks 009's protocol (--capabilities; --export with the
// AccessExportRequest JSON on stdin; table-NNNNN.jsonl row files, manifest.json with SHA-256 hashes,
// "table"/"complete" events on stdout; on failure a message and the error JSON on stderr, exit 1),
// but the .mdb it is given is a plain JSON file:
//   {"Password":"", "Tables":[{"Name":"t", "Type":"TABLE", "Columns":[{"Name":"ID","DataType":3,
//    "DefinedSize":4,"Precision":10,"Scale":0}], "Rows":[[1]]}]}
// Column types are ADO codes; each value becomes the runtime type ADO would give and is written as 009 writes it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Shared.Contracts.Migration;

var invariant = CultureInfo.InvariantCulture;
var phase = "request";
Console.OutputEncoding = new UTF8Encoding(false);
Console.InputEncoding = new UTF8Encoding(false);
if (args.SequenceEqual(["--capabilities"]))
{
    Console.WriteLine(JsonSerializer.Serialize(new { protocolVersion = 1, processArchitecture = Environment.Is64BitProcess ? "x64" : "x86", accessMode = "read-only-copy", implementedOperations = new[] { "export" }, status = "operational", provider = "stand-in (JSON)", providerRegistered = true }));
    return 0;
}
if (!args.SequenceEqual(["--export"]))
{
    Console.Error.WriteLine("Operação não reconhecida. Usar --capabilities ou --export com pedido JSON em stdin.");
    return 2;
}
try
{
    var input = Console.In.ReadToEnd();
    if (input.Length > 32 * 1024) throw new InvalidOperationException("Pedido de leitura inválido.");
    var request = JsonSerializer.Deserialize<AccessExportRequest>(input) ?? throw new InvalidOperationException("Pedido de leitura inválido.");
    if (request.ProtocolVersion != 1) throw new InvalidOperationException("Protocolo incompatível.");
    var source = Path.GetFullPath(request.SourceCopyPath);
    var output = Path.GetFullPath(request.OutputDirectory);
    if (!File.Exists(source) || !Path.GetExtension(source).Equals(".mdb", StringComparison.OrdinalIgnoreCase) || output == Path.GetPathRoot(output) || File.Exists(output) || (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any()))
        throw new InvalidOperationException("Origem ou directório de exportação inválidos.");
    Directory.CreateDirectory(output);
    phase = "source-hash";
    var startingHash = HashFile(source);
    phase = "open-read-only";
    var database = JsonSerializer.Deserialize<StandInDatabase>(File.ReadAllText(source)) ?? throw new InvalidOperationException("Base inválida.");
    if ((database.Password ?? "") != (request.DatabasePassword ?? "")) throw new UnauthorizedAccessException("Senha Access inválida.");
    phase = "catalogue";
    bool IsTable(StandInTable table) => table.Type == "TABLE" && !table.Name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase);
    var skipped = database.Tables.Where(table => !IsTable(table)).Select(table => $"{table.Name} ({table.Type})").ToList();
    var tables = database.Tables.Where(IsTable).OrderBy(table => table.Name, StringComparer.OrdinalIgnoreCase).ToList();
    if (tables.Count is 0 or > 2000) throw new InvalidOperationException("Catálogo Access inválido.");
    var exports = new List<AccessTableExport>();
    for (var index = 0; index < tables.Count; index++)
    {
        var table = tables[index];
        phase = $"table-{index + 1}-metadata";
        if (table.Columns.Count is < 1 or > 2000) throw new InvalidOperationException("Colunas Access inválidas.");
        var relativePath = $"table-{index + 1:D5}.jsonl";
        phase = $"table-{index + 1}-rows";
        using (var writer = new StreamWriter(Path.Combine(output, relativePath), false, new UTF8Encoding(false)))
            foreach (var row in table.Rows)
                writer.WriteLine(JsonSerializer.Serialize(row.Select((value, column) => TypedCell(Runtime(value, table.Columns[column].DataType), table.Columns[column].DataType)).ToArray()));
        exports.Add(new(table.Name, table.Rows.Count, table.Columns, relativePath, HashFile(Path.Combine(output, relativePath))));
        Console.WriteLine(JsonSerializer.Serialize(new { eventKind = "table", table = table.Name, rowCount = (long)table.Rows.Count, completedTables = index + 1, totalTables = tables.Count }));
    }
    if (startingHash != HashFile(source)) throw new InvalidOperationException("A cópia Access mudou durante a leitura.");
    File.WriteAllText(Path.Combine(output, "manifest.json"), JsonSerializer.Serialize(new AccessExportManifest(1, startingHash, exports, skipped)), new UTF8Encoding(false));
    Console.WriteLine(JsonSerializer.Serialize(new { eventKind = "complete", tables = exports.Count, rows = exports.Sum(table => table.RowCount), sourceSha256 = startingHash }));
    return 0;
}
catch (Exception ex) when (ex is not OutOfMemoryException)
{
    Console.Error.WriteLine("Não foi possível ler a cópia Access. Confirme o formato MDB, a senha e a disponibilidade do fornecedor Jet x86. A origem não foi alterada.");
    Console.Error.WriteLine(JsonSerializer.Serialize(new { error = "access-read-failed", phase, exceptionType = ex.GetType().Name, hresult = ex.HResult.ToString("X8", invariant), missingComponent = ex is FileNotFoundException missing ? Path.GetFileName(missing.FileName) : null }));
    return 1;
}

// The value ADO would hand over for a column of this type.
object? Runtime(JsonElement value, int type) => value.ValueKind == JsonValueKind.Null ? null : type switch
{
    2 => value.GetInt16(), 3 => value.GetInt32(), 16 => value.GetSByte(), 17 => value.GetByte(), 18 => value.GetUInt16(),
    19 => value.GetUInt32(), 20 => value.GetInt64(), 21 => value.GetUInt64(), 4 => value.GetSingle(), 5 => value.GetDouble(),
    6 or 131 => value.GetDecimal(), 7 => DateTime.Parse(value.GetString()!, invariant), 11 => value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : value.GetInt64(),
    128 or 204 or 205 => value.GetBytesFromBase64(), _ => value.GetString()
};

// As 009 writes a cell (Program.TypedCell and Cell).
AccessCell TypedCell(object? value, int dataType)
{
    if (value is null) return new("null", null);
    if (dataType == 72) return new("guid", Guid.Parse(Convert.ToString(value, invariant)!).ToString("D"));
    if (dataType == 11 && value is not bool)
    {
        var number = Convert.ToInt64(value, invariant);
        if (number is < -1 or > 1) throw new InvalidOperationException("Booleano Access inválido.");
        return new("boolean", number == 0 ? "0" : "-1");
    }
    return value switch
    {
        byte[] binary => new("binary", Convert.ToBase64String(binary)),
        bool boolean => new("boolean", boolean ? "-1" : "0"),
        DateTime date => new("date", date.ToString("O", invariant)),
        decimal currency => new("decimal", currency.ToString("G29", invariant)),
        double value64 when double.IsFinite(value64) => new("double", value64.ToString("R", invariant)),
        float value32 when float.IsFinite(value32) => new("single", value32.ToString("R", invariant)),
        byte or sbyte or short or ushort or int or uint or long or ulong => new("integer", Convert.ToString(value, invariant)),
        string text => new("string", text),
        _ => throw new InvalidOperationException("Tipo de dados Access não suportado; nenhum valor é convertido silenciosamente.")
    };
}

static string HashFile(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(stream));
}

sealed record StandInDatabase(string? Password, IReadOnlyList<StandInTable> Tables);

sealed record StandInTable(string Name, IReadOnlyList<AccessColumn> Columns, IReadOnlyList<IReadOnlyList<JsonElement>> Rows, string Type = "TABLE");
