/*
 * Stores and queries instrument events in a MongoDB collection reached through
 * MongoCnn.InstEventCollection, and turns a compact text filter and sort syntax into driver filter
 * and sort definitions. A paged request and a count request both go through GetFilterDefinition:
 * most conditions run on the server, while a processing-time condition is kept aside as raw text
 * and applied in memory by GetFinalFilteredList. The paged call then sums activity totals over
 * every surviving row before it cuts out the requested page. Writes stamp LastUpdated with the
 * current Unix time before they reach the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util.Logging;
using DateTime = System.DateTime;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    /// <summary>
    /// Holds no state besides the logger; every query opens its own cursor on the shared
    /// collection, so calls do not depend on one another or on their order.
    /// </summary>
    public class InstrumentEventsDal : IInstrumentEventsDal
    {
        /// <summary>
        /// Used only by GetActivityDetails, to report sequence events that have no sequence detail.
        /// </summary>
        private readonly IAppLogger _appLogger;
        public InstrumentEventsDal(IAppLogger appLogger)
        {
            _appLogger = appLogger;
        }

        /// <summary>
        /// Field names accepted in filter snippets. They are compared against the lowercased field
        /// name from the snippet, so any name that takes part in those comparisons has to be
        /// written in lowercase here.
        /// </summary>
        private static class FieldNames
        {
            /// <summary>
            /// The date-valued fields. Their filter values are epoch milliseconds, and the date
            /// branch of GetFilterDefinition widens each value to a whole day.
            /// </summary>
            public static readonly List<string> DateColumns = new List<string>
                                                                       {
                                                                           "submittedtime",
                                                                           "starttime",
                                                                           "completedtime"
                                                                       };

            /// <summary>
            /// A filter on this name is applied to the EventSummary property rather than to a field
            /// of that name.
            /// </summary>
            public const string EventValue = "eventvalue";

            public const string EventTime = "EventTime";

            public const string EventSummary = "EventSummary";
            public const string SubmittedBy = "submittedby";
            public const string SequenceName = "sequencename";
            public const string CompletedStatus = "completedstatus";
            public const string Status = "status";
            public const string SampleCountTotal = "samplecounttotal";
            public const string SubmittedTime = "submittedtime";
            public const string StartTime = "starttime";
            public const string CompletedTime = "completedtime";
            public const string TotalProcessingTimeSeconds = "totalprocessingtimeseconds";

        }

        /// <summary>
        /// Inserts a new document. It relies on the collection or the driver to supply an Id, and
        /// it fails if a document with the same Id already exists.
        /// </summary>
        public void InsertEvent(InstrumentEvent instEvent)
        {
            // The timestamp is set on the caller's object before the write, so the caller sees the
            // same value that was stored.
            instEvent.LastUpdated = UnixTimeUtil.UnixTimeNow();
            MongoCnn.InstEventCollection.InsertOne(instEvent);
        }

        /// <summary>
        /// Replaces the document that has the event's Id, or inserts it if no document has that Id.
        /// </summary>
        public void InsertOrUpdate(InstrumentEvent instEvent)
        {
            // A new ObjectId string is created on the client so that the filter below has a
            // concrete Id to match, and the upsert then inserts under that Id. With a null Id, the
            // filter could not tie the write to one document.
            if (instEvent.Id == null)
            {
                instEvent.Id = ObjectId.GenerateNewId().ToString();
            }

            instEvent.LastUpdated = UnixTimeUtil.UnixTimeNow();

            // The match is by Id alone, so the whole stored document is replaced with this object,
            // including its device and category.
            var filter = Builders<InstrumentEvent>.Filter.Eq(m => m.Id, instEvent.Id);

            // IsUpsert turns a replace that finds no document into an insert.
            MongoCnn.InstEventCollection.ReplaceOne(filter, instEvent,
                new UpdateOptions { IsUpsert = true }); 
        }

        /// <summary>
        /// Finds the earliest and latest EventTimestamp among all events of one device, whatever
        /// their category.
        /// </summary>
        public EventSearchSummary GetEventsSearchSummary(string deviceId)
        {
            var eventSearchSummary = new EventSearchSummary();
            // Both queries use the same device filter, so the two bounds come from the same set of
            // events.
            var filter = Builders<InstrumentEvent>.Filter.Eq(m => m.DeviceId, deviceId);
            var sort = Builders<InstrumentEvent>.Sort;

            // Sorting ascending and taking the first document gives the minimum. Projecting to the
            // timestamp alone keeps the whole document from being transferred. If the device has
            // no events, FirstOrDefault yields null and the ?. leaves the bound null.
            eventSearchSummary.MinEventTime = MongoCnn.InstEventCollection.Aggregate()
                                                      .Match(filter)
                                                      .Sort(sort.Ascending(m => m.EventTimestamp))
                                                      .Project(m => new {TS = m.EventTimestamp})
                                                      .FirstOrDefault()?.TS;

            // The same pipeline with a descending sort gives the maximum. With a single event,
            // both bounds are that event's timestamp.
            eventSearchSummary.MaxEventTime = MongoCnn.InstEventCollection.Aggregate()
                                                      .Match(filter)
                                                      .Sort(sort.Descending(m => m.EventTimestamp))
                                                      .Project(m => new {TS = m.EventTimestamp})
                                                      .FirstOrDefault()?.TS;

            return eventSearchSummary;
        }

        /// <summary>
        /// Collects operator display names from device-status connect events of the listed devices.
        /// </summary>
        public List<string> GetDisplayNamesByDeviceIds(List<string> deviceIdList)
        {
            // The Contains call on the list becomes an "in" condition on DeviceId. An empty list
            // therefore matches no events and gives an empty result.
            var filter =
                Builders<InstrumentEvent>.Filter.Where(m => deviceIdList.Contains(m.DeviceId)
                                                            && m.EventCategory == EventCategory.DeviceStatus
                                                            && m.DetailAgentActivity.ActivityType == EventActivityType.Connect);
            // There is one entry per matching connect event, so a name repeats once for each
            // connection, and it is null where an event has no display name.
            return MongoCnn.InstEventCollection.Find(filter).Project(x => x.OperatorDisplayName).ToList();
        }



        /// <summary>
        /// Builds the event list and the activity totals for one device. Filter and sort follow the
        /// snippet syntax of GetFilterDefinition and GetSortDefinition, and skip and limit select a
        /// page.
        /// </summary>
        public InstrumentEventsWithActivity GetByDeviceIdPaged(string deviceId, string sort, string filter, int? skip = null, int? limit = null)
        {
            // Splits the filter into the server-side definition and the optional processing-time
            // snippet.
            var eventFilters = this.GetFilterDefinition(deviceId, filter);
            // Returns the newest submitted event first when sort is empty.
            var sortDef = GetSortDefinition(sort);
            var instEventWithActivity = new InstrumentEventsWithActivity();
            instEventWithActivity.InstrumentEvents = new List<InstrumentEvent>();
            instEventWithActivity.InstrumentRecentActivity = new InstrumentRecentActivity();

            // The query is not run here; the ToList below runs it with the sort applied.
            var matchingInstEvents = MongoCnn.InstEventCollection.Find(
                eventFilters.FilterDef).Sort(sortDef);

            // Matches are loaded once. A processing-time filter is applied to them in memory, and
            // without one GetFinalFilteredList returns them as they are, so the totals and the
            // paging both see only the rows that survive.
            var finalFilteredList = this.GetFinalFilteredList(matchingInstEvents.ToList(), eventFilters.TotalProcessingTimeFilter);
            // The totals are taken from the whole filtered list, not from the page, so they do not
            // change as the caller pages through the results.
            instEventWithActivity.InstrumentRecentActivity = this.GetActivityDetails(finalFilteredList);
            List<InstrumentEvent> paginatedData;
            // With neither argument given, every filtered row is returned.
            if (limit == null && skip == null)
            {
                paginatedData = finalFilteredList;
            }
            else
            {
                // Paging happens in memory after all matches are loaded. Skip defaults to 0, and
                // a call that gives only skip returns every row after it.
                paginatedData = finalFilteredList.Skip(skip.GetValueOrDefault()).Take(limit.GetValueOrDefault(int.MaxValue)).ToList();
            }

            instEventWithActivity.InstrumentEvents = paginatedData;

            return instEventWithActivity;
        }

        /// <summary>
        /// Sums the sample count, error count, minutes of use and sequence count over the Sequence
        /// events in the list. Events of other categories are ignored.
        /// </summary>
        public InstrumentRecentActivity GetActivityDetails(List<InstrumentEvent> filteredEvents)
        {
            var instrumentRecentActivity = new InstrumentRecentActivity();
            // Stays null unless some sequence event lacks detail, and the warning below is logged
            // only in that case.
            string invalidData = null;
            // A null list gives an InstrumentRecentActivity with its totals left at their defaults
            // and logs nothing.
            if (filteredEvents != null)
            {
                foreach (var instrumentEvent in filteredEvents.Where(x => x.EventCategory == EventCategory.Sequence).ToList())
                {
                    // An event without sequence detail adds nothing to any total, not even the
                    // sequence count, and is only named in the warning.
                    if (instrumentEvent.DetailSequenceActivity == null)
                    {
                        invalidData += "Sequence detail for event " + instrumentEvent.Id + " not found";
                        continue;
                    }

                    // Counts completed samples, not the planned total.
                    instrumentRecentActivity.RecentSampleCount +=
                        instrumentEvent.DetailSequenceActivity.SampleCountCompleted;
                    // A null RelatedErrors list counts as zero errors.
                    if (instrumentEvent.DetailSequenceActivity.RelatedErrors != null)
                    {
                        instrumentRecentActivity.RecentErrorsCount +=
                        instrumentEvent.DetailSequenceActivity.RelatedErrors.Count;
                    }
                    // Seconds become fractional minutes. For example, events of 90 and 30 seconds
                    // give 1.5 + 0.5 = 2.0 minutes.
                    instrumentRecentActivity.RecentMinutesOfUse +=
                        (instrumentEvent.DetailSequenceActivity.TotalProcessingTimeSeconds / 60.0);
                    instrumentRecentActivity.RecentSequenceCount += 1;
                }
            }

            // All events with missing detail are reported together in a single warning after the
            // loop.
            if (invalidData != null)
            {
                _appLogger.Warning(null, "In GetActivityDetails, invalid data detected. " + invalidData);
            }

            return instrumentRecentActivity;
        }

        /// <summary>
        /// Applies a processing-time snippet of the form "field:operation:value" to events that are
        /// already loaded. For example, "totalprocessingtimeseconds:lessThan:120" keeps only events
        /// under 120 seconds.
        /// </summary>
        public List<InstrumentEvent> GetFinalFilteredList(List<InstrumentEvent> initialFilteredList,
            string totalProcessingTimeFilter)
        {
            var finalfilteredList = new List<InstrumentEvent>();
            // An empty or null snippet returns the input list itself, not a copy.
            if (!string.IsNullOrEmpty(totalProcessingTimeFilter))
            {
                // The split stops at three parts, so the value keeps any colons it contains. The
                // snippet is expected to have all three parts, because the code reads index 1 and
                // index 2.
                string[] filters = totalProcessingTimeFilter.Split(new[] {':'}, 3);
                string fieldName = filters[0];
                string operation = filters[1].ToLower();
                string fieldValue = filters[2];
                // The operation was lowercased above, so "LessThan" and "lessthan" give the same
                // result.
                switch (operation)
                {
                    case "lessthan":
                        // The comparison is strict. An event with null sequence detail gives a
                        // null left side, the lifted comparison is false, and the event is
                        // dropped. The value is converted for each element, so a value that is not
                        // a number throws only when there is an element to test.
                        finalfilteredList =
                            initialFilteredList.Where(
                                    x =>
                                        x.DetailSequenceActivity?.TotalProcessingTimeSeconds <
                                        System.Convert.ToInt64(fieldValue)).ToList();
                        break;
                    case "greaterthan":
                        finalfilteredList =
                            initialFilteredList.Where(
                                    x =>
                                        x.DetailSequenceActivity?.TotalProcessingTimeSeconds >
                                        System.Convert.ToInt64(fieldValue)).ToList();
                        break;
                    // An unknown operation keeps every event rather than keeping none.
                    default:
                        finalfilteredList = initialFilteredList;
                        break;
                }

                return finalfilteredList;
            }

            // Reached only when there is no snippet, and it returns the input unchanged.
            return initialFilteredList;
        }

        /// <summary>
        /// Counts the events that GetByDeviceIdPaged would return before paging, using the same
        /// filter parsing so that the count agrees with the pages.
        /// </summary>
        public long GetEventsFilteredCount(string deviceId, string filter)
        {
            var eventFilters = this.GetFilterDefinition(deviceId, filter);
            long count;
            // Without a processing-time snippet, the count is done by the server and no documents
            // are loaded.
            if (string.IsNullOrEmpty(eventFilters.TotalProcessingTimeFilter))
            {
                count = MongoCnn.InstEventCollection.Find(eventFilters.FilterDef).Count();
            }
            else
            {
                // With a snippet, every server match is loaded and filtered in memory, exactly as
                // the paged call does. This costs time in proportion to the number of matches.
                var finalfilteredList = this.GetFinalFilteredList(MongoCnn.InstEventCollection.Find(eventFilters.FilterDef).ToList(), eventFilters.TotalProcessingTimeFilter);
                count = finalfilteredList.Count();
            }
            
            return count;
        }

        /// <summary>
        /// Turns a comma-separated list of "field:operation:value" snippets into one MongoDB filter
        /// that combines every condition with AND. A processing-time snippet is returned separately
        /// as raw text for in-memory use. Example:
        /// "sequencename:contains:abc,samplecounttotal:greaterthan:5" matches sequences of the
        /// device whose name contains "abc" in any case and that have more than five samples.
        /// </summary>
        private InstrumentEventFilters GetFilterDefinition(string deviceId, string filterString)
        {
            var ret = new InstrumentEventFilters();
            var filterBuilder = Builders<InstrumentEvent>.Filter;
            // Every result is limited to one device, to sequence events, and to events whose
            // completed status is not CommandSubmittedFailure, before any snippet is applied.
            var filterDef = filterBuilder.Eq(m => m.DeviceId, deviceId);
            filterDef &= filterBuilder.Eq(m => m.EventCategory, EventCategory.Sequence);
            filterDef &= filterBuilder.Ne(m => m.DetailSequenceActivity.CompletedStatus, SequenceCompletedStatus.CommandSubmittedFailure);

            // An empty filter string gives just the base conditions above.
            if (!string.IsNullOrEmpty(filterString))
            {
                // The snippets are split on commas without any escaping, so a value cannot contain
                // a comma.
                foreach (var filterSnippet in filterString.Split(','))
                {
                    // Splitting into at most three parts keeps colons inside the value, for
                    // example "starttime:inrange:1000:2000" yields the value "1000:2000". Each
                    // snippet needs at least a field and an operation, because index 1 is always
                    // read.
                    string[] filters = filterSnippet.Split(new[] {':'}, 3);
                    string fieldName = filters[0];
                    string operation = filters[1].ToLower();
                    // A snippet with no value leaves fieldValue null. The text branch passes that
                    // null through, but the numeric conversions below would throw on it.
                    string fieldValue = filters.Length > 2 ? filters[2] : null;
                    // Processing time is not turned into a database condition here. The snippet is
                    // stored whole for GetFinalFilteredList. If the string holds several such
                    // snippets, the last one is the one kept.
                    if (fieldName.ToLower() == FieldNames.TotalProcessingTimeSeconds)
                    {
                        ret.TotalProcessingTimeFilter = filterSnippet;
                        continue;
                    }
                     
                    // The text branch fills this pattern. It stays empty for "notcontains", which
                    // builds its own condition.
                    string pattern = string.Empty;

                    // Field names are compared lowercased, so the names in DateColumns
                    // and the FieldNames constants must stay lowercase to match.
                    if (FieldNames.DateColumns.Contains(fieldName.ToLower())
                        || fieldName.ToLower() == FieldNames.SampleCountTotal)
                    {
                        // Bounds for the date and range cases. Operations on the sample count
                        // other than "inrange" leave them at 0 and convert fieldValue directly.
                        long fromValue = 0;
                        long toValue = 0;

                        // For "inrange", the value holds two numbers separated by a colon.
                        if (operation == "inrange")
                        {
                            if (FieldNames.DateColumns.Contains(fieldName.ToLower()))
                            {
                                var values = fieldValue.Split(':');
                                fromValue = System.Convert.ToInt64(values[0]);
                                // Date bounds are epoch milliseconds, and one day is added to the end.
                                // "inrange" with value "0:86400000" yields [0, 172800000), so the
                                // whole end day is included.
                                toValue = System.Convert.ToInt64(values[1]) + TimeSpan.MillisecondsPerDay;
                            }

                            // Sample-count ranges get no extra day, and the comparisons below
                            // treat both ends as included. For example, "5:10" matches counts from
                            // 5 through 10.
                            if (fieldName.ToLower() == FieldNames.SampleCountTotal)
                            {
                                var values = fieldValue.Split(':');
                                fromValue = System.Convert.ToInt64(values[0]);
                                toValue = System.Convert.ToInt64(values[1]);
                            }
                        }
                        else
                        {
                            // A single date covers one whole day: fromValue is its start and
                            // toValue is the same instant plus one day. For example, 86400000
                            // gives the range [86400000, 172800000).
                            if (FieldNames.DateColumns.Contains(fieldName.ToLower()))
                            {
                                fromValue = System.Convert.ToInt64(fieldValue);
                                toValue = System.Convert.ToInt64(fieldValue) + TimeSpan.MillisecondsPerDay;
                            }
                        }


                        // Each operation picks a comparison for each field. Date operations
                        // compare against the one-day window computed above.
                        switch (operation)
                        {
                            // "greaterthan" on a date means after the whole given day. The
                            // condition is Gte toValue, so 86400000 matches times from 172800000
                            // on.
                            case "greaterthan":
                                switch (fieldName.ToLower())
                                {
                                    // The number that counts depends on the sequence status. A
                                    // completed sequence is compared by SampleCountCompleted, and
                                    // any other sequence by its planned SampleCountTotal. This
                                    // same two-part OR is used by every sample-count operation.
                                    case FieldNames.SampleCountTotal:
                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Gt(
                                                m => m.DetailSequenceActivity.SampleCountCompleted,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed)),

                                            filterBuilder.And(filterBuilder.Gt(
                                                m => m.DetailSequenceActivity.SampleCountTotal,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Ne(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed))
                                        );
                                        break;

                                    case FieldNames.SubmittedTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            toValue);

                                        break;
                                    case FieldNames.StartTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.StartTime,
                                            toValue);

                                        break;
                                    case FieldNames.CompletedTime:

                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            toValue);

                                        break;
                                    default:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.EventTimestamp,
                                            toValue);
                                        break;
                                }

                                break;

                            // "lessthan" on a date means before the start of the given day, which
                            // is Lt fromValue.
                            case "lessthan":
                                switch (fieldName.ToLower())
                                {
                                    case FieldNames.SampleCountTotal:

                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Lt(
                                                m => m.DetailSequenceActivity.SampleCountCompleted,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed)),

                                            filterBuilder.And(filterBuilder.Lt(
                                                m => m.DetailSequenceActivity.SampleCountTotal,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Ne(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed))
                                        );
                                        break;

                                    // Because the condition is Lt fromValue, an event at exactly
                                    // the start of the given day does not match.
                                    case FieldNames.SubmittedTime:
                                        filterDef &= filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            fromValue);

                                        break;
                                    case FieldNames.StartTime:
                                        filterDef &= filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.StartTime,
                                            fromValue);

                                        break;
                                    case FieldNames.CompletedTime:

                                        filterDef &= filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            fromValue);

                                        break;
                                    default:
                                        filterDef &= filterBuilder.Lt(
                                            m => m.EventTimestamp,
                                            fromValue);
                                        break;
                                }

                                break;
                            // "equals" on a date means anywhere within that day, including its
                            // start and excluding the next day's start.
                            case "equals":
                                switch (fieldName.ToLower())
                                {
                                    // An exact match on the completed count for completed
                                    // sequences, or on the planned total for other sequences.
                                    case FieldNames.SampleCountTotal:

                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Eq(
                                                m => m.DetailSequenceActivity.SampleCountCompleted,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed)),
                                                filterBuilder.And(filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.SampleCountTotal,
                                                    System.Convert.ToInt64(fieldValue)),
                                                    filterBuilder.Ne(
                                                        m => m.DetailSequenceActivity.Status, 
                                                        SequenceStatus.Completed))
                                                );

                                        break;

                                    // Gte fromValue together with Lt toValue covers the single day
                                    // [from, from + one day).
                                    case FieldNames.SubmittedTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            toValue);

                                        break;
                                    case FieldNames.StartTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.StartTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.StartTime,
                                            toValue);

                                        break;
                                    case FieldNames.CompletedTime:

                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            toValue);

                                        break;
                                    default:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.EventTimestamp,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.EventTimestamp,
                                            toValue);
                                        break;
                                }

                                break;

                            // Only samplecounttotal is matched here, with inclusive bounds on the
                            // status-dependent count.
                            case "greaterthanorequal":
                                switch (fieldName.ToLower())
                                {
                                    case FieldNames.SampleCountTotal:
                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Gte(
                                                m => m.DetailSequenceActivity.SampleCountCompleted,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed)),
                                                filterBuilder.And(filterBuilder.Gte(
                                                    m => m.DetailSequenceActivity.SampleCountTotal,
                                                    System.Convert.ToInt64(fieldValue)),
                                                    filterBuilder.Ne(
                                                        m => m.DetailSequenceActivity.Status, 
                                                        SequenceStatus.Completed))
                                        );

                                        break;


                                }

                                break;


                            // Only samplecounttotal is matched here. It is the inclusive
                            // counterpart of "lessthan".
                            case "lessthanorequal":
                                switch (fieldName.ToLower())
                                {
                                    case FieldNames.SampleCountTotal:
                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Lte(
                                                m => m.DetailSequenceActivity.SampleCountCompleted,
                                                System.Convert.ToInt64(fieldValue)),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status, 
                                                    SequenceStatus.Completed)),
                                                filterBuilder.And(filterBuilder.Lte(
                                                    m => m.DetailSequenceActivity.SampleCountTotal,
                                                    System.Convert.ToInt64(fieldValue)),
                                                    filterBuilder.Ne(
                                                        m => m.DetailSequenceActivity.Status, 
                                                        SequenceStatus.Completed))
                                        );
                                        break;

                                }

                                break;
                            // "inrange" combines a lower bound and an upper bound on the same
                            // field.
                            case "inrange":
                                switch (fieldName.ToLower())
                                {
                                    // The lower and upper bounds are each a status-dependent OR,
                                    // and the two are joined with AND. A completed sequence is
                                    // therefore tested on SampleCountCompleted against both
                                    // bounds, and any other sequence on SampleCountTotal.
                                    case FieldNames.SampleCountTotal:
                                        filterDef &= filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Gte(
                                                    m => m.DetailSequenceActivity.SampleCountCompleted,
                                                    fromValue),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status,
                                                    SequenceStatus.Completed)),
                                            filterBuilder.And(filterBuilder.Gte(
                                                    m => m.DetailSequenceActivity.SampleCountTotal,
                                                    fromValue),
                                                filterBuilder.Ne(
                                                    m => m.DetailSequenceActivity.Status,
                                                    SequenceStatus.Completed))) & filterBuilder.Or(
                                            filterBuilder.And(filterBuilder.Lte(
                                                    m => m.DetailSequenceActivity.SampleCountCompleted,
                                                    toValue),
                                                filterBuilder.Eq(
                                                    m => m.DetailSequenceActivity.Status,
                                                    SequenceStatus.Completed)),
                                            filterBuilder.And(filterBuilder.Lte(
                                                    m => m.DetailSequenceActivity.SampleCountTotal,
                                                    toValue),
                                                filterBuilder.Ne(
                                                    m => m.DetailSequenceActivity.Status,
                                                    SequenceStatus.Completed)))
                                        ;

                                        break;
                                    // Date ranges include the whole end day because one day was
                                    // added to toValue. For example, "0:86400000" covers [0,
                                    // 172800000).
                                    case FieldNames.SubmittedTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.SubmittedTime,
                                            toValue);

                                        break;
                                    case FieldNames.StartTime:
                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.StartTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.StartTime,
                                            toValue);

                                        break;
                                    case FieldNames.CompletedTime:

                                        filterDef &= filterBuilder.Gte(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            fromValue) & filterBuilder.Lt(
                                            m => m.DetailSequenceActivity.CompletedTime,
                                            toValue);

                                        break;
                                }

                                break;
                        }

                    }
                    else
                    {
                        // Escaping makes regex metacharacters in the user's text match literally.
                        // For example, "a.b" becomes "a\.b" and does not match "axb".
                        fieldValue = fieldValue == null ? null : System.Text.RegularExpressions.Regex.Escape(fieldValue);

                        // Each text operation becomes an anchored or unanchored regex. All text
                        // regexes below use the "i" option, so matching ignores case.
                        switch (operation)
                        {
                            case "contains":
                                pattern = ".*" + fieldValue + ".*";

                                break;
                            case "equals":
                                pattern = "^" + fieldValue + "$";

                                break;
                            case "startswith":
                                pattern = "^" + fieldValue + ".*";

                                break;
                            case "endswith":
                                pattern = ".*" + fieldValue + "$";

                                break;
                            // The negated regex is added right here. The pattern stays empty, so
                            // the default case below adds nothing more for fields that are not
                            // listed.
                            case "notcontains":
                                switch (fieldName.ToLower())
                                {
                                    case FieldNames.SequenceName:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(e => e.DetailSequenceActivity.SequenceName, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));
                                        break;
                                    case FieldNames.SubmittedBy:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(e => e.DetailSequenceActivity.SubmittedBy, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));

                                        break;
                                    case FieldNames.Status:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(e => e.DetailSequenceActivity.Status, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));

                                        break;
                                    case FieldNames.CompletedStatus:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(e => e.DetailSequenceActivity.CompletedStatus, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));

                                        break;
                                    // The "eventvalue" name is applied to EventSummary, the same
                                    // mapping as in the positive match below.
                                    case FieldNames.EventValue:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(e => e.EventSummary, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));

                                        break;
                                    // A field name that is not listed is used as the document
                                    // field path exactly as given.
                                    default:
                                        filterDef &= filterBuilder.Not(filterBuilder.Regex(fieldName, 
                                                                                           new BsonRegularExpression(".*" + fieldValue + ".*", "i")));
                                        break;
                                }

                                break;

                            // An unknown operation gives ".*", which matches any text value of the
                            // field.
                            default:
                                pattern = ".*";
                                break;
                        }

                        // Maps the lowercased field name to the property the pattern is applied
                        // to.
                        switch (fieldName.ToLower())
                        {
                            case FieldNames.SequenceName:
                                filterDef &= filterBuilder.Regex(e => e.DetailSequenceActivity.SequenceName, 
                                                                 new BsonRegularExpression(pattern, "i"));
                                break;
                            case FieldNames.EventValue:
                                filterDef &= filterBuilder.Regex(e => e.EventSummary, 
                                                                 new BsonRegularExpression(pattern, "i"));
                                break;
                            case FieldNames.SubmittedBy:
                                filterDef &= filterBuilder.Regex(e => e.DetailSequenceActivity.SubmittedBy, 
                                                                 new BsonRegularExpression(pattern, "i"));
                                break;
                            case FieldNames.Status:
                                filterDef &= filterBuilder.Regex(e => e.DetailSequenceActivity.Status, 
                                                                 new BsonRegularExpression(pattern, "i"));
                                break;
                            case FieldNames.CompletedStatus:
                                // A status filter whose pattern contains "error" in any case
                                // becomes a check for related errors instead of a match on the
                                // status text. For example, "completedstatus:contains:Error"
                                // matches every sequence that has at least one related error.
                                if (pattern.ToLower().Contains("error"))
                                {
                                    filterDef &= filterBuilder.Where(e => e.DetailSequenceActivity.RelatedErrors != null && e.DetailSequenceActivity.RelatedErrors.Count>0);
                                }
                                else
                                {
                                    filterDef &= filterBuilder.Regex(e => e.DetailSequenceActivity.CompletedStatus, 
                                                                     new BsonRegularExpression(pattern, "i"));
                                }
                                
                                break;
                            // Unlisted fields get a regex on the field path as given, except after
                            // "notcontains", where the pattern is empty.
                            default:
                                if (!string.IsNullOrEmpty(pattern))
                                {
                                    filterDef &= filterBuilder.Regex(fieldName, 
                                                                     new BsonRegularExpression(pattern, "i"));
                                }

                                break;
                        }
                    }
                }
            }

            // TotalProcessingTimeFilter stays null unless a processing-time snippet was present.
            ret.FilterDef = filterDef;
            return ret;
        }

        /// <summary>
        /// Parses "field:direction", where a direction of "-1" sorts descending and any other value
        /// sorts ascending. For example, "StartTime:-1" sorts by DetailSequenceActivity.StartTime
        /// with the newest first.
        /// </summary>
        private static SortDefinition<InstrumentEvent> GetSortDefinition(string sort)
        {
            var sortDef = Builders<InstrumentEvent>.Sort;
            // Without a sort, the newest submitted sequence comes first.
            if (string.IsNullOrEmpty(sort))
            {
                return sortDef.Descending(e => e.DetailSequenceActivity.SubmittedTime);
            }


            // The string is expected to contain a colon, because index 1 is read below.
            var sorts = sort.Split(':');
            // Sorting is always on a field under DetailSequenceActivity. The name is not
            // lowercased or mapped, so it has to match the stored element name exactly.
            var fieldName = "DetailSequenceActivity." + sorts[0];

            return sorts[1] == "-1"
                       ? sortDef.Descending(fieldName)
                       : sortDef.Ascending(fieldName);

        }

        /// <summary>
        /// Uses the same three base conditions as GetFilterDefinition, with no user filter, no sort
        /// and no limit, so it returns every such event in an unspecified order.
        /// </summary>
        public List<InstrumentEvent> GetRecentEventsByDeviceId(string deviceId)
        {
            var filterBuilder = Builders<InstrumentEvent>.Filter;
            var filterDef = filterBuilder.Eq(m => m.DeviceId, deviceId);
            filterDef &= filterBuilder.Eq(m => m.EventCategory, EventCategory.Sequence);
            filterDef &= filterBuilder.Ne(m => m.DetailSequenceActivity.CompletedStatus, SequenceCompletedStatus.CommandSubmittedFailure);
  
            return MongoCnn.InstEventCollection.Find(filterDef).ToList();
        }

        /// <summary>
        /// Returns every event of the device, whatever its category or status.
        /// </summary>
        public List<InstrumentEvent> GetEventsByDeviceId(string deviceId)
        {
            return MongoCnn.InstEventCollection.Find(m => m.DeviceId == deviceId).ToList();

        }

        /// <summary>
        /// Finds the sequence event with the given sequence id on one device.
        /// </summary>
        public InstrumentEvent GetBySequenceId(string deviceId, string sequenceId)
        {

            var filterBuilder = Builders<InstrumentEvent>.Filter;
            // The & operator already combines the three conditions with AND, so the outer And adds
            // no further condition.
            var filterDef = Builders<InstrumentEvent>.Filter.And(
                filterBuilder.Eq(m => m.DeviceId, deviceId) &
                filterBuilder.Eq(m => m.EventCategory, EventCategory.Sequence) &
                filterBuilder.Eq(m => m.DetailSequenceActivity.SequenceId, sequenceId));
            // Returns null when nothing matches. If several events match, one of them is returned
            // without a sort deciding which.
            return MongoCnn.InstEventCollection.Find(filterDef).FirstOrDefault();
        }

        /// <summary>
        /// Carries both results of GetFilterDefinition. FilterDef is run by the server, and
        /// TotalProcessingTimeFilter is the raw snippet that GetFinalFilteredList applies in
        /// memory.
        /// </summary>
        public class InstrumentEventFilters
        {
            public FilterDefinition<InstrumentEvent> FilterDef { get; set; }
            /// <summary>
            /// Null when no processing-time snippet was given. Callers test it with IsNullOrEmpty
            /// before choosing the in-memory path.
            /// </summary>
            public string TotalProcessingTimeFilter { get; set; }
        }
    }
}
