using System.Reflection;
using System.Runtime.InteropServices;

// Plugin Metadata
// Contains metadata settings to create the mod, used in both your mod code and thunderstore manifest

// General Assembly Info
[assembly: AssemblyVersion(PluginInfo.Version)]

[assembly: ComVisible(false)]

[assembly: Guid("be0ad96a-7d39-40f3-8ff6-6bbe25783965")]

// Custom plugin info
public static class PluginInfo
{
    // Plugin Info (BepInExPlugin)
    public const string Guid = "Valtelix.SunMirror";

    public const string Name = "SunMirror";

    /// <summary>
    /// Also used as AssemblyVersion, so it must stay a purely numeric dotted version of up to four
    /// parts.
    /// </summary>
    public const string Version = "0.1.22";
}
