// Stand-in for the ES3 save library: one "<save>.es3" file per save name, one "key=json" line per key.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public static class ES3
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };

    public static bool KeyExists(string key, string filePath)
    {
        return Read(filePath).ContainsKey(key);
    }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out string json))
            throw new KeyNotFoundException($"Key \"{key}\" was not found in save \"{filePath}\"");
        return JsonSerializer.Deserialize<T>(json, Json);
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.Serialize(value, Json);
        File.WriteAllLines(PathOf(filePath), keys.Select(k => k.Key + "=" + k.Value));
    }

    static string PathOf(string filePath)
    {
        // Appends .es3 to the given name, whereas ES3 itself uses the path exactly as given.
        return filePath + ".es3";
    }

    static Dictionary<string, string> Read(string filePath)
    {
        var keys = new Dictionary<string, string>();
        if (!File.Exists(PathOf(filePath)))
            return keys;
        foreach (string line in File.ReadAllLines(PathOf(filePath)))
        {
            // Keys never hold '=', so the first one ends the key.
            int eq = line.IndexOf('=');
            keys[line[..eq]] = line[(eq + 1)..];
        }
        return keys;
    }
}
