using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Util.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.ICSCommon.Dal.Tests
{
    /// <summary>
    /// Connects once, as a caller does, to the local stand-ins; each test uses its own device ids.
    /// </summary>
    public static class Db
    {
        public static void Init()
        {
            MongoCnn.PresetEnvironment("local");
            MongoCnn.Initialize();
        }

        public static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    public class ListLogger : IAppLogger
    {
        public List<string> Messages { get; } = new List<string>();
        public void Warning(string deviceId, string message) => Messages.Add(message);
        public void Error(string deviceId, string message, Exception exception) => Messages.Add(message);
    }
}
