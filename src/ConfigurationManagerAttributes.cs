using System;
using BepInEx.Configuration;

namespace AutoMapPins
{
    /// <summary>
    /// Tags the Configuration Manager reads from a setting's description.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// These fields are left null unless a value is set.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
        public bool? HideDefaultButton;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
