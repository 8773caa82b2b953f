/*
 * Per-device settings records. One lists the logbook's custom event names, each with an enabled
 * flag. The other holds each user's choice, keyed by email, of which device events to be notified
 * about.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// Settings of one instrument: its logbook custom events.
    /// </summary>
    [SerializedToDb]
    public class InstrumentSettings
    {
        public InstrumentSettings()
        {
        }

        /// <summary>
        /// The list is kept by reference, not copied, so later changes the caller makes to it show
        /// in these settings.
        /// </summary>
        public InstrumentSettings(string deviceId, List<LogbookCustomEvent> events)
        {
            DeviceId = deviceId;
            CustomEvents = events;
        }

        public string DeviceId { get; set; }
        public List<LogbookCustomEvent> CustomEvents { get; set; }
    }

    public class LogbookCustomEvent
    {
        /// <summary>
        /// This class does not check that Name is unique. The codes for a reused name are
        /// CustomException's CustomEventNameAlreadyUsed and ErrorCodes.DuplicateCustomEvent.
        /// </summary>
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Notification choices of the users of one device.
    /// </summary>
    [SerializedToDb]
    public class InstrumentNotifySettings
    {
        public string DeviceId { get; set; }
        public List<UserNotificationSetting> Settings { get; set; }
    }

    [SerializedToDb]
    public class UserNotificationSetting
    {
        /// <summary>
        /// An entry holds no device id of its own; the parent's DeviceId scopes it, and its four
        /// switches are independent.
        /// </summary>
        public string Email { get; set; }
        public bool ErrorEvent { get; set; }
        public bool SequenceCompleteEvent { get; set; }
        public bool ServiceBundleCompleteEvent { get; set; }
        public bool ServiceBundleErrorEvent { get; set; }
    }

    [SerializedToDb]
    public class DcMigrationHistoryData
    {
    }
}
