/*
 * STAND-IN for the Easy Save 3 library (ES3) that the game saves with, which no registry serves.
 * Each save file is a JSON object of keys, kept in a real file at the path given (a relative path is
 * taken from the working folder).
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true, IgnoreReadOnlyProperties = true };

    private static JsonObject Read(string filePath) =>
        File.Exists(filePath) && JsonNode.Parse(File.ReadAllText(filePath)) is JsonObject o ? o : new JsonObject();

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject all = Read(filePath);
        all[key] = JsonSerializer.SerializeToNode(value, Options);
        File.WriteAllText(filePath, all.ToJsonString());
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        JsonObject all = Read(filePath);
        return all.TryGetPropertyValue(key, out JsonNode node) && node != null ? node.Deserialize<T>(Options) : defaultValue;
    }
}
