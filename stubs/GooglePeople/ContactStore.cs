/*
 * The People API stand-in's store: store.json in one folder holds the signed-in user's profile
 * ("me"), the contacts ("people") and the contact groups ("contactGroups"); uploaded photos lie in
 * photos/ beside it. The folder is the AICRM_GOOGLE_PEOPLE_STORE environment variable, else
 * <ApplicationData>/AI-CRM/google-people. Each request reads the file afresh, and a request that
 * changes something writes it back whole, so what a sync did can be read back from the file.
 */
using System.Net;
using System.Security.Cryptography;
using Google.Apis.PeopleService.v1.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.PeopleService.v1;

internal sealed class ContactStore
{
    /// <summary>Name of the environment variable that points the store at another folder.</summary>
    internal const string FolderVariable = "AICRM_GOOGLE_PEOPLE_STORE";

    private static readonly object Gate = new();
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(
        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });

    private ContactStore(string folder) => Folder = folder;

    internal string Folder { get; }

    internal static ContactStore FromEnvironment() => new(
        Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AI-CRM", "google-people"));

    /// <summary>Runs work on the current contents; with save, writes them back when work returns.</summary>
    internal T Use<T>(Func<StoreFile, T> work, bool save)
    {
        lock (Gate)
        {
            var path = Path.Combine(Folder, "store.json");
            var file = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)).ToObject<StoreFile>(Serializer)! : new StoreFile();
            var result = work(file);
            if (save)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(path, JObject.FromObject(file, Serializer).ToString());
            }
            return result;
        }
    }

    /// <summary>Writes a contact's photo as photos/&lt;id&gt;.jpg and returns its file URL.</summary>
    internal string SavePhoto(string resourceName, byte[] bytes)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Folder, "photos")).FullName;
        var path = Path.Combine(folder, resourceName[(resourceName.IndexOf('/') + 1)..] + ".jpg");
        File.WriteAllBytes(path, bytes);
        return new Uri(path).AbsoluteUri;
    }

    internal static string NewETag() => "%" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));

    /// <summary>A copy holding resourceName, etag and the comma-separated fields (all when fields is empty).</summary>
    internal static T Project<T>(T value, string? fields)
    {
        var json = JObject.FromObject(value!, Serializer);
        if (!string.IsNullOrEmpty(fields))
        {
            var keep = SplitFields(fields);
            foreach (var property in json.Properties().ToList())
                if (property.Name is not ("resourceName" or "etag") && !keep.Contains(property.Name)) property.Remove();
        }
        return json.ToObject<T>(Serializer)!;
    }

    /// <summary>The stored value with the masked fields taken from body (a field absent from body is cleared).</summary>
    internal static T Merge<T>(T stored, T body, string? fields)
    {
        var target = JObject.FromObject(stored!, Serializer);
        var source = JObject.FromObject(body!, Serializer);
        foreach (var field in SplitFields(fields))
        {
            if (source[field] is { } value) target[field] = value;
            else target.Remove(field);
        }
        return target.ToObject<T>(Serializer)!;
    }

    private static HashSet<string> SplitFields(string? fields) =>
        (fields ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
}

/// <summary>The contents of store.json.</summary>
internal sealed class StoreFile
{
    [JsonProperty("me")] public Person? Me { get; set; }
    [JsonProperty("people")] public List<Person> People { get; set; } = [];
    [JsonProperty("contactGroups")] public List<ContactGroup> ContactGroups { get; set; } = [];

    /// <summary>The stored contact, or a 404 as the People API answers for an unknown name.</summary>
    internal Person Find(string resourceName) =>
        People.FirstOrDefault(p => p.ResourceName == resourceName)
        ?? throw PeopleServiceService.Error(HttpStatusCode.NotFound, $"Requested entity was not found: {resourceName}");
}
