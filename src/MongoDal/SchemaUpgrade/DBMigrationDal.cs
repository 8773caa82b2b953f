/*
 * Instrument-event data access used during migration: it deletes one event by Id and fetches
 * events with no EventDay, both through MongoCnn.InstEventCollection.
 */
using MongoDB.Driver;
using System.Collections.Generic;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public class DBMigrationDal : IDBMigrationDal
    {
        /// <summary>
        /// Deletes only the event whose Id equals id; DeleteOne removes at most one match and does
        /// nothing when none match.
        /// </summary>
        public void DeleteAllLCandMSMaintainenceTypes(string id)
        {
            FilterDefinition<InstrumentEvent> query = Builders<InstrumentEvent>.Filter.Where(m => m.Id == id);

            MongoCnn.InstEventCollection.DeleteOne(query);
        }

        public List<InstrumentEvent> GetAllNullEventDay()
        {
            // A null equality filter in MongoDB matches documents where EventDay is null and also
            // those where the field is missing.
            FilterDefinition<InstrumentEvent> query = Builders<InstrumentEvent>.Filter.Eq(m => m.EventDay, null);
            return MongoCnn.InstEventCollection.Find(query).ToList();
        }
    }
}
