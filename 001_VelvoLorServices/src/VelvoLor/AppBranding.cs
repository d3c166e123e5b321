namespace VelvoLor;

/// <summary>
/// Central product identity for IronShield. Change these values to rebrand the app
/// (name, company, support email) without hunting through the whole codebase.
/// </summary>
public static class AppBranding
{
    /// <summary>Product family shown on first-launch / welcome screens and Settings → About.</summary>
    public const string ProductName = "IronShield";

    /// <summary>Short name for titles and tray tooltips when space is limited.</summary>
    public const string ShortName = "IronShield";

    /// <summary>Parent company / brand.</summary>
    public const string CompanyName = "Fabrikam Works";

    /// <summary>Short line under the product name in the UI.</summary>
    public const string FamilyTagline = "A Fabrikam Works product";

    /// <summary>Support / contact email shown in Settings → About.</summary>
    public const string SupportEmail = "support@fabrikam.example";

    /// <summary>Public website URL shown in Settings → About.</summary>
    public const string WebsiteUrl = "https://fabrikam.example";

    /// <summary>Copyright line shown in the Settings window footer.</summary>
    public const string Copyright = "Copyright © 2026 Fabrikam Works. All rights reserved.";

    /// <summary>Message-box titles and window chrome.</summary>
    public const string ErrorTitle = "IronShield — Error";
    public const string FatalTitle = "IronShield — Fatal Error";

    // The constants below are names already stored on the machine: the data folder, the Run
    // registry value and the single-instance mutex. Changing them leaves existing data, autostart
    // entries and running instances under the old names. LegacyAppDataFolder has to keep its value
    // for the one-time migration to locate older data.

    /// <summary>Legacy LocalAppData folder of older builds — used for one-time migration on upgrade.</summary>
    public const string LegacyAppDataFolder = "VelvoLor";

    /// <summary>Installed folder name under %LocalAppData% (no spaces in path).</summary>
    public const string AppDataFolder = "IronShield";

    /// <summary>Published EXE name — must end in .exe for shortcuts and installers.</summary>
    public const string ExeFileName = "IronShield.exe";

    /// <summary>Name used for HKCU Run registry value.</summary>
    public const string StartupValueName = "IronShield";

    /// <summary>Mutex name for single-instance enforcement.</summary>
    public const string SingleInstanceMutex = "IronShield_SingleInstance";
}
