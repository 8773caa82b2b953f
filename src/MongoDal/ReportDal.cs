using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public class ReportDal : IReportDal
    {
        #region Connectivity History Data.

        /// <summary>
        /// Return cloud connectivity history for given deviceId and date.
        /// </summary>
        /// <param name="deviceId">The device to get connectivity history for.</param>
        /// <param name="date">The date to get connectivity history.</param>
        /// <returns>The InstConnectivityHistory object.</returns>
        public InstConnectivityHistory GetByDeviceIdAndDate(string deviceId, System.DateTime date)
        {
            var builder = Builders<InstConnectivityHistory>.Filter;
            // Date is matched exactly, so callers must pass the same DateTime value (including
            // time part and kind) used when saving.
            var filter = Builders<InstConnectivityHistory>.Filter.And(
                builder.Eq(m => m.DeviceId, deviceId) & builder.Eq(m => m.Date, date));
            return MongoCnn.InstConnectivityHistory.Find(filter).FirstOrDefault();
        }

        /// <summary>
        /// Insert new cloud connectivity history or replace if already exists.
        /// </summary>
        /// <param name="instConnectivityHistory">Connectivity history object to be inserted/replaced.</param>
        public void InsertOrUpdateCloudConnHistory(InstConnectivityHistory instConnectivityHistory)
        {
            // An Id is needed before ReplaceOne; if a record for this device and date already
            // exists, its stored Id is kept, else a new one is made.
            if (instConnectivityHistory.Id == null)
            {
                instConnectivityHistory.Id = GetByDeviceIdAndDate(instConnectivityHistory.DeviceId, instConnectivityHistory.Date)?.Id
                    ?? ObjectId.GenerateNewId().ToString();
            }
            var filter = Builders<InstConnectivityHistory>
                .Filter.And(Builders<InstConnectivityHistory>.Filter.Eq(m => m.DeviceId, instConnectivityHistory.DeviceId),
                            Builders<InstConnectivityHistory>.Filter.Eq(m => m.Date, instConnectivityHistory.Date));
            // Device and date form the key, so each device has at most one history record per date
            // when written through here.
            MongoCnn.InstConnectivityHistory.ReplaceOne(filter, instConnectivityHistory, new UpdateOptions() { IsUpsert = true });
        }

        #endregion
    }
}
