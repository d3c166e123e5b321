using Microsoft.Win32;

namespace VelvoLor.Services;

public static class StartupHelper
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void SetStartWithWindows(bool enabled)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            return;

        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        if (key == null)
            return;

        // The older "VelvoLor" entry is removed in both cases so only the "IronShield" value can
        // remain.
        key.DeleteValue("VelvoLor", throwOnMissingValue: false);
        if (enabled)
            key.SetValue(AppBranding.StartupValueName, $"\"{exe}\" --minimized");
        else
            key.DeleteValue(AppBranding.StartupValueName, throwOnMissingValue: false);
    }
}
