using MongoDB.Driver;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IAppSettingsDynamicDal
    {
        void Replace(AppSettingsDynamic appSettings);
        AppSettingsDynamic Get();
    }

    public class AppSettingsDynamicDal : IAppSettingsDynamicDal
    {
        public void Replace(AppSettingsDynamic appSettings)
        {
            var result = MongoInstance.AppSettingsDynamic.ReplaceOne(FilterDefinition<AppSettingsDynamic>.Empty, appSettings,
                new ReplaceOptions{IsUpsert = true});
        }

        public AppSettingsDynamic Get()
        {
            var data = MongoInstance.AppSettingsDynamic.Find(FilterDefinition<AppSettingsDynamic>.Empty).FirstOrDefault();

            return data;
        }
    }
}
