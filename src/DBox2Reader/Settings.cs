/*
 * Holds the program's configuration as one shared, thread-synchronized settings object reached
 * through Default. Each property reads its value from the base class's indexer under its own name
 * and casts it to the property type. The two target-directory values are user-scoped and have
 * setters, while the rest are application-scoped and read-only from code.
 */
using System.Configuration;

namespace DBox2Reader
{
    /// <summary>
    /// Settings of DBox2Reader. The target directories are user settings (saved on exit in
    /// user.config), all others are application settings an admin changes in DBox2Reader.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that indexer access from several threads is
        /// serialized; every caller shares this one object.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string targetDirectoryCARD
        {
            get { return (string)this["targetDirectoryCARD"]; }
            // Assigning only changes the in-memory value; it reaches user.config when Save is
            // called on this object.
            set { this["targetDirectoryCARD"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string targetDirectoryTACHO
        {
            get { return (string)this["targetDirectoryTACHO"]; }
            set { this["targetDirectoryTACHO"] = value; }
        }

        // no separator in front: e.Drive already ends in one
        [ApplicationScopedSetting]
        [DefaultSettingValue("CARD")]
        public string subDirCARD
        {
            get { return (string)this["subDirCARD"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("TACHO")]
        public string subDirTACHO
        {
            get { return (string)this["subDirTACHO"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool overwriteOldData
        {
            // The "False" default text is converted to bool by the settings system when no
            // configured value overrides it.
            get { return (bool)this["overwriteOldData"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool deleteDBoxData
        {
            get { return (bool)this["deleteDBoxData"]; }
        }

        // registry key of the installer: HKEY_CURRENT_USER\Software\<manufacturer>\<appName>
        [ApplicationScopedSetting]
        [DefaultSettingValue("DBox2Manufacturer")]
        public string manufacturer
        {
            get { return (string)this["manufacturer"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("DBox2Reader")]
        public string appName
        {
            get { return (string)this["appName"]; }
        }
    }
}
