/*
 * Startup record contract: read or initialize it, and update its schema and app versions.
 */
namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public interface IAppStartupDal
    {
        AppStartup Get();
        AppStartup Initialize();
        void UpdateDbSchemaVersion(int schemaVersion);
        void UpdateAppVersion(string appVersion);
    }
}
