/*
 * Loads API keys from a JSON file under the user's profile folder, and returns an empty dictionary
 * when that file does not exist.
 */
using System.Text.Json;

namespace PersonalAV.Core.Config;

public static class ApiKeyStore
{
    public static string FilePath => ConfigFilePath;

    private static string ConfigFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".personal_av", "api_keys.json");

    public static IReadOnlyDictionary<string, string> Load()
    {
        if (!File.Exists(ConfigFilePath))
            return new Dictionary<string, string>();
        var json = File.ReadAllText(ConfigFilePath);
        // JSON null deserializes to null, and the ?? turns that into an empty map.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
    }
}
