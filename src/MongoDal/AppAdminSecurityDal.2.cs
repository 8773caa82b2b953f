using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Util;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IAppAdminSecurityDal
    {
        AppSecurity GetAppUserRoleByPrincipalId(string principalId);
        List<AppSecurity> GetAllAppAdminUsers();

        long CountRecordsInCollection();

        void Insert(List<AppSecurity> appSecurity);
    }

    public class AppAdminSecurityDal: IAppAdminSecurityDal
    {
        public AppSecurity GetAppUserRoleByPrincipalId(string principalId)
        {
            var result = MongoInstance.AppSecurity.Find(
                Builders<AppSecurity>.Filter.Eq(d => d.UserPrincipalId, principalId)
            ).FirstOrDefault();
            return result;
        }

        public List<AppSecurity> GetAllAppAdminUsers()
        {
            var result = MongoInstance.AppSecurity.Find(FilterDefinition<AppSecurity>.Empty).ToList();
            return result;
        }

        public long CountRecordsInCollection()
        {
            var result = MongoInstance.AppSecurity.CountDocuments(FilterDefinition<AppSecurity>.Empty);
            return result;
        }

        public void Insert(List<AppSecurity> appSecurity)
        {
            //Null object
            if (appSecurity == null)
                return;

            MongoInstance.AppSecurity.InsertMany(appSecurity);
        }
    }
}
