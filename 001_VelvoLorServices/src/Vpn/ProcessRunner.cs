using System.Diagnostics;
using System.IO;
namespace VelvoLor.Services.Vpn;

/// <summary>
/// Finds and runs the outside programs the VPN helpers drive. A start that is refused or fails
/// returns -2 with the reason as output; a run past its timeout is killed and returns -1.
/// </summary>
internal static class ProcessRunner
{
    /// <summary>The first PATH folder that holds exe, else the first known path that exists, else null.</summary>
    public static string? FindOnPathOrKnown(string exe, params string[] knownPaths)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim(), exe);
            if (File.Exists(candidate))
                return candidate;
        }

        return knownPaths.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Starts exe elevated through the "runas" verb, which exists only on Windows; there the UAC
    /// prompt may be declined (-2) and the output can't be captured. Elsewhere it starts as it is.
    /// </summary>
    public static Task<(int code, string output)> RunElevatedAsync(string exe, string args, int timeoutMs = 120_000)
    {
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" }
            : Capturing(exe, args);
        return RunAsync(psi, timeoutMs);
    }

    /// <summary>Runs exe and captures its stdout and stderr.</summary>
    public static Task<(int code, string output)> RunAsync(string exe, string args, int timeoutMs = 30_000) =>
        RunAsync(Capturing(exe, args), timeoutMs);

    private static ProcessStartInfo Capturing(string exe, string args) =>
        new(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

    private static async Task<(int code, string output)> RunAsync(ProcessStartInfo psi, int timeoutMs)
    {
        Process? proc;
        try
        {
            proc = Process.Start(psi);
        }
        catch (Exception ex)
        {
            // A declined UAC prompt or a missing file.
            return (-2, ex.Message);
        }

        if (proc == null)
            return (-2, $"{Path.GetFileName(psi.FileName)} did not start.");

        using (proc)
        {
            var stdout = psi.RedirectStandardOutput ? proc.StandardOutput.ReadToEndAsync() : Task.FromResult("");
            var stderr = psi.RedirectStandardError ? proc.StandardError.ReadToEndAsync() : Task.FromResult("");
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (-1, $"{Path.GetFileName(psi.FileName)} timed out.");
            }

            // A success answers with stdout; a failure's message is stderr when it has text.
            var (output, error) = (await stdout, await stderr);
            return (proc.ExitCode, (proc.ExitCode == 0 || string.IsNullOrWhiteSpace(error) ? output : error).Trim());
        }
    }
}
