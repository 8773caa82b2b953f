using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// Totals over a device's sequence runs.
    /// </summary>
    public class InstrumentRecentActivity
    {
        public long RecentSampleCount { get; set; }
        public int RecentErrorsCount { get; set; }
        public double RecentMinutesOfUse { get; set; }
        public int RecentSequenceCount { get; set; }
    }

    /// <summary>
    /// A page of a device's events with the activity totals.
    /// </summary>
    public class InstrumentEventsWithActivity
    {
        public InstrumentEventsWithActivity()
        {
        }

        public InstrumentEventsWithActivity(string deviceId)
        {
            DeviceId = deviceId;
            InstrumentEvents = new List<InstrumentEvent>();
            InstrumentRecentActivity = new InstrumentRecentActivity();
        }

        public string DeviceId { get; set; }
        public List<InstrumentEvent> InstrumentEvents { get; set; }
        public InstrumentRecentActivity InstrumentRecentActivity { get; set; }
        public long FilteredRecordCount { get; set; }

        /// <summary>
        /// Totals the sequence runs of InstrumentEvents that carry sequence detail.
        /// </summary>
        public void GetOverallActivityDetails()
        {
            var runs = InstrumentEvents
                .Where(e => e.EventCategory == EventCategory.Sequence && e.DetailSequenceActivity != null)
                .Select(e => e.DetailSequenceActivity).ToList();
            InstrumentRecentActivity = new InstrumentRecentActivity
            {
                RecentSampleCount = runs.Sum(r => r.SampleCountCompleted),
                RecentErrorsCount = runs.Sum(r => r.RelatedErrors?.Count ?? 0),
                RecentMinutesOfUse = runs.Sum(r => r.TotalProcessingTimeSeconds / 60.0),
                RecentSequenceCount = runs.Count
            };
        }
    }

    /// <summary>
    /// First and last event time of a device, and its event types.
    /// </summary>
    public class EventSearchSummary
    {
        public long? MinEventTime { get; set; }
        public long? MaxEventTime { get; set; }
        public List<EventCategory> EventTypes { get; set; } = new List<EventCategory>();

        /// <summary>
        /// Each type is listed once, in the order first seen.
        /// </summary>
        public void AddEventType(EventCategory eventType)
        {
            if (!EventTypes.Contains(eventType))
            {
                EventTypes.Add(eventType);
            }
        }
    }

    public static class InstrumentFilterToMongo
    {
        /// <summary>
        /// A JSON filter whose EventCategory is a list of types is turned into an $in over those
        /// types; any other filter, unparsable ones included, is returned as given.
        /// </summary>
        public static string ExpandToEventTypes(string filter)
        {
            BsonDocument doc;
            if (string.IsNullOrEmpty(filter) || !BsonDocument.TryParse(filter, out doc))
            {
                return filter;
            }

            if (!doc.TryGetValue(nameof(InstrumentEvent.EventCategory), out var types) || !types.IsBsonArray)
            {
                return filter;
            }

            doc[nameof(InstrumentEvent.EventCategory)] = new BsonDocument("$in", types);
            return doc.ToJson();
        }
    }
}
