/*
 * Appends one DcMigrationHistoryData record per call to MongoCnn.DcMigrationHistoryCollection,
 * with no checks and no state.
 */
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IDcMigrationHistoryDal
    {
        void Insert(DcMigrationHistoryData dcMigrationData);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class DcMigrationHistoryDal : IDcMigrationHistoryDal
    {
        public void Insert(DcMigrationHistoryData dcMigrationData)
        {
            MongoCnn.DcMigrationHistoryCollection.InsertOne(dcMigrationData);
        }
    }
}
