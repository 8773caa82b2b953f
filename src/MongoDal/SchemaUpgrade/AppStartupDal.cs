/*
 * Manages the app startup record, with every call using a match-all filter so that each one acts
 * on the first document found. Initialize inserts a record at schema version 0 with a UTC
 * timestamp. The two update methods set their own field and refresh Lastupdated, and they change
 * nothing when no record exists yet.
 */
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Util.Utility;

namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public class AppStartupDal : IAppStartupDal
    {
        public static long ExpectedDbSchema = 20;
        
        public AppStartup Get()
        {
            return MongoCnn.AppStartupCollection.Find(m => true).FirstOrDefault();
        }

        public AppStartup Initialize()
        {
            var m = new AppStartup
            {
                AppName = AppVersionInfo.Instance.ApplicationName,
                AppVersion = AppVersionInfo.Instance.CurrentVersion,
                Environment = AppVersionInfo.Instance.Environment,
                DbSchemaVersion = 0,
                Lastupdated = System.DateTime.UtcNow
            };

            MongoCnn.AppStartupCollection.InsertOne(m);
            return m;
        }

        public void UpdateDbSchemaVersion(int schemaVersion)
        {
            var updateDef = Builders<AppStartup>
                .Update.Set(m => m.DbSchemaVersion, schemaVersion)
                .Set(m => m.Lastupdated, System.DateTime.UtcNow);
            // FindOneAndUpdate returns a document, but that result is discarded, so this call
            // behaves the same as UpdateOne.
            MongoCnn.AppStartupCollection.FindOneAndUpdate(m => true, updateDef);
        }

        public void UpdateAppVersion(string appVersion)
        {
            var updateDef = Builders<AppStartup>
                .Update.Set(m => m.AppVersion, appVersion)
                .Set(m => m.Lastupdated, System.DateTime.UtcNow);
            MongoCnn.AppStartupCollection.UpdateOne(m => true, updateDef);
        }
    }
}
