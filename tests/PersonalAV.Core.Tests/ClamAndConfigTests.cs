using PersonalAV.Core.Config;
using PersonalAV.Core.Scanning;

namespace PersonalAV.Core.Tests;

/// <summary>Definition status and updates through stubs/clamav, and the key file under HOME.</summary>
[Collection(EnvironmentCollection.Name)]
public sealed class ClamAndConfigTests
{
    [Fact]
    public async Task DefinitionsAreMissingUntilAnUpdateFromTheMirrorBringsThem()
    {
        // freshclam writes beside itself, so it runs on a copy of stubs/clamav.
        var clamDir = Directory.CreateTempSubdirectory("pav-clam").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(TestEnv.RepoRoot, "stubs", "clamav"), "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(clamDir, Path.GetRelativePath(Path.Combine(TestEnv.RepoRoot, "stubs", "clamav"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
        using var env = new TestEnv(clamDir);

        var before = ClamDatabaseInfo.GetStatus();
        Assert.Equal((true, (DateTime?)null), (before.Found, before.LastUpdated));

        var (failed, message) = await ClamDatabaseInfo.UpdateDefinitionsAsync();
        Assert.False(failed);
        Assert.Contains("mirror", message);

        var mirror = env.WriteFile("mirror/daily.cvd", "definitions");
        env.Set("FRESHCLAM_MIRROR", Path.GetDirectoryName(mirror));
        Assert.True((await ClamDatabaseInfo.UpdateDefinitionsAsync()).Ok);

        var after = ClamDatabaseInfo.GetStatus();
        Assert.NotNull(after.LastUpdated);
        Assert.EndsWith("(1 files)", after.Summary);
        Directory.Delete(clamDir, recursive: true);
    }

    [Fact]
    public void ApiKeysAreReadFromTheKeyFileUnderHome()
    {
        using var env = new TestEnv();
        Assert.Empty(ApiKeyStore.Load());

        env.WriteFile(".personal_av/api_keys.json", """{"otx":"k1","urlhaus":""}""");

        Assert.Equal("k1", ApiKeyStore.Load()["otx"]);
    }
}
