/*
 * Schema upgrade contract: list events with a null event day, and delete maintenance types by id.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public interface IDBMigrationDal
    {
        List<InstrumentEvent> GetAllNullEventDay();
        void DeleteAllLCandMSMaintainenceTypes(string id);
    }
}
