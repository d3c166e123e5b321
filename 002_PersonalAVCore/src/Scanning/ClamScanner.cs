/*
 * Scans single files by running clamscan and mapping its exit code to a verdict. The executable
 * path is fixed when the object is built, either from the argument or from ResolveClamScanPath,
 * which ClamDatabaseInfo also uses. Resolution checks PATH first, then fixed install folders under
 * Program Files, then a recursive Program Files search.
 */
using System.Diagnostics;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Scanning;

/// <summary>Shells to clamscan when ClamAV is installed.</summary>
public sealed class ClamScanner
{
    /// <summary>
    /// A null or blank path means ClamAV is unavailable, and ScanFile returns Skipped without
    /// starting a process.
    /// </summary>
    private readonly string? _clamScanPath;

    public ClamScanner(string? clamScanPath = null)
    {
        // An explicit path is used without an existence check. An empty string is kept as is,
        // because ?? replaces only null, and it leaves Available false.
        _clamScanPath = clamScanPath ?? ResolveClamScanPath();
    }

    public bool Available => !string.IsNullOrWhiteSpace(_clamScanPath);

    /// <summary>Full path to clamscan, or null if ClamAV is not installed.</summary>
    public string? ExecutablePath => _clamScanPath;

    public LocalScanResult ScanFile(string path)
    {
        if (string.IsNullOrWhiteSpace(_clamScanPath))
            return new LocalScanResult(path, Verdict.Skipped, null, "clamscan not found on PATH");

        var psi = new ProcessStartInfo
        {
            FileName = _clamScanPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // --no-summary drops clamscan's closing summary block, so the output holds only the
        // per-file lines. ArgumentList passes the path as one argument, so spaces in it need no
        // quoting.
        psi.ArgumentList.Add("--no-summary");
        psi.ArgumentList.Add(path);

        using var proc = Process.Start(psi)!;
        // Stdout and stderr are joined so the message also carries clamscan's diagnostics.
        // Stderr is read alongside stdout, so a full stderr pipe can't stall clamscan.
        var stderr = proc.StandardError.ReadToEndAsync();
        var output = proc.StandardOutput.ReadToEnd() + stderr.GetAwaiter().GetResult();
        // The wait comes after both streams are drained, so ExitCode is read only after clamscan
        // has exited.
        proc.WaitForExit();

        // clamscan exits with 0 for no virus and 1 for a virus found. Any other code, including
        // its error code 2, maps to Error. On a detection the trimmed output fills both the third
        // and fourth arguments.
        return proc.ExitCode switch
        {
            0 => new LocalScanResult(path, Verdict.Clean, null, "ClamAV clean"),
            1 => new LocalScanResult(path, Verdict.Malicious, output.Trim(), output.Trim()),
            _ => new LocalScanResult(path, Verdict.Error, null, output.Trim())
        };
    }

    /// <summary>
    /// The first match wins. Nothing is cached, so every call repeats the search, including the
    /// possibly slow recursive walk of both Program Files roots when the earlier checks miss.
    /// </summary>
    internal static string? ResolveClamScanPath()
    {
        foreach (var exe in new[] { "clamscan.exe", "clamscan" })
        {
            var onPath = FindOnPath(exe);
            if (onPath != null)
                return onPath;
        }

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var candidate in new[]
                 {
                     Path.Combine(pf, "ClamAV", "clamscan.exe"),
                     Path.Combine(pf, "Cisco", "ClamAV", "clamscan.exe"),
                     Path.Combine(pf86, "ClamAV", "clamscan.exe"),
                     Path.Combine(pf86, "Cisco", "ClamAV", "clamscan.exe")
                 })
        {
            if (File.Exists(candidate))
                return candidate;
        }

        foreach (var root in new[] { pf, pf86 })
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;
            try
            {
                // A clamscan.exe counts only if its full path contains "ClamAV". An exception
                // during the walk abandons that root and moves on.
                foreach (var exe in Directory.EnumerateFiles(root, "clamscan.exe", SearchOption.AllDirectories))
                {
                    if (exe.Contains("ClamAV", StringComparison.OrdinalIgnoreCase))
                        return exe;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private static string? FindOnPath(string exe)
    {
        foreach (var dir in PathDirectories())
        {
            if (string.IsNullOrWhiteSpace(dir))
                continue;
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Yields PATH entries from the process, machine and user environment in that order, without
    /// removing duplicates. On non-Windows systems the machine and user values are null and are
    /// skipped.
    /// </summary>
    private static IEnumerable<string> PathDirectories()
    {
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
