/*
 * Builds sample instrument events for tests. Run makes one sequence-run event whose submit, start
 * and completed times and event timestamp are all the same. Sample returns three runs plus a
 * device-status connect event for one device. Over Sample's runs, the activity totals come to 3
 * runs, 12 samples (8 + 1 + 3), 2 errors and 13 minutes ((600 + 120 + 60) / 60), with the connect
 * event left out.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.Tests
{
    /// <summary>
    /// Sequence-run events of one device, at whole days of epoch milliseconds.
    /// </summary>
    public static class Events
    {
        /// <summary>
        /// This is 86,400,000 milliseconds, so Day * 10 is midnight UTC ten days after the epoch.
        /// </summary>
        public const long Day = TimeSpan.MillisecondsPerDay;

        /// <summary>
        /// The completed count may be below the total, as in Beta's 1 of 5. The error count
        /// defaults to zero and the completion status to Success.
        /// </summary>
        public static InstrumentEvent Run(string deviceId, string name, string submittedBy, SequenceStatus status, long sampleTotal,
            long sampleCompleted, long submittedTime, long processingSeconds, int errors = 0,
            SequenceCompletedStatus completedStatus = SequenceCompletedStatus.Success)
        {
            // The error objects are empty placeholders; only their count matters, so errors: 2
            // adds two.
            var errorList = new List<DetailErrorEvent>();
            for (var i = 0; i < errors; i++) errorList.Add(new DetailErrorEvent());
            // RelatedErrors is null rather than an empty list when errors is 0. Id, EventDay and
            // LastUpdated are left unset.
            return new InstrumentEvent
            {
                DeviceId = deviceId,
                EventCategory = EventCategory.Sequence,
                EventTimestamp = submittedTime,
                EventSummary = name + " summary",
                DetailSequenceActivity = new DetailSequenceActivityEvent
                {
                    SequenceId = name,
                    SequenceName = name,
                    SubmittedBy = submittedBy,
                    Status = status,
                    CompletedStatus = completedStatus,
                    SampleCountTotal = sampleTotal,
                    SampleCountCompleted = sampleCompleted,
                    SubmittedTime = submittedTime,
                    StartTime = submittedTime,
                    CompletedTime = submittedTime,
                    TotalProcessingTimeSeconds = processingSeconds,
                    RelatedErrors = errors > 0 ? errorList : null
                }
            };
        }

        /// <summary>
        /// Alpha: completed on day 10 with 8 of 10 samples and two errors, 600 s. Beta: running on
        /// day 12 with 1 of 5 samples, 120 s. Gamma: failed to submit. One connect event.
        /// </summary>
        public static List<InstrumentEvent> Sample(string deviceId) => new List<InstrumentEvent>
        {
            Run(deviceId, "Alpha run", "ann", SequenceStatus.Completed, 10, 8, Day * 10 + 1000, 600, errors: 2),
            Run(deviceId, "Beta run", "bob", SequenceStatus.Running, 5, 1, Day * 12 + 5000, 120),
            Run(deviceId, "Gamma run", "ann", SequenceStatus.Completed, 3, 3, Day * 11, 60,
                completedStatus: SequenceCompletedStatus.CommandSubmittedFailure),
            new InstrumentEvent
            {
                DeviceId = deviceId, EventCategory = EventCategory.DeviceStatus, EventTimestamp = Day * 9,
                OperatorDisplayName = "Operator " + deviceId,
                DetailAgentActivity = new DetailAgentActivityEvent { ActivityType = EventActivityType.Connect }
            }
        };
    }
}
