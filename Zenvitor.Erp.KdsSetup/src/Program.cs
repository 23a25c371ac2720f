/*
 * Ensures a company-specific KDS Access database exists in the POS folder. Main validates the
 * arguments and the process bitness. Provision then either checks an existing file's CompanyID or
 * copies the embedded template to a temporary file. It hashes that copy, stamps the company
 * through Jet via late-bound ADO, re-reads it read-only and moves it into place. Success prints
 * JSON on stdout and returns 0; the filtered exception types go to stderr with exit code 1.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenvitor.Erp.KdsSetup;

internal static partial class Program
{
    /// <summary>
    /// Uppercase hex SHA-256 of the embedded template, matching the uppercase output of
    /// Convert.ToHexString for an ordinal comparison.
    /// </summary>
    private const string TemplateHash = "2BFB9F6890053BACF32086E1D2F6D62E05C15A0C5D7F87B045A8745FF87AE9CF";
    [STAThread]
    private static int Main(string[] arguments)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            // For example, "--prepare ACME_01 C:\Pos" passes. The company ID must match the
            // anchored pattern, so it can go straight into the file name.
            if (arguments.Length != 3 || arguments[0] != "--prepare" ||
                !CompanyId().IsMatch(arguments[1]) || !Path.IsPathFullyQualified(arguments[2]))
                throw new InvalidOperationException("Indique o CompanyID e a pasta absoluta utilizada pelo POS.");
            // The Jet 4.0 OLE DB provider is only usable from a 32-bit process.
            if (Environment.Is64BitProcess)
                throw new InvalidOperationException("O configurador KDS tem de ser executado em x86.");
            var root = Path.GetFullPath(arguments[2]);
            if (!Directory.Exists(root))
                throw new InvalidOperationException("A pasta utilizada pelo POS não está disponível.");

            var company = arguments[1];
            var destination = Path.Combine(root, "zenvitordb_kds_" + company + ".mdb");
            // created is true only when this run moved a newly stamped file into place.
            var created = Provision(destination, company);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                path = destination,
                companyId = company,
                created
            }));
            return 0;
        }
        catch (Exception error) when (
            error is InvalidOperationException or ArgumentException or IOException or
                UnauthorizedAccessException or COMException)
        {
            // COM failures get a fixed message rather than the provider's text; other exception
            // types escape the filter unhandled.
            Console.Error.WriteLine(error is COMException
                ? "O Jet não conseguiu validar a base KDS. Confirme o fornecedor x86 e a pasta do POS."
                : error.Message);
            return 1;
        }
    }

    private static bool Provision(string destination, string company)
    {
        // An existing database is never overwritten, only opened read-only; a different CompanyID
        // throws.
        if (File.Exists(destination))
        {
            RequireCompany(destination, company, false);
            return false;
        }

        var directory = Path.GetDirectoryName(destination)!;
        // Keeping the temporary file in the destination folder makes the final File.Move a
        // same-volume rename.
        var temporary = Path.Combine(directory, ".kds-" + Guid.NewGuid().ToString("N") + ".mdb");
        try
        {
            using var source = typeof(Program).Assembly.GetManifestResourceStream("zenvitordb_modelo_kds.mdb")
                ?? throw new InvalidOperationException("O modelo KDS não acompanha este pacote.");
            // CreateNew refuses an existing name, and Flush(true) pushes the bytes to disk before
            // they are hashed.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(output);
                output.Flush(true);
            }
            using (var copied = File.OpenRead(temporary))
                if (!Convert.ToHexString(SHA256.HashData(copied)).Equals(TemplateHash, StringComparison.Ordinal))
                    throw new InvalidOperationException("A cópia do modelo KDS falhou a verificação de integridade.");

            // Writes the company, then reopens read-only to confirm the value persisted and the
            // table still has exactly one row.
            RequireCompany(temporary, company, true);
            RequireCompany(temporary, company, false);
            try
            {
                // Without the overwrite flag, Move throws IOException if the destination appeared
                // in the meantime; the filter then verifies that file instead.
                File.Move(temporary, destination);
                return true;
            }
            catch (IOException) when (File.Exists(destination))
            {
                RequireCompany(destination, company, false);
                return false;
            }
        }
        finally
        {
            // After a successful move the temporary path is gone, and File.Delete does not throw
            // for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Requires KDS_CONFIG to hold exactly one row. When initialize is set it writes the company
    /// and timestamp; otherwise it compares the stored ID case-insensitively.
    /// </summary>
    private static void RequireCompany(string path, string company, bool initialize)
    {
        var type = Type.GetTypeFromProgID("ADODB.Connection")
            ?? throw new InvalidOperationException("O fornecedor Jet x86 não está disponível.");
        var connection = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Não foi possível iniciar o Jet.");
        dynamic opened = connection;
        object? result = null;
        try
        {
            var builder = new DbConnectionStringBuilder
            {
                ["Provider"] = "Microsoft.Jet.OLEDB.4.0",
                ["Data Source"] = path,
                ["Persist Security Info"] = false,
                ["Mode"] = initialize ? "ReadWrite" : "Read"
            };
            // ADO mode 3 is read/write and 1 is read-only, mirroring the Mode in the connection
            // string.
            opened.Mode = initialize ? 3 : 1;
            opened.CommandTimeout = 20;
            opened.Open(builder.ConnectionString, "", "", -1);
            result = opened.Execute("SELECT CompanyID, UpdatedAt FROM KDS_CONFIG");
            dynamic records = result!;
            if ((bool)records.EOF)
                throw new InvalidOperationException("A configuração CompanyID não existe na base KDS.");
            var storedCompanyId = ReadField(records, "CompanyID");
            records.MoveNext();
            if (!(bool)records.EOF)
                throw new InvalidOperationException("A base KDS contém mais de uma configuração de empresa.");
            records.Close();
            if (initialize)
            {
                // Doubling single quotes keeps the value a valid SQL literal.
                opened.Execute("UPDATE KDS_CONFIG SET CompanyID='" + company.Replace("'", "''") + "', UpdatedAt=Now()");
            }
            else if (!storedCompanyId.Equals(company, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("O CompanyID da base KDS existente é diferente do indicado. A base foi preservada.");
            }
        }
        finally
        {
            // Releases the recordset, closes the connection if its State is not closed (0), then
            // releases the connection even if Close throws.
            if (result is not null) Marshal.FinalReleaseComObject(result);
            try
            {
                if ((int)opened.State != 0) opened.Close();
            }
            finally
            {
                Marshal.FinalReleaseComObject(connection);
            }
        }
    }

    private static string ReadField(dynamic recordset, string name)
    {
        dynamic field = recordset.Fields[name];
        try
        {
            // A DBNull value converts to an empty string; the result is trimmed before comparison.
            return Convert.ToString(field.Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        }
        finally
        {
            Marshal.FinalReleaseComObject(field);
        }
    }

    [GeneratedRegex("\\A[A-Za-z0-9_-]{1,50}\\z")]
    private static partial Regex CompanyId();
}
