/*
 * Connectivity history contract: read one device's record for a date, or insert or update it.
 */
using System;
using Brimerel.ICSCommon.Model;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IReportDal
    {
        InstConnectivityHistory GetByDeviceIdAndDate(string deviceId, DateTime date);
        void InsertOrUpdateCloudConnHistory(InstConnectivityHistory instConnectivityHistory);
    }
}
