using BepInEx.Configuration;

namespace FentetorCore
{
    /// <summary>
    /// A module's own settings file, &lt;config folder&gt;/&lt;module guid&gt;.cfg.
    /// </summary>
    public class ModuleConfig : ConfigFile
    {
        public ModuleConfig(string path) : base(path, false) { }
    }

    /// <summary>
    /// Read by configuration managers. IsAdminOnly marks a setting the host sets for everyone.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
