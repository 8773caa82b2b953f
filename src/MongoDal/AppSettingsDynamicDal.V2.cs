/*
 * Keeps a single dynamic settings document. Replace overwrites the first document the empty filter
 * finds, and Get reads that document back.
 */
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IAppSettingsDynamicDal
    {
        void Replace(AppSettingsDynamic appSettings);
        AppSettingsDynamic Get();
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class AppSettingsDynamicDal : IAppSettingsDynamicDal
    {
        public void Replace(AppSettingsDynamic appSettings)
        {
            // An empty filter with upsert makes this insert the document when the collection is
            // empty and overwrite it otherwise.
            MongoCnn.AppSettingCollection.ReplaceOne(FilterDefinition<AppSettingsDynamic>.Empty, appSettings,
                new ReplaceOptions{IsUpsert = true});
        }

        public AppSettingsDynamic Get()
        {
            return MongoCnn.AppSettingCollection.Find(FilterDefinition<AppSettingsDynamic>.Empty).FirstOrDefault();
        }
    }
}
