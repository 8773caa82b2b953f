/*
 * Stored shapes of instrument events. One InstrumentEvent carries the device, a category and an
 * epoch-millisecond timestamp. It also holds a detail object for either a sequence run or an agent
 * connect or disconnect. The enums fix the allowed categories, run states and attachment kinds.
 * Many of the detail classes here carry no fields.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Inst
{
    public enum EventCategory
    {
        Sequence,
        DeviceStatus,
        Error
    }

    public enum EventActivityType
    {
        Connect,
        Disconnect
    }

    public enum SequenceStatus
    {
        Running,
        Completed
    }

    public enum SequenceCompletedStatus
    {
        Success,
        CommandSubmittedFailure
    }

    public enum CustomerAttachmentType
    {
        Image,
        Additional
    }

    /// <summary>
    /// One event of an instrument; times are epoch milliseconds.
    /// </summary>
    [SerializedToDb]
    public class InstrumentEvent
    {
        public string Id { get; set; }
        public string DeviceId { get; set; }
        /// <summary>
        /// The connection test expects this enum to be stored by its name, for example "Error", not
        /// as a number.
        /// </summary>
        public EventCategory EventCategory { get; set; }
        public long EventTimestamp { get; set; }
        public string EventDay { get; set; }
        public string EventSummary { get; set; }
        public string OperatorDisplayName { get; set; }
        public long LastUpdated { get; set; }
        /// <summary>
        /// Sequence events fill DetailSequenceActivity, and the tests' device-status event fills
        /// DetailAgentActivity. The activity totals skip any event that is not in the Sequence
        /// category or has null sequence detail.
        /// </summary>
        public DetailSequenceActivityEvent DetailSequenceActivity { get; set; }
        public DetailAgentActivityEvent DetailAgentActivity { get; set; }
    }

    /// <summary>
    /// A sequence run; times are epoch milliseconds.
    /// </summary>
    [SerializedToDb]
    public class DetailSequenceActivityEvent
    {
        public string SequenceId { get; set; }
        public string SequenceName { get; set; }
        public string SubmittedBy { get; set; }
        public SequenceStatus Status { get; set; }
        /// <summary>
        /// When unset, this is Success, the enum's first value. The tests' Gamma run sets
        /// CommandSubmittedFailure while its Status stays Completed.
        /// </summary>
        public SequenceCompletedStatus CompletedStatus { get; set; }
        public long SampleCountTotal { get; set; }
        public long SampleCountCompleted { get; set; }
        public long SubmittedTime { get; set; }
        public long StartTime { get; set; }
        public long CompletedTime { get; set; }
        /// <summary>
        /// The unit is seconds, not milliseconds; the activity totals divide it by 60.0, so 600
        /// gives 10 minutes.
        /// </summary>
        public long TotalProcessingTimeSeconds { get; set; }
        /// <summary>
        /// The test helper leaves this null when a run has no errors, and the error total counts
        /// null as zero.
        /// </summary>
        public List<DetailErrorEvent> RelatedErrors { get; set; }
    }

    public class DetailAgentActivityEvent
    {
        public EventActivityType ActivityType { get; set; }
    }

    [SerializedToDb]
    public class DetailErrorEvent
    {
    }

    [SerializedToDb]
    public class LogbookOption
    {
        public string Id { get; set; }
    }

    [SerializedToDb]
    public class DetailShareWithServiceEvent
    {
    }

    [SerializedToDb]
    public class DetailInstConfigurationEvent
    {
    }

    [SerializedToDb]
    public class InstConfigurationChange
    {
    }

    [SerializedToDb]
    public class DetailCalibrationEvent
    {
    }

    [SerializedToDb]
    public class CalibrationResult
    {
    }

    [SerializedToDb]
    public class DetailSoftwareChangeEvent
    {
    }

    [SerializedToDb]
    public class DetailPowerCycleEvent
    {
    }

    [SerializedToDb]
    public class CustomerAttachment
    {
        /// <summary>
        /// Made on request; never stored.
        /// </summary>
        public string SecureDownloadUrl { get; set; }
    }

    [SerializedToDb]
    public class DetailCustomEvent
    {
    }
}
