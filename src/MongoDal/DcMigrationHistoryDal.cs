/*
 * Appends one migration history record per call to its Mongo collection.
 */
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	public class DcMigrationHistoryDal : IDcMigrationHistoryDal
	{
		public void Insert(DcMigrationHistoryData dcMigrationData)
		{
			MongoCnn.DcMigrationHistoryCollection.InsertOne(dcMigrationData);
		}
	}
}
