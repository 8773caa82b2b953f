/*
 * Reads and writes instrument documents in the shared MongoDB instrument collection, keyed by
 * device id, with one archive path that copies a document into the unregistered collection. Most
 * writes are targeted UpdateOne calls that set named fields on the first document matching the
 * device id and silently do nothing when none matches. UpdateAlmanacState and InsertEulaAcceptance
 * instead read the full document, change it in memory and replace it. Reads often project only the
 * needed fields, and GetTimezoneByDeviceId adds a daylight-saving flag computed at read time.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using Brimerel.ICSCommon.Dal.Connection;
using MongoDB.Bson.Serialization.Attributes;
using Brimerel.ICSCommon.Model.Inst;
using TimeZoneConverter;
using Brimerel.ICSCommon.Util.Logging;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public class InstrumentInfoDal : IInstrumentInfoDal
    {
        /// <summary>
        /// Used only to log a time zone lookup failure in GetTimezoneByDeviceId.
        /// </summary>
        private IAppLogger _applogger;
        public InstrumentInfoDal(IAppLogger applogger) { _applogger = applogger; }

        public List<InstrumentInfo> GetByUserId(string userId)
        {
            // Archived instruments are excluded, so an archived device never appears in a user's
            // list.
            return MongoCnn.InstInfoCollection.Find(m => m.UserId == userId && m.IsArchived == false).ToList();
        }

        public List<InstrumentInfo> GetByDeviceIds(List<string> deviceIdList)
        {
            // Contains becomes a server-side match on the list, so an empty list returns an empty
            // result.
            return MongoCnn.InstInfoCollection.Find(m => deviceIdList.Contains(m.DeviceId)).ToList();
        }

        public List<LinkedInstruments> GetLinkedInstrumentsByDeviceIds(List<string> deviceIdList)
        {
            // Only the two projected fields come back from the server; AcquisitionStationName is
            // then copied into InstrumentName.
            var list = MongoCnn.InstInfoCollection.Find(m => deviceIdList.Contains(m.DeviceId)).Project(m => new { m.DeviceId, m.AcquisitionStationName }).ToList();
            List<LinkedInstruments> instruments = new List<LinkedInstruments>();
            foreach (var l in list)
            {
                instruments.Add(new LinkedInstruments()
                {
                    DeviceId = l.DeviceId,
                    InstrumentName = l.AcquisitionStationName,
                });
            }
            return instruments;
        }

        public InstrumentInfo GetByDeviceId(string deviceId)
        {
            // Returns null when no document has this device id; several writers below rely on that
            // null to skip their work.
            return MongoCnn.InstInfoCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault();
        }

        public ConfiguredInstrumentsSM GetConfiguredInstruments(string deviceId)
        {
            // The projection runs server-side into the service model, so null comes back when the
            // device id is unknown.
            return MongoCnn.InstInfoCollection.Find(m => m.DeviceId == deviceId).Project(instInfo => new ConfiguredInstrumentsSM() { Instruments = instInfo.InstrumentsConfigured, FirstMassSpecImageName = instInfo.ImageName, MSSerialNumber = instInfo.MsSerialNumber }).FirstOrDefault();
        }

        public bool GetAlmanacState(string deviceId)
        {
            // False when no document has this device id.
            return MongoCnn.InstInfoCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault()?.IsAlmanacEnabled ?? false;
        }

        public InstTimeZoneInfo GetTimezoneByDeviceId(string deviceId)
        {

            // Only the time zone subdocument is requested, so other fields of the returned
            // InstrumentInfo are left at their defaults.
            var projection = Builders<InstrumentInfo>.Projection.Include(m => m.InstTimeZoneInfo);
            var instInfo = MongoCnn.InstInfoCollection.Find(m => m.DeviceId == deviceId).Project<InstrumentInfo>(projection).FirstOrDefault();
            if (instInfo == null || instInfo.InstTimeZoneInfo == null)
                return null;
            // IsDST is recomputed on every read for zones that observe daylight saving and is not
            // written back, so the stored value is never refreshed here.
            if (instInfo.InstTimeZoneInfo.SupportsDaylightSavingTime)
            {
                try
                {
                    // TZConvert resolves both IANA and Windows zone ids, so either form stored in
                    // Id can be looked up.
                    var timeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(instInfo.InstTimeZoneInfo.Id);
                    instInfo.InstTimeZoneInfo.IsDST = timeZone.IsDaylightSavingTime(DateTime.UtcNow);
                }
                catch (TimeZoneNotFoundException tzNotFoundEx)
                {
                    // The error is logged and the zone info is still returned with whatever IsDST
                    // value was stored; any other exception propagates to the caller.
                    _applogger.Error(deviceId, "TimeZone not found", tzNotFoundEx);
                }
            }
            return instInfo.InstTimeZoneInfo;
        }

        public string GetRegisteringUserId(string deviceId)
        {
            var projection = Builders<InstrumentInfo>.Projection.Include(m => m.UserId);
            var instInfo = MongoCnn.InstInfoCollection.Find(m => m.DeviceId == deviceId).Project<InstrumentInfo>(projection).FirstOrDefault();
            // Null both when the device is unknown and when the document has no user id.
            return instInfo?.UserId;
        }
        public InstrumentInfo GetInstrumentNameByUserId(string userId, string instrumentName)
        {
            // Both sides are lowered, so the name match ignores case: "Orbi-01" matches a stored
            // "ORBI-01" for the same user, and archived instruments are skipped.
            return MongoCnn.InstInfoCollection.Find(m => m.UserId == userId && m.AcquisitionStationName.ToLower() == instrumentName.ToLower() && m.IsArchived == false).FirstOrDefault();
        }

        public List<InstrumentInfo> GetRecentlyRegisteredInstruments(DateTime sinceDate)
        {
            // Sorting by registration date
            return MongoCnn.InstInfoCollection.Find(m => m.RegistrationDate >= sinceDate)
                                          .SortByDescending(m => m.RegistrationDate).ToList();
        }

        public List<string> GetTotalUniqueRegisteredMachineNames(bool externalUsersOnly)
        {
            var filter = new BsonDocument();
            // The empty filter makes the distinct run over every document, archived state
            // included.
            return MongoCnn.InstInfoCollection.Distinct<string>("MachineName", filter).ToList();
        }

        public void Insert(InstrumentInfo instInfo)
        {
            MongoCnn.InstInfoCollection.InsertOne(instInfo);
        }

        public void UpdateState(string deviceId, UpdateInstrumentState state)
        {
            if(state.RunManagerStatus != null)
            {
                // Sets the version on the caller's object before it is serialized into the update,
                // so the caller sees the change too.
                state.RunManagerStatus.SchemaVersion = 1;
            }
            // Every field here is overwritten on each call, including with null when the state
            // leaves it unset; the refresh time is always the current UTC time.
            var update = Builders<InstrumentInfo>.Update.Set(m => m.InstrumentStatusLastUpdated, DateTime.UtcNow)
                                            .Set(m => m.AcqQueue, state.AcqQueue)
                                            .Set(m => m.DeviceStatuses, state.DeviceStatuses)
                                            .Set(m => m.RunManagerStatus, state.RunManagerStatus)
                                            .Set(m => m.ActiveUser, state.ActiveUser)
                                            .Set(m => m.ActiveUserPrincipalId, state.ActiveUserPrincipalId);

            // RuntimeEstimate is only replaced when an estimate update is supplied; otherwise the
            // stored estimate is kept.
            if (state.UpdateRuntimeEstimate != null)
            {
                update = update.Set(m => m.RuntimeEstimate, state.UpdateRuntimeEstimate.RuntimeEstimate);
            }

            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateUserDetails(string deviceId, string userName, string activeUserPrincipalId)
        {
            var update = Builders<InstrumentInfo>.Update.Set(m => m.ActiveUser, userName).Set(m => m.ActiveUserPrincipalId, activeUserPrincipalId);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateStateOnDisconnect(string deviceId)
        {
            // The last-updated time is backdated by five minutes, so a disconnect at 10:00 UTC
            // records 09:55, and every live-state field, RuntimeEstimate included, is cleared.
            var update = Builders<InstrumentInfo>.Update.Set(m => m.InstrumentStatusLastUpdated, DateTime.UtcNow.AddMinutes(-5))
                                            .Set(m => m.AcqQueue, null)
                                            .Set(m => m.DeviceStatuses, null)
                                            .Set(m => m.RunManagerStatus, null)
                                            .Set(m => m.ActiveUser, null)
                                            .Set(m => m.ActiveUserPrincipalId, null)
                                            .Set(m => m.RuntimeEstimate, null);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateAlmanacState(string deviceId, bool isAlmanacEnabled = true)
        {
            // Read, change and replace: the whole document is written back from the copy read
            // here, not just the almanac flag.
            var instrumentInfo = GetByDeviceId(deviceId);
            if (instrumentInfo != null)
            {
                instrumentInfo.IsAlmanacEnabled = isAlmanacEnabled;
            }
            else
            {
                // Unknown device ids are ignored, so the upsert below only ever replaces an
                // existing document.
                return;
            }
            var filter = Builders<InstrumentInfo>.Filter.Eq(m => m.DeviceId, instrumentInfo.DeviceId);
            MongoCnn.InstInfoCollection.ReplaceOne(filter, instrumentInfo, new UpdateOptions { IsUpsert = true });
        }

        public void UpdateAcquisitionStationName(string deviceId, string acquisitionStationName)
        {
            var update = Builders<InstrumentInfo>.Update.Set(m => m.AcquisitionStationName, acquisitionStationName);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void MoveToArchive(string deviceId, string archiveComment)
        {
            var instrumentInfo = GetByDeviceId(deviceId);
            if (instrumentInfo != null)
            {
                instrumentInfo.IsArchived = true;
                instrumentInfo.ArchiveComment = archiveComment;
                // The copy is inserted before the original is deleted, so if the insert throws,
                // Delete is not reached and the instrument stays in the active collection.
                MongoCnn.zUnregistered_InstInfoCollection.InsertOne(instrumentInfo);
                Delete(deviceId);
            }
        }

        public void UpdateLocationAndName(string deviceId, UpdateInstrumentLocationRequest data)
        {
            // Only Location is written; the request's other fields are not used here.
            var update = Builders<InstrumentInfo>.Update.Set(m => m.Location, data.AcqStationLocation);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }
        
        public void UpdateInstrumentsConfigured(string deviceId, UpdateInstConfiguredRequest data)
        {
            // NoInstrumentConfigured is true when the request, its list or the list's entries are
            // missing: a list of 3 gives 3 <= 0, false; a null request gives 0 <= 0, true.
            var update = Builders<InstrumentInfo>.Update.Set(m => m.InstrumentsConfigured, data?.Configured)
                                                        .Set(m => m.NoInstrumentConfigured, (data?.Configured?.Count ?? 0) <= 0)
                                                        .Set(m => m.ImageName, data?.FirstMassSpecImageName)
                                                        .Set(m => m.InstrumentStatusLastUpdated, DateTime.UtcNow)
                                                        .Set(m => m.MsSerialNumber, data?.MSSerialNumber);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateAgentVersion(string deviceId, string agentVersion)
        {
            var update = Builders<InstrumentInfo>.Update.Set(m => m.AgentVersion, agentVersion);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateLastErrorEvent(string deviceId, string lastErrorEventValue, DateTime lastErrorEventDate)
        {
            var update = Builders<InstrumentInfo>.Update.Set(m => m.LastErrorEventDate, lastErrorEventDate)
                                                        .Set(m => m.LastErrorEventValue, lastErrorEventValue);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public void UpdateServiceBundleUploadStatus(string deviceId, ServiceBundleExecutionStatus executionStatus)
        {
            var update = Builders<InstrumentInfo>.Update.Set(m => m.ServiceBundleExecutionStatus, executionStatus)
                                                        .Set(m => m.InstrumentStatusLastUpdated, DateTime.UtcNow);
            MongoCnn.InstInfoCollection.UpdateOne(m => m.DeviceId == deviceId, update);
        }

        public List<string> GetAllDeviceIds()
        {
            var projection = Builders<InstrumentInfo>.Projection.Include(m => m.DeviceId);
            // The server returns only device ids (plus the default _id); the ids are then pulled
            // out in memory.
            return MongoCnn.InstInfoCollection.Find(m => true).Project<InstrumentInfo>(projection).ToList().Select(n => n.DeviceId).ToList();
        }

        public long Delete(string deviceId)
        {
            var deleteResult = MongoCnn.InstInfoCollection.DeleteOne(m => m.DeviceId == deviceId);
            // DeleteOne removes at most one document, so the result is 0 for an unknown device id
            // and 1 otherwise.
            return deleteResult.DeletedCount;
        }

        public List<InstrumentInfo> GetByMsSerialNumber(string sn)
        {
            // Several documents can share a serial number, so all matches are returned, archived
            // or not.
            return MongoCnn.InstInfoCollection.Find(x => x.MsSerialNumber == sn).ToList();
        }

        public void InsertEulaAcceptance(string deviceId, string userName, string emailId)
        {
            // Like UpdateAlmanacState, this marks the EULA accepted on a full copy and replaces
            // the stored document, doing nothing for an unknown device id.
            var instrumentInfo = GetByDeviceId(deviceId);
            if (instrumentInfo != null)
            {
                instrumentInfo.IsEulaAccepted = true;
                instrumentInfo.EulaAcceptedEmailId = emailId;
                instrumentInfo.EulaAcceptedUserName = userName;
            }
            else
            {
                return;
            }
            var filter = Builders<InstrumentInfo>.Filter.Eq(m => m.DeviceId, instrumentInfo.DeviceId);
            MongoCnn.InstInfoCollection.ReplaceOne(filter, instrumentInfo, new UpdateOptions { IsUpsert = true });
        }
    }
}
