/*
 * Reports whether ClamAV definition files exist and how recent they are, and runs freshclam to
 * refresh them. Both the file search and the freshclam search begin from the folder that
 * ClamScanner.ResolveClamScanPath finds for clamscan. The file search also looks in a database
 * subfolder there and in the ClamAV folders under common application data. UpdateDefinitionsAsync
 * runs freshclam with --stdout and reports success by exit code, or the error text on failure.
 */
using System.Diagnostics;

namespace PersonalAV.Core.Scanning;

/// <summary>
/// Found is also true when no definition files exist but clamscan is installed. In that case only a
/// null LastUpdated shows that no definitions were found.
/// </summary>
public sealed record ClamDatabaseStatus(
    bool Found,
    DateTime? LastUpdated,
    string Summary);

/// <summary>ClamAV virus database paths, age, and definition updates via freshclam.</summary>
public static class ClamDatabaseInfo
{
    /// <summary>
    /// Both the .cvd and .cld form of each database are probed. The same name found in several
    /// directories is counted once per directory.
    /// </summary>
    private static readonly string[] DatabaseFileNames =
    {
        "main.cvd",
        "main.cld",
        "daily.cvd",
        "daily.cld",
        "bytecode.cvd",
        "bytecode.cld"
    };

    public static ClamDatabaseStatus GetStatus()
    {
        var files = FindDatabaseFiles();
        if (files.Count == 0)
        {
            // With no files, Found reflects only whether clamscan resolves. This lets the caller
            // tell an install without definitions apart from no install at all.
            var clamInstalled = ClamScanner.ResolveClamScanPath() != null;
            return new ClamDatabaseStatus(
                Found: clamInstalled,
                LastUpdated: null,
                Summary: "Definition files not found — run Update definitions.");
        }

        // The newest local write time across all matches is used. For example, a month-old
        // main.cvd and a daily.cld written today give today's time. The count in the summary
        // includes duplicate matches from different directories.
        var newest = files.Max(f => File.GetLastWriteTime(f));
        return new ClamDatabaseStatus(
            Found: true,
            LastUpdated: newest,
            Summary: $"Definitions updated {newest:g} ({files.Count} files)");
    }

    /// <summary>
    /// Probes each directory for freshclam.exe and then freshclam, and returns the first match. The
    /// clamscan folder comes first, then ClamAV folders under Program Files, then PATH. Because the
    /// sequence is lazy, the recursive Program Files scan runs only once the clamscan folder has
    /// missed.
    /// </summary>
    public static string? ResolveFreshclamPath()
    {
        var clamScan = ClamScanner.ResolveClamScanPath();
        foreach (var dir in PathDirectories(clamScan != null ? Path.GetDirectoryName(clamScan) : null))
        {
            foreach (var exe in new[] { "freshclam.exe", "freshclam" })
            {
                var candidate = Path.Combine(dir, exe);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    public static async Task<(bool Ok, string Message)> UpdateDefinitionsAsync(CancellationToken ct = default)
    {
        var freshclam = ResolveFreshclamPath();
        if (freshclam == null)
            return (false, "freshclam not found — install ClamAV or update definitions manually.");

        var psi = new ProcessStartInfo
        {
            FileName = freshclam,
            Arguments = "--stdout",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi)!;

        // Cancelling ct throws OperationCanceledException out of these awaits.
        var output = await proc.StandardOutput.ReadToEndAsync(ct);
        var err = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        if (proc.ExitCode == 0)
            return (true, "Virus definitions updated.");

        // Stderr text is preferred for the failure message, then stdout, then a generic message
        // when both are blank.
        var detail = string.IsNullOrWhiteSpace(err) ? output.Trim() : err.Trim();
        return (false, string.IsNullOrWhiteSpace(detail) ? "Update failed." : detail);
    }

    private static List<string> FindDatabaseFiles()
    {
        var found = new List<string>();
        foreach (var dir in DatabaseDirectories())
        {
            if (!Directory.Exists(dir))
                continue;
            foreach (var name in DatabaseFileNames)
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                    found.Add(candidate);
            }
        }

        return found;
    }

    /// <summary>
    /// The case-insensitive set drops a directory added twice with different casing. Every
    /// directory is searched, so the order of the set doesn't affect the result.
    /// </summary>
    private static IEnumerable<string> DatabaseDirectories()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clamScan = ClamScanner.ResolveClamScanPath();
        var progDir = clamScan != null ? Path.GetDirectoryName(clamScan) : null;

        // Null or blank input is ignored, so an unresolved clamscan adds no directories of its
        // own.
        void add(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return;
            seen.Add(dir);
        }

        add(progDir);
        if (progDir != null)
            add(Path.Combine(progDir, "database"));

        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        add(Path.Combine(data, "ClamAV", "database"));
        add(Path.Combine(data, "ClamAV"));

        foreach (var dir in seen)
            yield return dir;
    }

    /// <summary>
    /// Yields the extra directory first, then freshclam.exe folders found under Program Files, then
    /// PATH from the process, machine and user environment. Duplicates are not removed, so a folder
    /// can be probed more than once. On non-Windows systems the machine and user targets return
    /// null and are skipped.
    /// </summary>
    private static IEnumerable<string> PathDirectories(string? extra)
    {
        if (!string.IsNullOrWhiteSpace(extra))
            yield return extra;

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var guessed = new List<string>();
        foreach (var root in new[] { pf, pf86 })
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;
            // An exception during the recursive walk, such as access being denied to a subfolder,
            // ends the scan of that root. The folders already collected are kept.
            try
            {
                foreach (var exe in Directory.EnumerateFiles(root, "freshclam.exe", SearchOption.AllDirectories))
                {
                    // The full path must contain "ClamAV" somewhere, compared case-insensitively.
                    if (!exe.Contains("ClamAV", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var d = Path.GetDirectoryName(exe);
                    if (!string.IsNullOrWhiteSpace(d))
                        guessed.Add(d);
                }
            }
            catch
            {
            }
        }

        foreach (var g in guessed)
            yield return g;

        foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
        {
            var path = Environment.GetEnvironmentVariable("PATH", target);
            if (string.IsNullOrWhiteSpace(path))
                continue;
            foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                yield return part.Trim();
        }
    }
}
