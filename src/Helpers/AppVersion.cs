using System;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// Formats the assembly version for human display. Extracted so it is testable without a
    /// windowing host and so the rule has one definition.
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// vMAJOR.MINOR.PATCH for a real release, or a plain label for dev builds.
        ///
        /// A plain dev build reports the bare SDK default 1.0.0.0, which would otherwise
        /// surface as a distracting version number. A null version, or any version up to
        /// 1.0 with no positive build number, is therefore "Development build".
        /// </summary>
        public static string Display(Version version)
        {
            if (version == null || (version.Major <= 1 && version.Minor == 0 && version.Build <= 0))
                return "Development build";
            return $"v{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }
}
