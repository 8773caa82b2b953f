/*
 * Stores the dynamic settings as one document whose Id is always "primary". Replace overwrites it
 * and Get reads it back.
 */
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Dal.MongoDal;
using MongoDB.Driver;
using MongoDB.Bson;
using Brimerel.ICSCommon.Model.Inst;
using System.Linq;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	public class AppSettingsDynamicDal : IAppSettingsDynamicDal
	{
		private const string _primary = "primary";

		public void Replace(AppSettingsDynamic appSettings)
		{
			// Forcing the Id makes every save target the same document; the upsert creates it on
			// the first save.
			appSettings.Id = _primary;
			var filter = Builders<AppSettingsDynamic>.Filter.Where(m => m.Id == _primary);
			MongoCnn.AppSettingCollection.ReplaceOne(filter, appSettings, new UpdateOptions() { IsUpsert = true} );
		}

		public AppSettingsDynamic Get()
		{
			return MongoCnn.AppSettingCollection.Find(m => m.Id == _primary).FirstOrDefault();
		}
	}
}
