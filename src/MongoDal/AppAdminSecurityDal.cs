/*
 * Reads and writes the AppSecurity collection through the shared MongoCnn connection. It can look
 * up one record by principal id, list or count every record, and bulk-insert new ones.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	public class AppAdminSecurityDal : IAppAdminSecurityDal
	{
		public AppSecurity GetAppUserRoleByPrincipalId(string principalId)
		{
			// FirstOrDefault yields null when no record has this principal id.
			return MongoCnn.AppSecurity.Find(m => m.PrincipalId == principalId).FirstOrDefault();
		}

		public List<AppSecurity> GetAllAppAdminUsers()
		{
			return MongoCnn.AppSecurity.Find(m=>true).ToList();
		}

		public long CountRecordsInCollection()
		{
			return MongoCnn.AppSecurity.Count(m => true);
		}

		public void Insert(List<AppSecurity> appSecurity)
		{
			MongoCnn.AppSecurity.InsertMany(appSecurity);
		}
	}
}
