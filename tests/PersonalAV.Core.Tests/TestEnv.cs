namespace PersonalAV.Core.Tests;

/// <summary>Tests that change environment variables: one at a time, never beside the others.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Environment";
}

/// <summary>
/// Puts a folder first on PATH (stubs/clamav by default) and HOME in a temp folder for one test,
/// with any other variable a test sets, and restores them all afterwards.
/// </summary>
public sealed class TestEnv : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TestEnv(string? firstOnPath = null, bool keepPath = true)
    {
        var first = firstOnPath ?? Path.Combine(RepoRoot, "stubs", "clamav");
        Set("PATH", keepPath ? first + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") : first);
        Set("HOME", Home);
    }

    public static string RepoRoot { get; } = FindRepoRoot();

    public string Home { get; } = Directory.CreateTempSubdirectory("pav-home").FullName;

    /// <summary>Sets an environment variable until Dispose puts the old value back.</summary>
    public void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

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
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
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
