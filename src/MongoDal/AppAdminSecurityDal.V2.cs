/*
 * Reads and writes application admin security records in the shared MongoCnn.AppSecurity
 * collection. Each method makes a single driver call against that collection, keeps no state of
 * its own, and needs no particular call order, so callers can use any of them on their own.
 */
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
            // Matches on PrincipalId equality; if several documents match, the first one the
            // server returns is used, and null comes back when none match.
            return MongoCnn.AppSecurity.Find(
                Builders<AppSecurity>.Filter.Eq(d => d.PrincipalId, principalId)
            ).FirstOrDefault();
        }

        public List<AppSecurity> GetAllAppAdminUsers()
        {
            return MongoCnn.AppSecurity.Find(FilterDefinition<AppSecurity>.Empty).ToList();
        }

        public long CountRecordsInCollection()
        {
            return MongoCnn.AppSecurity.CountDocuments(FilterDefinition<AppSecurity>.Empty);
        }

        public void Insert(List<AppSecurity> appSecurity)
        {
            //Null object
            if (appSecurity == null)
                return;

            // Only a null list is screened out above; any other list goes straight to InsertMany
            // unchanged.
            MongoCnn.AppSecurity.InsertMany(appSecurity);
        }
    }
}
