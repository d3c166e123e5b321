using System.IO;
using System.Text.Json;

namespace VelvoLor.Services;

/// <summary>Where a quarantined file came from, why and when; kept beside the file as JSON.</summary>
public sealed record QuarantineRecord(string OriginalPath, string Detail, DateTime QuarantinedAt);

/// <summary>Moves detected files into the Quarantine folder under the app-data folder.</summary>
public sealed class QuarantineService
{
    public static string QuarantineDirectory => Path.Combine(AppSettings.AppDataDirectory, "Quarantine");

    /// <summary>
    /// Moves the file under a name that can't be run ("{id}.quarantine") and writes its record as
    /// "{id}.json". A failed move throws, and nothing is recorded.
    /// </summary>
    public void QuarantineFile(string path, string detail)
    {
        Directory.CreateDirectory(QuarantineDirectory);
        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}";
        var fullPath = Path.GetFullPath(path);
        File.Move(fullPath, Path.Combine(QuarantineDirectory, id + ".quarantine"));
        var record = new QuarantineRecord(fullPath, detail, DateTime.Now);
        File.WriteAllText(Path.Combine(QuarantineDirectory, id + ".json"),
            JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
    }
}
