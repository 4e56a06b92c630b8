using System;
using System.Collections.Generic;
using System.Configuration;

namespace Desktop.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the default settings provider (user.config) and
    /// written by Save(). Lists and the window state have no default and read null until set.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// True until the settings of the previous version have been carried over by Upgrade().
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this["UpgradeRequired"]; }
            set { this["UpgradeRequired"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CompatibilityMode
        {
            get { return (bool)this["CompatibilityMode"]; }
            set { this["CompatibilityMode"] = value; }
        }

        /// <summary>
        /// When the last diagnostic report was sent; logging stays on for a while after it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("01/01/0001 00:00:00")]
        public DateTime DiagnosticTime
        {
            get { return (DateTime)this["DiagnosticTime"]; }
            set { this["DiagnosticTime"] = value; }
        }

        /// <summary>
        /// Words the user added to the spell-check dictionary.
        /// </summary>
        [UserScopedSetting]
        public List<string> DictionaryWords
        {
            get { return (List<string>)this["DictionaryWords"]; }
            set { this["DictionaryWords"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisableSpellcheck
        {
            get { return (bool)this["DisableSpellcheck"]; }
            set { this["DisableSpellcheck"] = value; }
        }

        /// <summary>
        /// Recent documents for the jump list, oldest first, each as "objectId,title".
        /// </summary>
        [UserScopedSetting]
        public List<string> Recent
        {
            get { return (List<string>)this["Recent"]; }
            set { this["Recent"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowConsole
        {
            get { return (bool)this["ShowConsole"]; }
            set { this["ShowConsole"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowDebugMenu
        {
            get { return (bool)this["ShowDebugMenu"]; }
            set { this["ShowDebugMenu"] = value; }
        }

        /// <summary>
        /// Set before a restart for an update, so the next start skips restoring windows once.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SilentRestart
        {
            get { return (bool)this["SilentRestart"]; }
            set { this["SilentRestart"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UseEmbeddedEditor
        {
            get { return (bool)this["UseEmbeddedEditor"]; }
            set { this["UseEmbeddedEditor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseLocalServer
        {
            get { return (bool)this["UseLocalServer"]; }
            set { this["UseLocalServer"] = value; }
        }

        /// <summary>
        /// The open windows saved at the last change, restored at the next start.
        /// </summary>
        [UserScopedSetting]
        public global::Desktop.WindowState WindowState
        {
            get { return (global::Desktop.WindowState)this["WindowState"]; }
            set { this["WindowState"] = value; }
        }
    }
}
