/*
 * Keeps remembered window placements in one JSON file that maps keys to placements, so every key
 * shares the same file. Read and TryWrite both refuse keys that fail IsSafeKey. Read turns storage
 * failures into null. TryWrite serialises writers across processes with a named mutex built from a
 * hash of the full path. Under that mutex it rereads the file, sets one entry, writes a temporary
 * file in the same folder and swaps it in. ReadFile treats a missing, oversized, wrong-version,
 * over-full or malformed file as empty, and it drops invalid entries.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Zenvitor.Erp.Desktop.Controls;

public sealed partial class JsonWindowPlacementStore : IWindowPlacementStore
{
    /// <summary>
    /// A limit of 262,144 bytes checked both ways: a larger file on disk reads as empty, and a
    /// larger serialised result refuses the write.
    /// </summary>
    private const int MaximumBytes = 256 * 1024;
    private readonly string _path;

    /// <summary>
    /// The path is made absolute so the mutex name hashed from it is the same however the caller
    /// spelled a relative path.
    /// </summary>
    public JsonWindowPlacementStore(string filePath) => _path = Path.GetFullPath(filePath);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenvitor ERP",
        "WindowPlacement.json");

    /// <summary>
    /// Keys must be 1 to 64 characters, start with an ASCII letter, then use only letters, digits,
    /// underscore, dot or hyphen; "Main.Orders-2" passes, "2Main" and "" fail.
    /// </summary>
    public static bool IsSafeKey(string? key) => key is { Length: > 0 and <= 64 } && SafeKey().IsMatch(key);

    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9_.-]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeKey();

    public RememberedWindowPlacement? Read(string key)
    {
        if (!IsSafeKey(key))
        {
            return null;
        }

        try
        {
            return ReadFile().Windows.GetValueOrDefault(key);
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            return null;
        }
    }

    public bool TryWrite(string key, RememberedWindowPlacement placement)
    {
        if (!IsSafeKey(key) || !placement.IsValid)
        {
            return false;
        }

        // Stays non-null until the swap succeeds, so the finally block deletes any temporary file
        // left behind.
        var temporaryPath = (string?)null;
        var mutex = (Mutex?)null;
        var ownsMutex = false;

        try
        {
            // Uppercasing before hashing gives paths that differ only in case the same mutex; the
            // 64 hex characters keep separators out of the name.
            var pathHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_path.ToUpperInvariant())));
            mutex = new Mutex(false, "Local\\ZenvitorERP.WindowPlacement." + pathHash);
            try
            {
                // Waits at most two seconds, then gives up with false instead of blocking the
                // caller.
                ownsMutex = mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this wait, so the write goes on as
                // owner.
                ownsMutex = true;
            }

            if (!ownsMutex)
            {
                return false;
            }

            // Rereading under the lock keeps entries other processes wrote since the last read.
            var file = ReadFile();
            // At 128 entries only existing keys can be updated, which matches the count ReadFile
            // accepts.
            if (file.Windows.Count >= 128 && !file.Windows.ContainsKey(key))
            {
                return false;
            }

            file.Windows[key] = placement;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(file);
            if (bytes.Length > MaximumBytes)
            {
                return false;
            }

            var folder = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(folder);
            // The temporary file sits in the target folder, so Replace or Move happens on one
            // volume; CreateNew fails rather than reuse a name.
            temporaryPath = Path.Combine(folder, $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(_path))
            {
                File.Replace(temporaryPath, _path, null);
            }
            else
            {
                File.Move(temporaryPath, _path);
            }

            // Cleared so the finally block does not delete the file that was just moved into
            // place.
            temporaryPath = null;
            return true;
        }
        catch (Exception exception) when (IsStorageFailure(exception) || exception is WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception exception) when (IsStorageFailure(exception)) { }
            }

            // Releases only when the mutex was acquired, because releasing an unowned mutex
            // throws.
            if (ownsMutex)
            {
                mutex!.ReleaseMutex();
            }

            mutex?.Dispose();
        }
    }

    private PlacementFile ReadFile()
    {
        if (!File.Exists(_path))
        {
            return new PlacementFile();
        }

        try
        {
            // Read and delete sharing let other processes write or replace the file while it is
            // being read.
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaximumBytes)
            {
                return new PlacementFile();
            }

            var file = JsonSerializer.Deserialize<PlacementFile>(stream);
            // Version must be 1, the map must be present, and it may hold at most 128 entries;
            // anything else reads as an empty file.
            if (file?.Version != 1 || file.Windows is null || file.Windows.Count > 128)
            {
                return new PlacementFile();
            }

            // Keeps only entries with safe keys and valid non-null values, rebuilt with ordinal
            // keys; an entry keyed "9x" is dropped.
            file.Windows = file.Windows
                .Where(pair => IsSafeKey(pair.Key) && pair.Value is not null && pair.Value.IsValid)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            return file;
        }
        catch (JsonException)
        {
            return new PlacementFile();
        }
    }

    private static bool IsStorageFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or SecurityException
            or JsonException or NotSupportedException or ArgumentException;

    private sealed class PlacementFile
    {
        /// <summary>
        /// Defaults to 1 for new files, the only version ReadFile accepts.
        /// </summary>
        public int Version { get; set; } = 1;
        public Dictionary<string, RememberedWindowPlacement> Windows { get; set; } = new(StringComparer.Ordinal);
    }
}
