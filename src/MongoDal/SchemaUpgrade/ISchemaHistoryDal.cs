/*
 * Schema history contract: read the last version and append an entry.
 */
namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public interface ISchemaHistoryDal
    {
        int GetLastVersion();
        void AddtoAppSchemaHistory(AppDbSchemaHistory data);
    }
}
