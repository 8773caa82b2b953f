/*
 * Contract for a device's RealTimeChroData: get, replace, delete, push points and count them. It
 * also offers a flat read keyed by the client's realTimeLastRt and last raw file.
 */
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IRealtimeChroDal
    {
        RealTimeChroData GetByDeviceId(string deviceId);
        RealTimeChroDataFlat GetByDeviceId(string deviceId, float realTimeLastRt, string lastRawFileSeenByClient);
        void Replace(RealTimeChroData data);
        int? GetChroPointsCount(string deviceId);
        void PushChroPoints(string deviceId, RTAddPoints addPoints);
        void Delete(string deviceId);
    }
}
