using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IDcMigrationHistoryDal
    {
        void Insert(DcMigrationHistoryData dcMigrationData);
    }

    public class DcMigrationHistoryDal : IDcMigrationHistoryDal
    {
        public void Insert(DcMigrationHistoryData dcMigrationData)
        {
            MongoInstance.DcMigrationHistory.InsertOne(dcMigrationData);
        }
    }
}
