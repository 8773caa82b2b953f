/*
 * Reads and writes one real-time chromatogram document per device, matched by DeviceID. The
 * three-argument GetByDeviceId asks the private projection for only the points after the client's
 * last retention time, along with the file metadata. If the stored raw file name differs from the
 * one the client last saw, it queries again with a time of zero and returns every point above
 * zero. Replace upserts the whole document, PushChroPoints appends points and updates the running
 * totals in place, and Delete removes the document.
 */
using System;
using System.Linq;
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public class RealtimeChroDal : IRealtimeChroDal
    {
        public RealTimeChroData GetByDeviceId(string deviceId)
        {
            return MongoCnn.RealTimeChroData.Find(m => m.DeviceID == deviceId).FirstOrDefault();
        }

        // Returns just the points that are after realTimeLastRt.
        // We return host file start and endtim values also.
        public RealTimeChroDataFlat GetByDeviceId(string deviceId, float realTimeLastRt, string lastRawFileSeenByClient)
        {
            // Null here means no document exists for this device.
            var rstDoc = GetFlatByDeviceId(deviceId, realTimeLastRt);      
            if(rstDoc == null)
            {
                return null;
            }

            // The rollover check runs only when both names are non-null, so a client that sends no
            // file name always gets the incremental result.
            if(rstDoc.RawFileName != null && lastRawFileSeenByClient != null && rstDoc.RawFileName != lastRawFileSeenByClient)
            {
                // We piviot from whatever document we just retreived, to a single document that includes the whole chromatogram.
                // That is what happens when a raw file rolls over.
                // This incurs two DB hits instead of one.
                RealTimeChroDataFlat wholeChroDoc = GetFlatByDeviceId(deviceId, 0);
                wholeChroDoc.DiagnosticMessage = "rawfile rolled over, resulted in two DB queries";
                return wholeChroDoc;
            }

            // This is null when Points is null or empty; comparing FileEndTime with null is then
            // false, so FileEndTime stays as stored.
            double? lastPointTime = rstDoc.Points?.LastOrDefault()?.Time;

            // Example: a stored FileEndTime of 12.5 with a last point at 12.8 raises FileEndTime
            // to 12.8.
            if(rstDoc.FileEndTime < lastPointTime)
            {
                rstDoc.FileEndTime = lastPointTime.GetValueOrDefault();
            }

            return rstDoc;

        }

        // Returns just the points that are after realTimeLastRt.
        private RealTimeChroDataFlat GetFlatByDeviceId(string deviceId, float realTimeLastRt)
        {
            // The Where inside the projection runs on the server, so only matching points are sent
            // back. Example: with realTimeLastRt 3.0, points at 2.9, 3.0 and 3.1 return only 3.1.
            return MongoCnn.RealTimeChroData
                .Aggregate()
                .Match(m => m.DeviceID == deviceId)
                .Project(p => new RealTimeChroDataFlat
                {
                    DeviceID = p.DeviceID,
                    State = p.State,
                    LastReadScan = p.LastReadScan,
                    RawFileName = p.ChroPlotData.Title,
                    ScanFilter = p.ChroPlotData.ScanFilter,
                    Points = p.ChroPlotData.Points.Where(point => point.Time > realTimeLastRt),
                    FileStartTime = p.ChroPlotData.FileStartTime,
                    FileEndTime = p.ChroPlotData.FileEndTime,
                    MaxIntensity = p.ChroPlotData.MaxIntensity,
                    SampleRateTimeBinMinutes = p.ChroPlotData.SampleRateTimeBinMinutes
                })
                .FirstOrDefault();
        }

        public void Replace(RealTimeChroData data)
        {
            var opts = new UpdateOptions { IsUpsert = true };
            // With the upsert option, a device with no document gets one inserted.
            MongoCnn.RealTimeChroData.ReplaceOne(m => m.DeviceID == data.DeviceID, data, opts);
        }

        public int? GetChroPointsCount(string deviceId)
        {
            // The count covers only points whose time is above zero, and it is null when no
            // document matches the device.
            var points = MongoCnn.RealTimeChroData
                .Aggregate()
                .Match(m => m.DeviceID == deviceId)
                .Project(p => new RealTimeChroDataFlat
                {
                    Points = p.ChroPlotData.Points.Where(point => point.Time > 0)
                })
                .FirstOrDefault()
                ?.Points;
            return points == null ? (int?)null : points.Count();
        }

        public void PushChroPoints(string deviceId, RTAddPoints addPoints)
        {
            // PushEach appends the new points after the existing ones, in the order given, while
            // the Set calls overwrite their fields.
            var upd = Builders<RealTimeChroData>
                .Update
                .PushEach(x => x.ChroPlotData.Points, addPoints.AdditionalPoints)
                .Set(x => x.LastReadScan, addPoints.LastReadScan)
                .Set(x => x.ChroPlotData.FileEndTime, addPoints.FileEndTime)
                .Set(x => x.ChroPlotData.MaxIntensity, addPoints.MaxIntensity);
            // There is no upsert here, so nothing is written when the device has no document yet.
            MongoCnn.RealTimeChroData.UpdateOne(x => x.DeviceID == deviceId, upd);
        }

        /// <summary>
        /// Delete realtime chro correspondint to device.
        /// </summary>
        /// <param name="deviceId">The device Id</param>        
        public void Delete(string deviceId)
        {
            MongoCnn.RealTimeChroData.DeleteOne(m => m.DeviceID == deviceId);
        }

    }
}
