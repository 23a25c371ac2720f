/*
 * Stores each workstation's print settings as a JSON file under local application data, one file
 * per connection target, named by a SHA-256 hex digest of host, port and database. Read returns
 * fresh default settings when the file or its folder is missing. It wraps oversize, empty, invalid
 * or unreadable content in an InvalidOperationException. Save validates the settings, stamps a new
 * Revision and takes a session-local named mutex. It then rechecks that the stored revision still
 * equals the caller's and writes a flushed temporary file that is renamed over the target. Callers
 * must save settings whose Revision came from their latest Read or Save, or the save is refused as
 * stale.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Zenvitor.Erp.Infrastructure.Configuration;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed class DocumentPrintStore(string path)
{
    private const int MaximumBytes = 4 * 1024 * 1024;
    private readonly string _path = Path.GetFullPath(path);

    public static DocumentPrintStore ForCompany(OperationalCompanyProfile company)
    {
        OperationalConnectionProfile profile = company.Profile;
        // Host is trimmed and upper-cased but the database is only trimmed, so database case
        // changes the file. NUL separators keep fields apart: host " srv ", port 1433, database
        // "Erp" gives "SRV\01433\0Erp".
        string value = $"{profile.Host.Trim().ToUpperInvariant()}\0{profile.Port}\0{profile.Database.Trim()}";
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        return new DocumentPrintStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvitor ERP", "Impressao", digest + ".json"));
    }
    public DocumentPrintSettings Read()
    {
        try
        {
            using FileStream stream = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The length is checked before parsing, so files over 4 MiB (4,194,304 bytes) are
            // never deserialized.
            if (stream.Length > MaximumBytes)
                throw new InvalidOperationException("O ficheiro excede o tamanho permitido.");
            DocumentPrintSettings settings = JsonSerializer.Deserialize<DocumentPrintSettings>(stream)
                ?? throw new InvalidOperationException("O ficheiro está vazio.");
            settings.Validate();
            return settings;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Default settings carry Revision Guid.Empty, so the first Save for a workstation must
            // pass settings whose Revision is still Guid.Empty.
            return new DocumentPrintSettings();
        }
        catch (Exception exception) when (IsStorageFailure(exception) || exception is InvalidOperationException)
        {
            // The size, empty-file and Validate failures raised above are
            // InvalidOperationExceptions, so they are also wrapped here.
            throw new InvalidOperationException("Não foi possível ler os modelos de impressão deste posto.", exception);
        }
    }

    public DocumentPrintSettings Save(DocumentPrintSettings settings)
    {
        settings.Validate();
        // The caller's settings keep their old Revision, which the check below compares against
        // the file.
        DocumentPrintSettings next = settings with { Revision = Guid.NewGuid() };
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(next);
        if (content.Length > MaximumBytes)
            throw new InvalidOperationException("A configuração de impressão excede o tamanho permitido.");

        // The path is upper-cased so differently cased spellings of the same file share one mutex;
        // the Local\ prefix limits it to the current session.
        string lockName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_path.ToUpperInvariant())));
        using Mutex mutex = new(false, @"Local\ZenvitorERP.DocumentPrint." + lockName);
        bool locked = false;
        string? temporary = null;
        try
        {
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { locked = true; }
            if (!locked)
                throw new InvalidOperationException("Aguarde a gravação dos modelos na outra janela e tente novamente.");
            // If Read throws, its InvalidOperationException is not a storage failure, so it
            // propagates unchanged.
            if (Read().Revision != settings.Revision)
                throw new InvalidOperationException("Os modelos foram alterados noutra janela. Actualize o gestor antes de voltar a guardar.");

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The name is unique per revision, and CreateNew fails rather than reuse a leftover
            // file.
            temporary = _path + "." + next.Revision.ToString("N") + ".tmp";
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }

            // The target is only replaced after the content is flushed, so a failed write leaves
            // the previous file in place.
            File.Move(temporary, _path, overwrite: true);
            // Clearing this stops the finally block from deleting the file that was just moved.
            temporary = null;
            return next;
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            throw new InvalidOperationException("Não foi possível guardar os modelos de impressão deste posto.", exception);
        }
        finally
        {
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception exception) when (IsStorageFailure(exception)) { }
            }
            if (locked) mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// JsonException is treated as a storage failure, so malformed JSON surfaces with the same read
    /// or save message.
    /// </summary>
    private static bool IsStorageFailure(Exception error) => error is IOException
        or UnauthorizedAccessException or System.Security.SecurityException or JsonException;
}
