/*
 * Stores one AppDbSchemaHistory document per schema version and reads back the highest version
 * recorded.
 */
using MongoDB.Driver;
using System;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Metadata;
using Brimerel.ICSCommon.Util.Utility;

namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    [SerializedToDb(null)]
    public class AppDbSchemaHistory
    {
        public int SchemaVersion { get; set; }
        public DateTime LastUpdated { get; set; }
        public string MachineName { get; set; }
        public string Description { get; set; }
        public bool IsSuccess { get; set; }
        public string Error { get; set; }
        public long RecordsAffected { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    public class SchemaHistoryDal : ISchemaHistoryDal
    {
        public int GetLastVersion()
        {
            // Sorts all history by SchemaVersion descending and takes the first; an empty
            // collection yields null, so the result is 0, and failed entries count too because
            // IsSuccess is not filtered.
            AppDbSchemaHistory last = MongoCnn.AppDbSchemaHistoryCollection.Find(m => true).SortByDescending(m => m.SchemaVersion).Limit(1).FirstOrDefault();
            return last?.SchemaVersion ?? 0;
        }
        public void AddtoAppSchemaHistory(AppDbSchemaHistory data)
        {
            UpdateOptions options = new UpdateOptions { IsUpsert = true };
            // Upserts keyed on SchemaVersion: recording the same version again replaces its
            // document, and a new version inserts one.
            MongoCnn.AppDbSchemaHistoryCollection.ReplaceOne(m => m.SchemaVersion == data.SchemaVersion, data, options);
        }
    }
}
