/*
 * Loads one environment's settings from a JSON file under Settings beside the running app and
 * keeps them in a single shared instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Brimerel.ICSCommon.Util.Utility
{
    /// <summary>
    /// Settings of one environment, read from Settings/{environment}.json beside the library.
    /// </summary>
    public class AppConfigValues
    {
        public static AppConfigValues Instance { get; } = new AppConfigValues();

        public string Environment { get; private set; }
        /// <summary>
        /// Connection string with {0} where the password goes.
        /// </summary>
        public string MongoCnn { get; set; }
        public string MongoDbPass { get; set; }
        public string MongoDb { get; set; }
        public string LogbookImagesBucket { get; set; }

        public void SetAppConfigValues(string environment)
        {
            // Example: environment "local" reads Settings/local.json under
            // AppContext.BaseDirectory. If the file is missing, File.ReadAllText throws before any
            // field is assigned, so the current values stay as they were.
            var path = Path.Combine(AppContext.BaseDirectory, "Settings", environment + ".json");
            // The file is read into a throwaway instance and copied field by field, so Instance
            // stays the one shared object. Environment comes from the argument, not from the file.
            var values = JsonSerializer.Deserialize<AppConfigValues>(File.ReadAllText(path));
            Environment = environment;
            MongoCnn = values.MongoCnn;
            MongoDbPass = values.MongoDbPass;
            MongoDb = values.MongoDb;
            LogbookImagesBucket = values.LogbookImagesBucket;
        }
    }
}
