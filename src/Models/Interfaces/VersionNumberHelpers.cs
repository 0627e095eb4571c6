namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Converts between VersionNumber and its "major.minor.revision.build" text.
    /// </summary>
    public static class VersionNumberHelpers
    {
        /// <summary>
        /// Missing parts stay zero ("1.2" gives 1.2.0.0). Null, empty or unparsable text gives
        /// all zero, which callers read as "not installed" or "no minimum".
        /// </summary>
        public static VersionNumber FromString(string text)
        {
            var result = new VersionNumber();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            var parts = text.Trim().Split('.');
            var values = new uint[4];
            if (parts.Length > 4)
            {
                return result;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                if (!uint.TryParse(parts[i], out values[i]))
                {
                    return result;
                }
            }

            result.major = values[0];
            result.minor = values[1];
            result.revision = values[2];
            result.build = values[3];
            return result;
        }

        public static string ToString(VersionNumber version)
        {
            return $"{version.major}.{version.minor}.{version.revision}.{version.build}";
        }
    }
}
