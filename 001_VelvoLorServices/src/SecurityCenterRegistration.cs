using Microsoft.Win32;

namespace VelvoLor.Services;

/// <summary>Best-effort Windows Security Center registration (requires elevation).</summary>
public static class SecurityCenterRegistration
{
    private static readonly Guid ProductGuid = new("8F4E2A91-6C3D-4B17-9E05-1A2B3C4D5E6F");

    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return;
            // Writing under HKLM needs elevation; without it the exception is swallowed and
            // nothing is registered.
            using var key = Registry.LocalMachine.CreateSubKey(
                $@"SOFTWARE\Microsoft\Security Center\Provider\Av\{ProductGuid:B}");
            key.SetValue("DisplayName", "IronShield");
            key.SetValue("PathToSignedProductExe", exe);
            // ProductState is written as a DWORD with a fixed value.
            key.SetValue("ProductState", 0x10, RegistryValueKind.DWord);
        }
        catch { }
    }

    public static void Unregister()
    {
        try
        {
            // Passing false means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(
                $@"SOFTWARE\Microsoft\Security Center\Provider\Av\{ProductGuid:B}", false);
        }
        catch { }
    }
}
