/*
 * The stored record of a registered instrument, with the smaller shapes it nests and the request
 * shapes that change parts of it. InstrumentInfo holds registration facts, the archive state and
 * what is configured on the device. It also holds the device's latest queue, device statuses,
 * run-manager state and runtime estimate. Each Update class carries just the fields that one kind
 * of change touches, such as a state report or a new configuration.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// A registered instrument and its last reported state, one document per device.
    /// </summary>
    [SerializedToDb]
    public class InstrumentInfo
    {
        /// <summary>
        /// The example reads the record back by this value through GetByDeviceId.
        /// </summary>
        public string DeviceId { get; set; }
        public string UserId { get; set; }
        public string MachineName { get; set; }
        public string AcquisitionStationName { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// This is a DateTime, unlike the epoch-millisecond longs on events; the example sets it
        /// from DateTime.UtcNow.
        /// </summary>
        public DateTime RegistrationDate { get; set; }
        /// <summary>
        /// Archiving is held as a flag plus ArchiveComment; InstSecurityAdapt carries an
        /// ArchiveComment of its own.
        /// </summary>
        public bool IsArchived { get; set; }
        public string ArchiveComment { get; set; }
        public string AgentVersion { get; set; }
        public string MsSerialNumber { get; set; }
        public string ImageName { get; set; }
        public List<InstConfigured> InstrumentsConfigured { get; set; }
        public bool NoInstrumentConfigured { get; set; }
        public bool IsAlmanacEnabled { get; set; }
        public InstTimeZoneInfo InstTimeZoneInfo { get; set; }
        public DateTime InstrumentStatusLastUpdated { get; set; }
        public AcqQueue AcqQueue { get; set; }
        public List<DeviceStatusData> DeviceStatuses { get; set; }
        public RunManagerStatus RunManagerStatus { get; set; }
        public RuntimeEstimate RuntimeEstimate { get; set; }
        public string ActiveUser { get; set; }
        public string ActiveUserPrincipalId { get; set; }
        public DateTime LastErrorEventDate { get; set; }
        public string LastErrorEventValue { get; set; }
        public ServiceBundleExecutionStatus ServiceBundleExecutionStatus { get; set; }
        public bool IsEulaAccepted { get; set; }
        public string EulaAcceptedUserName { get; set; }
        public string EulaAcceptedEmailId { get; set; }
        public string AdministratorUserDisplayName { get; set; }
        public string AdministratorUserPrincipalId { get; set; }
    }

    public class InstTimeZoneInfo
    {
        /// <summary>
        /// A Windows or IANA time zone id.
        /// </summary>
        public string Id { get; set; }
        public bool SupportsDaylightSavingTime { get; set; }
        public bool IsDST { get; set; }
    }

    [SerializedToDb]
    public class AcqQueue
    {
    }

    [SerializedToDb]
    public class AcqQueueSequence
    {
    }

    [SerializedToDb]
    public class AcqQueueSample
    {
    }

    [SerializedToDb]
    public class DeviceStatusData
    {
    }

    [SerializedToDb]
    public class RunManagerStatus
    {
        public int SchemaVersion { get; set; }
    }

    [SerializedToDb]
    public class RuntimeEstimate
    {
    }

    [SerializedToDb]
    public class ServiceBundleExecutionStatus
    {
    }

    [SerializedToDb]
    public class InstConfigured
    {
    }

    /// <summary>
    /// Pairs a device id with a display name for that instrument.
    /// </summary>
    public class LinkedInstruments
    {
        public string DeviceId { get; set; }
        public string InstrumentName { get; set; }
    }

    public class ConfiguredInstrumentsSM
    {
        public List<InstConfigured> Instruments { get; set; }
        public string FirstMassSpecImageName { get; set; }
        public string MSSerialNumber { get; set; }
    }

    /// <summary>
    /// The field names match those on InstrumentInfo, so one state report carries the queue,
    /// statuses, run-manager state and active user together.
    /// </summary>
    public class UpdateInstrumentState
    {
        public AcqQueue AcqQueue { get; set; }
        public List<DeviceStatusData> DeviceStatuses { get; set; }
        public RunManagerStatus RunManagerStatus { get; set; }
        public string ActiveUser { get; set; }
        public string ActiveUserPrincipalId { get; set; }
        /// <summary>
        /// Null keeps the stored estimate.
        /// </summary>
        public UpdateRuntimeEstimate UpdateRuntimeEstimate { get; set; }
    }

    public class UpdateRuntimeEstimate
    {
        /// <summary>
        /// The wrapper lets a request tell "no update" (a null UpdateRuntimeEstimate) apart from an
        /// update whose RuntimeEstimate is itself null.
        /// </summary>
        public RuntimeEstimate RuntimeEstimate { get; set; }
    }

    public class UpdateInstrumentLocationRequest
    {
        public string AcqStationLocation { get; set; }
    }

    /// <summary>
    /// This carries the same three facts as ConfiguredInstrumentsSM, with the list named Configured
    /// instead of Instruments.
    /// </summary>
    public class UpdateInstConfiguredRequest
    {
        public List<InstConfigured> Configured { get; set; }
        public string FirstMassSpecImageName { get; set; }
        public string MSSerialNumber { get; set; }
    }
}
