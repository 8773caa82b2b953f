/*
 * Holds the app startup record: the application name, version, environment, the database schema
 * version reached, and when it last changed.
 */
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    [SerializedToDb]
    public class AppStartup
    {
        public string Id { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string Environment { get; set; }
        public int DbSchemaVersion { get; set; }
        public System.DateTime Lastupdated { get; set; }
    }
}
