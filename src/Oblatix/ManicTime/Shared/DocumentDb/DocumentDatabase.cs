using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Keeps each document as a JSON file named by its id in the folder of its collection; the file's
/// last write time is the document's UpdatedUtcTime.
/// </summary>
public class DocumentDatabase
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _directory;

    public DocumentDatabase(string directory)
    {
        _directory = directory;
    }

    public Task<IEnumerable<DocumentMetadata>> GetMetadataAsync(string collectionName, DocumentQuery query)
    {
        return Task.FromResult(GetFiles(collectionName)
            .Select(a => new DocumentMetadata(Path.GetFileNameWithoutExtension(a), File.GetLastWriteTimeUtc(a))));
    }

    public Task<T[]> GetAllAsync<T>(string collectionName)
    {
        return Task.FromResult(GetFiles(collectionName).Select(Read<T>).ToArray());
    }

    public Task<T?> GetAsync<T>(string collectionName, string id)
    {
        var path = GetPath(collectionName, id);
        return Task.FromResult(File.Exists(path) ? Read<T>(path) : default);
    }

    public Task SaveAsync<T>(string collectionName, string id, T document)
    {
        var path = GetPath(collectionName, id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the document first, so a reader never sees half a file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporaryPath, path, true);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string collectionName, string id)
    {
        File.Delete(GetPath(collectionName, id));
        return Task.CompletedTask;
    }

    public Task DeleteAllAsync<T>(string collectionName, Func<T, bool> predicate)
    {
        foreach (var file in GetFiles(collectionName).Where(a => predicate(Read<T>(a))))
        {
            File.Delete(file);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the documents whose "userId" is the given one, or all of them when none is given.
    /// </summary>
    public Task DeleteAllOfUserAsync(string collectionName, int? userId) => DeleteAllAsync<JsonElement>(collectionName,
        a => userId == null || (a.TryGetProperty("userId", out var id) && id.GetInt32() == userId));

    private IEnumerable<string> GetFiles(string collectionName)
    {
        var directory = Path.Combine(_directory, collectionName);
        return Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
    }

    private string GetPath(string collectionName, string id) => Path.Combine(_directory, collectionName, id + ".json");

    private static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)!;
}
