namespace PersonalAV.Core.Tests;

/// <summary>Tests that change PATH, HOME or FRESHCLAM_MIRROR: one at a time, never beside the others.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment";
}

/// <summary>
/// Puts a folder first on PATH (stubs/clamav by default) and HOME in a temp folder for one test,
/// and restores both afterwards.
/// </summary>
public sealed class TestEnv : IDisposable
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public TestEnv(string? firstOnPath = null, bool keepPath = true)
    {
        var first = firstOnPath ?? Path.Combine(RepoRoot, "stubs", "clamav");
        Environment.SetEnvironmentVariable("PATH", keepPath ? first + Path.PathSeparator + _path : first);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public static string RepoRoot { get; } = FindRepoRoot();

    public string Home { get; } = Directory.CreateTempSubdirectory("pav-home").FullName;

    /// <summary>A file in the temp HOME with the given text.</summary>
    public string WriteFile(string name, string text)
    {
        var path = Path.Combine(Home, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("FRESHCLAM_MIRROR", null);
        Directory.Delete(Home, recursive: true);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
