/*
 * Persists one object of type T as a single JSON file in the app data directory, with access
 * serialized per instance. Load returns null when the file is missing, unparsable or unreadable;
 * Save writes a sibling temp file and moves it over the target; Delete ignores I/O and access
 * errors.
 */
using System.Text.Json;

using AI_CRM.Core.Interfaces;

namespace AI_CRM.Services;

/// <summary>
/// Generic JSON-backed feature file inside AppData. Each feature persists one such file.
/// </summary>
internal sealed class AppDataJsonFile<T> where T : class
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly IAppDataPathProvider _appDataPath;
    private readonly string _fileName;
    /// <summary>
    /// One lock per instance covers Load, Save and Delete; two instances for the same file name do
    /// not share it.
    /// </summary>
    private readonly object _lock = new();

    public AppDataJsonFile(IAppDataPathProvider appDataPath, string fileName)
    {
        _appDataPath = appDataPath;
        _fileName = fileName;
    }

    /// <summary>
    /// The directory is asked for on every call rather than cached at construction.
    /// </summary>
    private string FilePath => Path.Combine(_appDataPath.GetAppDataDir(), _fileName);

    /// <summary>Reads the file. A missing or unreadable/corrupt file reads as the default
    /// value (null for reference types) rather than crashing.</summary>
    public T? Load()
    {
        lock (_lock)
        {
            var filePath = FilePath;
            if (!File.Exists(filePath))
                return null;

            try
            {
                // A file holding the JSON literal null also yields null, indistinguishable from a
                // missing file.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(filePath), JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>Writes the file atomically (write to *.tmp, then move over), so a crash mid-write
    /// cannot leave a truncated half-written file that breaks the next launch.</summary>
    public void Save(T value)
    {
        lock (_lock)
        {
            var filePath = FilePath;
            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(value, JsonOptions));
            // The temp file sits in the same directory, and overwrite lets it replace an existing
            // file.
            File.Move(tempPath, filePath, overwrite: true);
        }
    }

    public void Delete()
    {
        lock (_lock)
        {
            try
            {
                File.Delete(FilePath);
            }
            catch (IOException)
            {
                // already gone / locked — nothing to do
            }
            catch (UnauthorizedAccessException)
            {
                // ignore
            }
        }
    }
}
