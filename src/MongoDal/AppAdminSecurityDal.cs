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
			return MongoCnn.AppSecurity.Find(m => m.PrincipalId == principalId).FirstOrDefault();
		}

		public List<AppSecurity> GetAllAppAdminUsers()
		{
			return MongoCnn.AppSecurity.Find(m=>true).ToList();
		}

		public long CountRecordsInCollection()
		{
			// Counts every document, so a zero result means no admin roles exist yet.
			return MongoCnn.AppSecurity.Count(m => true);
		}

		public void Insert(List<AppSecurity> appSecurity)
		{
			// The insert task is not awaited, so the documents may not be written when this
			// returns, and its failures are not seen here.
			MongoCnn.AppSecurity.InsertManyAsync(appSecurity);
		}
	}
}
