/*
 * Exposes the app version and revision read once from build_info.json. The file is looked for
 * beside the app and then four folders up, with built-in values if neither exists. Loading happens
 * in the static initializer, so a parse error there surfaces as a TypeInitializationException on
 * every access.
 */
using System.IO;
using System.Text.Json;

namespace PersonalAV.Core;

/// <summary>Version details read from build_info.json.</summary>
public static class VersionInfo
{
    private static readonly JsonElement Data = Load();

    public static string Version =>
        Data.GetProperty("version").GetString() ?? "0.0.0";

    /// <summary>
    /// A missing or non-integer rev throws.
    /// </summary>
    public static int Rev => Data.GetProperty("rev").GetInt32();

    /// <summary>X.Y.Z only.</summary>
    public static string DisplayVersion => Version;

    /// <summary>Version label with revision, e.g. vX.Y.Z-revN.</summary>
    public static string InstallerLabel => $"v{Version}-rev{Rev}";

    private static JsonElement Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "build_info.json");
        // The four ".." segments climb from the base directory. For example, a/b/c/d/e/ resolves
        // to a/build_info.json.
        if (!File.Exists(path))
            path = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory,
                "..", "..", "..", "..",
                "build_info.json"));
        if (!File.Exists(path))
            return JsonDocument.Parse("{\"version\":\"1.0.0\",\"rev\":20}").RootElement;
        return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    }
}
