using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Util;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IAppAdminSecurityDal
    {
        AppSecurity GetAppUserRoleByPrincipalId(string principalId);
        List<AppSecurity> GetAllAppAdminUsers();

        long CountRecordsInCollection();

        void Insert(List<AppSecurity> appSecurity);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class AppAdminSecurityDal: IAppAdminSecurityDal
    {
        public AppSecurity GetAppUserRoleByPrincipalId(string principalId)
        {
            var result = MongoCnn.AppSecurity.Find(
                Builders<AppSecurity>.Filter.Eq(d => d.PrincipalId, principalId)
            ).FirstOrDefault();
            return result;
        }

        public List<AppSecurity> GetAllAppAdminUsers()
        {
            var result = MongoCnn.AppSecurity.Find(FilterDefinition<AppSecurity>.Empty).ToList();
            return result;
        }

        public long CountRecordsInCollection()
        {
            var result = MongoCnn.AppSecurity.CountDocuments(FilterDefinition<AppSecurity>.Empty);
            return result;
        }

        public void Insert(List<AppSecurity> appSecurity)
        {
            //Null object
            if (appSecurity == null)
                return;

            MongoCnn.AppSecurity.InsertMany(appSecurity);
        }
    }
}
