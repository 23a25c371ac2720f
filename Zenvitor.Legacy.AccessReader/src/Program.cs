/*
 * Exports a Microsoft Access MDB copy to JSON Lines files through ADO and ADOX COM objects, as a
 * command-line tool driven by arguments and a JSON request on standard input. Main either reports
 * capabilities or deserializes the request and hands it to Export, which validates paths, hashes
 * the source, then opens the database read-only. It walks the catalogue and streams each user
 * table's rows through TypedCell and Cell into one file per table. After all COM objects are
 * released it re-hashes the source and writes manifest.json. The static _phase field is updated at
 * each step so Main's error handler can report where a failure happened.
 */
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenvitor.Shared.Contracts.Migration;

namespace Zenvitor.Legacy.AccessReader;

internal static class Program
{
    /// <summary>
    /// Used for every number, date and conversion so output does not depend on the machine's
    /// regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared between Export, which overwrites it before each risky step, and Main's catch block,
    /// which copies its last value into the error JSON.
    /// </summary>
    private static string _phase = "request";

    /// <summary>
    /// Runs the main thread in a single-threaded COM apartment, which the ADO and ADOX objects
    /// created below are used from.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark keeps the JSON lines written to stdout free of a BOM
        // prefix.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        // The arguments must be exactly this one flag; any extra argument falls through to the
        // unknown-operation path.
        if (args.SequenceEqual(["--capabilities"]))
        {
            // providerRegistered is true only when all three ProgIDs resolve, so a machine missing
            // any one of them reports false.
            Console.WriteLine(
                JsonSerializer.Serialize(
                    new
                    {
                        protocolVersion = 1,
                        processArchitecture = Environment.Is64BitProcess ? "x64" : "x86",
                        accessMode = "read-only-copy",
                        implementedOperations = new[] { "export" },
                        status = "operational",
                        provider = "Microsoft.Jet.OLEDB.4.0",
                        providerRegistered =
                            Type.GetTypeFromProgID("Microsoft.Jet.OLEDB.4.0") is not null &&
                            Type.GetTypeFromProgID("ADODB.Connection") is not null &&
                            Type.GetTypeFromProgID("ADOX.Catalog") is not null,
                    }
                )
            );
            return 0;
        }
        // Exit codes: 0 success, 2 unrecognised arguments, 1 any failure during export.
        if (!args.SequenceEqual(["--export"]))
        {
            Console.Error.WriteLine(
                "Operação não reconhecida. Usar --capabilities ou --export com pedido JSON em stdin."
            );
            return 2;
        }
        try
        {
            // The capabilities report works in either bitness, but an export is refused in a
            // 64-bit process before any input is read.
            if (Environment.Is64BitProcess)
                throw new InvalidOperationException(
                    "O leitor Access tem de ser executado como processo x86."
                );
            var input = Console.In.ReadToEnd();
            // The limit counts UTF-16 characters, not bytes; a 40,000-character request is
            // rejected before deserialization.
            if (input.Length > 32 * 1024)
                throw new InvalidOperationException("Pedido de leitura inválido.");
            Export(
                JsonSerializer.Deserialize<AccessExportRequest>(input)
                    ?? throw new InvalidOperationException("Pedido de leitura inválido.")
            );
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine(
                "Não foi possível ler a cópia Access. Confirme o formato MDB, a senha e a disponibilidade do fornecedor Jet x86. A origem não foi alterada."
            );
            // HResult is printed as eight uppercase hex digits, so -2147467259 becomes "80004005".
            // missingComponent holds only the file name, without its directory, and only for
            // FileNotFoundException.
            Console.Error.WriteLine(
                JsonSerializer.Serialize(
                    new
                    {
                        error = "access-read-failed",
                        phase = _phase,
                        exceptionType = ex.GetType().Name,
                        hresult = ex.HResult.ToString("X8", Invariant),
                        missingComponent = ex is FileNotFoundException fileNotFound
                            ? Path.GetFileName(fileNotFound.FileName)
                            : null,
                    }
                )
            );
            return 1;
        }
    }

    /// <summary>
    /// Writes one table-NNNNN.jsonl per exported table into the output directory, then
    /// manifest.json last, so the manifest appears only when every table was written and the source
    /// hash still matches. Progress goes to stdout as one JSON object per line.
    /// </summary>
    private static void Export(AccessExportRequest request)
    {
        if (request.ProtocolVersion != 1)
            throw new InvalidOperationException("Protocolo incompatível.");
        var source = Path.GetFullPath(request.SourceCopyPath);
        var output = Path.GetFullPath(request.OutputDirectory);
        // The source must exist with an .mdb extension. The output must not be a drive root or an
        // existing file, and if it already exists as a directory it must be empty.
        if (
            !File.Exists(source)
            || !Path.GetExtension(source).Equals(".mdb", StringComparison.OrdinalIgnoreCase)
            || output == Path.GetPathRoot(output)
            || File.Exists(output)
            || (
                Directory.Exists(output)
                && Directory.EnumerateFileSystemEntries(output).Any()
            )
        )
            throw new InvalidOperationException(
                "Origem ou directório de exportação inválidos."
            );
        Directory.CreateDirectory(output);
        _phase = "source-hash";
        // Taken before any connection is opened; it is compared with a second hash once all COM
        // objects are closed.
        var startingHash = HashFile(source);
        // Kept as plain object references outside the try so the finally block can close and
        // release whatever was created before a failure.
        object? database = null;
        object? catalog = null;
        var tables = new List<AccessTableExport>();
        var skipped = new List<string>();
        try
        {
            _phase = "create-adodb";
            database =
                Activator.CreateInstance(
                    Type.GetTypeFromProgID("ADODB.Connection")
                        ?? throw new InvalidOperationException("ADODB indisponível.")
                ) ?? throw new InvalidOperationException("ADODB indisponível.");
            _phase = "configure-adodb";
            dynamic db = database;
            db.Mode = 1; // adModeRead
            db.CommandTimeout = 120;
            var builder = new DbConnectionStringBuilder
            {
                ["Provider"] = "Microsoft.Jet.OLEDB.4.0",
                ["Data Source"] = source,
                ["Persist Security Info"] = false,
                ["Mode"] = "Read",
            };
            // The password entry is added only when one is supplied, so an empty password leaves
            // it out of the connection string entirely.
            if (!string.IsNullOrEmpty(request.DatabasePassword))
                builder["Jet OLEDB:Database Password"] = request.DatabasePassword;
            _phase = "open-read-only";
            db.Open(builder.ConnectionString);
            catalog = Activator.CreateInstance(
                Type.GetTypeFromProgID("ADOX.Catalog")
                    ?? throw new InvalidOperationException("ADOX indisponível.")
            );
            dynamic catalogObject = catalog;
            catalogObject.ActiveConnection = db;
            var tableNames = new List<string>();
            _phase = "catalogue";
            // Only entries whose type is exactly "TABLE" and whose name lacks the MSys prefix are
            // exported; the rest go to skipped as "name (type)", for example "MSysX (TABLE)".
            foreach (dynamic table in catalogObject.Tables)
            {
                try
                {
                    string name = Convert.ToString(table.Name, Invariant) ?? "";
                    string type = Convert.ToString(table.Type, Invariant) ?? "";
                    if (
                        type == "TABLE"
                        && !name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)
                    )
                        tableNames.Add(name);
                    else
                        skipped.Add($"{name} ({type})");
                }
                finally
                {
                    // Each enumerated table object is released immediately; the export loop later
                    // fetches tables again by name.
                    Release(table);
                }
            }
            // Sorting case-insensitively fixes the order that decides each table's file number and
            // its position in the progress events.
            tableNames.Sort(StringComparer.OrdinalIgnoreCase);
            // An empty catalogue or one with more than 2000 user tables aborts the whole export.
            if (tableNames.Count == 0 || tableNames.Count > 2000)
                throw new InvalidOperationException(
                    "Catálogo Access inválido."
                );
            for (var tableIndex = 0; tableIndex < tableNames.Count; tableIndex++)
            {
                var tableName = tableNames[tableIndex];
                dynamic? table = null;
                dynamic? recordset = null;
                try
                {
                    _phase = "table-" + (tableIndex + 1).ToString(Invariant) + "-metadata";
                    table = catalogObject.Tables[tableName];
                    recordset =
                        Activator.CreateInstance(
                            Type.GetTypeFromProgID("ADODB.Recordset")
                                ?? throw new InvalidOperationException(
                                    "ADODB indisponível."
                                )
                        );
                    // Opens a forward-only, read-only cursor over a text command with the
                    // bracket-quoted table name.
                    recordset.Open(
                        "SELECT * FROM " + Quote(tableName),
                        database,
                        0, // adOpenForwardOnly
                        1, // adLockReadOnly
                        1 // adCmdText
                    );
                    var columns = new List<AccessColumn>();
                    var fieldCount = Convert.ToInt32(
                        recordset.Fields.Count,
                        Invariant
                    );
                    // Tables reporting fewer than 1 or more than 2000 fields abort the export.
                    if (fieldCount is < 1 or > 2000)
                        throw new InvalidOperationException(
                            "Colunas Access inválidas."
                        );
                    for (var i = 0; i < fieldCount; i++)
                    {
                        dynamic? field = null;
                        dynamic? tableField = null;
                        try
                        {
                            field = recordset.Fields[i];
                            var fieldName =
                                Convert.ToString(field.Name, Invariant)
                                ?? throw new InvalidOperationException(
                                    "Campo inválido."
                                );
                            // The data type comes from the recordset field, while size, precision
                            // and scale come from the ADOX column with the same name.
                            tableField = table.Columns[fieldName];
                            columns.Add(
                                new AccessColumn(
                                    fieldName,
                                    Convert.ToInt32(field.Type, Invariant),
                                    Convert.ToInt32(tableField.DefinedSize, Invariant),
                                    Convert.ToInt32(tableField.Precision, Invariant),
                                    Convert.ToInt32(tableField.NumericScale, Invariant)
                                )
                            );
                        }
                        finally
                        {
                            Release(field);
                            Release(tableField);
                        }
                    }
                    // The index is one-based and zero-padded to five digits, so the first sorted
                    // table becomes "table-00001.jsonl".
                    var relativePath = $"table-{tableIndex + 1:D5}.jsonl";
                    var tablePath = Path.Combine(output, relativePath);
                    long rows = 0;
                    using (var writer = new StreamWriter(tablePath, false, new UTF8Encoding(false)))
                    {
                        _phase = "table-" + (tableIndex + 1).ToString(Invariant) + "-rows";
                        // Rows per GetRows call: 1 if any column has type code 128, 204 or 205,
                        // otherwise 16 if any has 201 or 203, otherwise 128.
                        var chunkSize = columns.Any(static column =>
                            column.DataType is 128 or 204 or 205
                        )
                            ? 1
                            : columns.Any(static column =>
                                column.DataType is 201 or 203
                            )
                                ? 16
                                : 128;
                        while (!Convert.ToBoolean(recordset.EOF, Invariant))
                        {
                            // GetRows returns a two-dimensional array indexed [column, row] and
                            // advances the cursor, which is what eventually makes EOF true.
                            Array chunk = (Array)recordset.GetRows(chunkSize);
                            for (var row = 0; row < chunk.GetLength(1); row++)
                            {
                                var cells = new AccessCell[
                                    columns.Count
                                ];
                                for (var column = 0; column < cells.Length; column++)
                                    cells[column] = TypedCell(
                                        chunk.GetValue(column, row),
                                        columns[column].DataType
                                    );
                                // Each row becomes one JSON array of cells in the column order
                                // recorded in columns.
                                writer.WriteLine(JsonSerializer.Serialize(cells));
                                rows++;
                            }
                        }
                    }
                    // The hash is computed after the writer is disposed, so it covers the fully
                    // flushed file.
                    tables.Add(
                        new AccessTableExport(
                            tableName,
                            rows,
                            columns,
                            relativePath,
                            HashFile(tablePath)
                        )
                    );
                    Console.WriteLine(
                        JsonSerializer.Serialize(
                            new
                            {
                                eventKind = "table",
                                table = tableName,
                                rowCount = rows,
                                completedTables = tableIndex + 1,
                                totalTables = tableNames.Count,
                            }
                        )
                    );
                }
                finally
                {
                    if (recordset is not null)
                    {
                        try
                        {
                            // Close failures are ignored so the recordset and table are still
                            // released and the original exception, if any, is not replaced.
                            recordset.Close();
                        }
                        catch (COMException) { }
                        Release(recordset);
                    }
                    Release(table);
                }
            }
        }
        finally
        {
            // The catalogue is detached from the connection before the connection itself is
            // closed; COM errors from either step are swallowed so both releases still run.
            if (catalog is not null)
            {
                try
                {
                    dynamic value = catalog;
                    value.ActiveConnection = null;
                }
                catch (COMException) { }
                Release(catalog);
            }
            if (database is not null)
            {
                try
                {
                    dynamic db = database;
                    db.Close();
                }
                catch (COMException) { }
                Release(database);
            }
        }
        // Runs after the connection is closed. A mismatch throws before the manifest is written,
        // leaving the table files without a manifest.
        if (
            !StringComparer.Ordinal.Equals(
                startingHash,
                HashFile(source)
            )
        )
            throw new InvalidOperationException(
                "A cópia Access mudou durante a leitura."
            );
        // The manifest records the starting hash, the exported tables with their file hashes, and
        // the skipped catalogue entries.
        var manifest = new AccessExportManifest(1, startingHash, tables, skipped);
        File.WriteAllText(
            Path.Combine(output, "manifest.json"),
            JsonSerializer.Serialize(manifest),
            new UTF8Encoding(false)
        );
        Console.WriteLine(
            JsonSerializer.Serialize(
                new
                {
                    eventKind = "complete",
                    tables = tables.Count,
                    rows = tables.Sum(t => t.RowCount),
                    sourceSha256 = startingHash,
                }
            )
        );
    }

    /// <summary>
    /// Handles two type codes specially before falling back to the CLR-type mapping in Cell. Code
    /// 72 is parsed as a GUID from its string form and rewritten in the hyphenated "D" format. Code
    /// 11 yields "-1" or "0".
    /// </summary>
    private static AccessCell TypedCell(object? value, int dataType)
    {
        if (value is null or DBNull)
            return new AccessCell("null", null);
        if (dataType == 72)
            return new AccessCell(
                "guid",
                Guid.Parse(Convert.ToString(value, Invariant)!).ToString("D")
            );
        if (dataType == 11)
        {
            if (value is bool boolean)
                return new AccessCell("boolean", boolean ? "-1" : "0");
            var number = Convert.ToInt64(value, Invariant);
            // Numeric values for code 11 must lie in -1..1; 1 and -1 both give "-1", 0 gives "0",
            // and 2 throws.
            if (number is < -1 or > 1)
                throw new InvalidOperationException("Booleano Access inválido.");
            return new AccessCell("boolean", number == 0 ? "0" : "-1");
        }
        return Cell(value);
    }

    /// <summary>
    /// Maps CLR values to a kind plus invariant string. Any type not listed, including NaN or
    /// infinite doubles and floats, throws rather than being converted.
    /// </summary>
    private static AccessCell Cell(object? value)
    {
        return value switch
        {
            null or DBNull => new AccessCell("null", null),
            byte[] binary => new AccessCell(
                "binary",
                Convert.ToBase64String(binary)
            ),
            bool boolean => new AccessCell("boolean", boolean ? "-1" : "0"),
            DateTime date => new AccessCell(
                "date",
                date.ToString("O", Invariant)
            ),
            decimal currency => new AccessCell(
                "decimal",
                currency.ToString("G29", Invariant)
            ),
            double value64 when double.IsFinite(value64) => new AccessCell(
                "double",
                value64.ToString("R", Invariant)
            ),
            float value32 when float.IsFinite(value32) => new AccessCell(
                "single",
                value32.ToString("R", Invariant)
            ),
            byte or sbyte or short or ushort or int or uint or long or ulong => new AccessCell(
                "integer",
                Convert.ToString(value, Invariant)
            ),
            Guid guid => new AccessCell("guid", guid.ToString("D")),
            string text => new AccessCell("string", StrictText(text)),
            _ => throw new InvalidOperationException(
                "Tipo de dados Access não suportado; nenhum valor é convertido silenciosamente."
            ),
        };
    }

    private static string StrictText(string text)
    {
        new UTF8Encoding(false, true).GetByteCount(text);
        return text;
    }

    /// <summary>
    /// Doubles any closing bracket so the name stays one identifier: "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Returns SHA-256 of the file's bytes as uppercase hex; callers compare these strings
    /// ordinally.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object at once, so the object
    /// must not be used afterwards; null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
