using System;
using System.Reflection;

namespace BraveLix
{
    /// <summary>
    /// The running version, in the three parts of ReleaseHistory's entries.
    /// </summary>
    internal static class Updater
    {
        public static readonly Version Current = Trim(Assembly.GetExecutingAssembly().GetName().Version);
        public static readonly string CurrentText = Current.ToString(3);

        /// <summary>
        /// new Version("1.31.1") differs from 1.31.1.0, so the fourth part is dropped.
        /// </summary>
        private static Version Trim(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }
    }
}
