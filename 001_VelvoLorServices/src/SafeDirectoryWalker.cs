/*
 * Lazily yields file paths under a root. It walks depth-first with an explicit stack and swallows
 * access and IO errors per directory, so one locked folder does not end the walk. Paths containing
 * a listed fragment are skipped at both directory and file level. Legacy profile folder names are
 * skipped by name, and reparse points are not followed. A directory's files are yielded before its
 * subdirectories are listed.
 */
using System.IO;

namespace VelvoLor.Services;

/// <summary>Enumerate files without aborting on protected/locked directories.</summary>
internal static class SafeDirectoryWalker
{
    /// <summary>
    /// Matched case-insensitively against the last path segment only. Several of these are
    /// compatibility junctions inside Windows user profiles.
    /// </summary>
    private static readonly HashSet<string> SkipDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Application Data",
        "Local Settings",
        "My Documents",
        "Cookies",
        "NetHood",
        "PrintHood",
        "Recent",
        "SendTo",
        "Templates",
        "System Volume Information",
        "$Recycle.Bin",
        "Recovery",
    };

    /// <summary>Skip noisy OS and app binaries during root scans (drive/Desktop/Downloads/nested folders).</summary>
    private static readonly string[] SkipPathContains =
    [
        @"\Windows\WinSxS\",
        @"\Windows\System32\",
        @"\Windows\SysWOW64\",
        @"\Windows\servicing\",
        @"\Windows\Installer\",
        @"\Windows\SoftwareDistribution\",
        @"\Windows\WinRE\",
        @"\ProgramData\Microsoft\Windows Defender\",
        @"\VelvoLor\",
        @"\IronShield\",
        @"\Quarantine\",
        @"\node_modules\",
        @"\.git\",
    ];

    public static IEnumerable<string> EnumerateFiles(string? root, string pattern = "*")
    {
        // A null, blank or missing root yields nothing rather than throwing.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            yield break;

        var pending = new Stack<string>();
        // The full path lets fragment matching work for relative roots. Fragments end in a
        // separator, so a root of C:\Windows\System32 itself passes the directory check, yet each
        // of its files, such as C:\Windows\System32\x.dll, is dropped at the file check.
        pending.Push(Path.GetFullPath(root));

        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            if (ShouldSkipPath(dir))
                continue;

            foreach (var file in EnumerateFilesInDirectory(dir, pattern))
                yield return file;

            // Stack order means the last subdirectory listed is visited first.
            foreach (var subDir in EnumerateSubdirectories(dir))
                pending.Push(subDir);
        }
    }

    private static IEnumerable<string> EnumerateFilesInDirectory(string dir, string pattern)
    {
        string[] files;
        try
        {
            // IgnoreInaccessible skips unreadable entries. The catches cover a directory that
            // vanished or cannot be opened at all, which yields no files.
            files = Directory.GetFiles(dir, pattern, new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            });
        }
        catch (UnauthorizedAccessException) { yield break; }
        catch (DirectoryNotFoundException) { yield break; }
        catch (PathTooLongException) { yield break; }
        catch (IOException) { yield break; }

        foreach (var file in files)
        {
            if (!ShouldSkipPath(file))
                yield return file;
        }
    }

    private static IEnumerable<string> EnumerateSubdirectories(string dir)
    {
        string[] subDirs;
        try
        {
            subDirs = Directory.GetDirectories(dir, "*", new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            });
        }
        catch (UnauthorizedAccessException) { yield break; }
        catch (DirectoryNotFoundException) { yield break; }
        catch (PathTooLongException) { yield break; }
        catch (IOException) { yield break; }

        foreach (var subDir in subDirs)
        {
            var name = Path.GetFileName(subDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (SkipDirectoryNames.Contains(name) || ShouldSkipPath(subDir))
                continue;

            // Skip junctions/symlinks to avoid cycles and protected targets
            try
            {
                // A directory whose attributes cannot be read is skipped as well.
                var attrs = File.GetAttributes(subDir);
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                    continue;
            }
            catch { continue; }

            yield return subDir;
        }
    }

    private static bool ShouldSkipPath(string path)
    {
        foreach (var fragment in SkipPathContains)
        {
            // This is a substring test, so a fragment such as "\.git\" matches at any depth, e.g.
            // D:\src\repo\.git\objects.
            if (path.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
