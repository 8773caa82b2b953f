/*
 * Reports the running program's name and version from its entry assembly, and its environment from
 * AppConfigValues.
 */
using System.Reflection;

namespace Brimerel.ICSCommon.Util.Utility
{
    /// <summary>
    /// Name, version and environment of the running program.
    /// </summary>
    public class AppVersionInfo
    {
        public static AppVersionInfo Instance { get; } = new AppVersionInfo();

        /// <summary>
        /// Null when there is no entry assembly.
        /// </summary>
        public string ApplicationName => Assembly.GetEntryAssembly()?.GetName().Name;
        public string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        /// <summary>
        /// Read again on each access, so it follows later changes to the config.
        /// </summary>
        public string Environment => AppConfigValues.Instance.Environment;
    }
}
