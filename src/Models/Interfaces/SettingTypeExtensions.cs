using System;

namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The CLR type each setting is stored as; the data model accepts only that exact type.
    /// </summary>
    public static class SettingTypeExtensions
    {
        /// <summary>
        /// ExpandedMode is a nullable bool: null means the provider has no expanded mode.
        /// </summary>
        public static Type GetCLRType(this GlobalSettingType type)
        {
            return type == GlobalSettingType.ExpandedMode ? typeof(bool?) : typeof(bool);
        }

        public static Type GetCLRType(this ApplicationSettingType type)
        {
            return type == ApplicationSettingType.DisplayName ? typeof(string) : typeof(bool);
        }
    }
}
