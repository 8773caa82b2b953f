/*
 * Declares data access for registered instrument records. It covers lookups by user, device id,
 * serial number, name or registration date, and updates to state, user details, location,
 * configured instruments, agent version, last error event, almanac flag and service bundle status.
 * It also covers EULA acceptance, archiving and deletion.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IInstrumentInfoDal
    {
        List<InstrumentInfo> GetByUserId(string userId);
        List<InstrumentInfo> GetByDeviceIds(List<string> deviceIdList);
        List<LinkedInstruments> GetLinkedInstrumentsByDeviceIds(List<string> deviceIdList);
        InstrumentInfo GetByDeviceId(string deviceId);
        ConfiguredInstrumentsSM GetConfiguredInstruments(string deviceId);
        InstTimeZoneInfo GetTimezoneByDeviceId(string deviceId);
        string GetRegisteringUserId(string deviceId);
        InstrumentInfo GetInstrumentNameByUserId(string userId, string instrumentName);
        List<InstrumentInfo> GetRecentlyRegisteredInstruments(DateTime sinceDate);
        List<string> GetTotalUniqueRegisteredMachineNames(bool externalUsersOnly);
        bool GetAlmanacState(string deviceId);
        void Insert(InstrumentInfo instInfo);
        void UpdateState(string deviceId, UpdateInstrumentState state);
        void UpdateUserDetails(string deviceId, string userName, string activeUserPrincipalId);
        void UpdateStateOnDisconnect(string deviceId);
        /// <summary>
        /// Because isEnabled defaults to true, calling this without the flag enables the almanac
        /// state.
        /// </summary>
        void UpdateAlmanacState(string deviceId, bool isAlmanacEnabled = true);
        void UpdateAcquisitionStationName(string deviceId, string acquisitionStationName);
        /// <summary>
        /// Takes an archive comment, as InstSecurityAdaptDal.MoveToArchive does when it copies the
        /// record into an unregistered collection and then deletes it.
        /// </summary>
        void MoveToArchive(string deviceId, string archiveComment);
        void UpdateLocationAndName(string deviceId, UpdateInstrumentLocationRequest data);
        void UpdateInstrumentsConfigured(string deviceId, UpdateInstConfiguredRequest data);
        void UpdateAgentVersion(string deviceId, string agentVersion);
        void UpdateLastErrorEvent(string deviceId, string lastErrorEventValue, DateTime lastErrorEventDate);
        void UpdateServiceBundleUploadStatus(string deviceId, ServiceBundleExecutionStatus executionStatus);
        List<string> GetAllDeviceIds();
        List<InstrumentInfo> GetByMsSerialNumber(string sn);
        long Delete(string deviceId);
        void InsertEulaAcceptance(string deviceId, string userName, string emailId);
    }
}
