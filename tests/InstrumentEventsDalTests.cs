/*
 * Exercises the first-generation instrument events store against a live database. Each test
 * instance initialises the database, picks a fresh device id and loads the shared sample events
 * through InsertEvent, so every fact starts from the same seeded runs and sees no other fact's
 * data. The Names helper runs the paged query with a text filter and keeps only the sequence
 * names, which lets filter facts compare ordered name lists directly. Together the facts fix the
 * filter syntax (field:operator:value, with clauses joined by commas), case handling, whole-day
 * date matching, in-memory processing-time filtering, and how activity totals are summed and
 * logged.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class InstrumentEventsDalTests
    {
        /// <summary>
        /// Collects the messages the store writes, so facts can check warnings such as the one
        /// naming a run without detail.
        /// </summary>
        private readonly ListLogger _logger = new ListLogger();
        private readonly InstrumentEventsDal _dal;
        /// <summary>
        /// xUnit builds a new instance for each fact, so each fact gets its own device id and
        /// seeded events.
        /// </summary>
        private readonly string _deviceId = Db.NewId("events");

        public InstrumentEventsDalTests()
        {
            Db.Init();
            _dal = new InstrumentEventsDal(_logger);
            // Seeding runs in the constructor, so every fact starts with the full sample set and
            // sees only the events it adds itself.
            foreach (var e in Events.Sample(_deviceId)) _dal.InsertEvent(e);
        }

        /// <summary>
        /// Passing null for sort, skip and limit leaves them to the store's defaults. Unfiltered,
        /// the expected order is Beta run before Alpha run, and only those two seeded events come
        /// back.
        /// </summary>
        private List<string> Names(string filter, string sort = null, int? skip = null, int? limit = null) =>
            _dal.GetByDeviceIdPaged(_deviceId, sort, filter, skip, limit).InstrumentEvents
                .Select(e => e.DetailSequenceActivity.SequenceName).ToList();

        [Fact]
        public void RecordedEventsAreReadBack()
        {
            // A stored event is found by device and sequence name, and it carries an Id and a
            // positive LastUpdated once inserted.
            var alpha = _dal.GetBySequenceId(_deviceId, "Alpha run");
            Assert.NotNull(alpha.Id);
            Assert.True(alpha.LastUpdated > 0);

            alpha.EventSummary = "changed";
            // Writing back an event that was read from the store overwrites it, while a new run is
            // added. The count of 5 that follows shows the update replaced Alpha run rather than
            // adding a copy.
            _dal.InsertOrUpdate(alpha);
            var fresh = Events.Run(_deviceId, "Delta run", "dan", SequenceStatus.Running, 1, 0, 1, 1);
            _dal.InsertOrUpdate(fresh);

            Assert.Equal("changed", _dal.GetBySequenceId(_deviceId, "Alpha run").EventSummary);
            Assert.Equal(fresh.Id, _dal.GetBySequenceId(_deviceId, "Delta run").Id);
            Assert.Equal(5, _dal.GetEventsByDeviceId(_deviceId).Count);
            // The recent-events query returns a narrower set than the full device list: 3 of the 5
            // events here.
            Assert.Equal(3, _dal.GetRecentEventsByDeviceId(_deviceId).Count);
            // An unknown sequence name gives null rather than an exception.
            Assert.Null(_dal.GetBySequenceId(_deviceId, "missing"));
        }

        [Fact]
        public void SearchSummaryAndDisplayNames()
        {
            var summary = _dal.GetEventsSearchSummary(_deviceId);
            // The summary spans the seeded event times, from Day*9 up to Day*12 + 5000. A device
            // with no events still gets a summary object, but its MinEventTime is null.
            Assert.Equal(Events.Day * 9, summary.MinEventTime);
            Assert.Equal(Events.Day * 12 + 5000, summary.MaxEventTime);
            Assert.Null(_dal.GetEventsSearchSummary(Db.NewId("none")).MinEventTime);

            // This store is expected to build each display name as "Operator " plus the device id.
            // The V2 store instead reads the names from instrument records.
            Assert.Equal(new[] { "Operator " + _deviceId }, _dal.GetDisplayNamesByDeviceIds(new List<string> { _deviceId }));
        }

        [Fact]
        public void PagedSearchSortsPagesAndTotalsEveryMatch()
        {
            // The sort text is field:direction, so "SequenceName:1" orders by name ascending
            // (Alpha run, Beta run). Skip 1 and limit 1 then leave only Beta run on the page.
            var page = _dal.GetByDeviceIdPaged(_deviceId, "SequenceName:1", null, 1, 1);

            Assert.Equal("Beta run", page.InstrumentEvents.Single().DetailSequenceActivity.SequenceName);
            // The activity totals cover every filtered match, both runs, not just the single event
            // on the page.
            Assert.Equal(2, page.InstrumentRecentActivity.RecentSequenceCount);
            Assert.Equal(9, page.InstrumentRecentActivity.RecentSampleCount);
            Assert.Equal(2, page.InstrumentRecentActivity.RecentErrorsCount);
            Assert.Equal(12, page.InstrumentRecentActivity.RecentMinutesOfUse);
            Assert.Equal(new[] { "Beta run", "Alpha run" }, Names(null));
            // With no filter, the count matches the two events the paged query returns.
            Assert.Equal(2, _dal.GetEventsFilteredCount(_deviceId, null));
        }

        [Fact]
        public void TextFiltersMatchCaseInsensitively()
        {
            // Field names and values both match without regard to case: "sequencename" finds the
            // SequenceName field, and "ALPHA" finds "Alpha run".
            Assert.Equal(new[] { "Alpha run" }, Names("sequencename:contains:ALPHA"));
            Assert.Equal(new[] { "Beta run" }, Names("SequenceName:notcontains:alpha"));
            Assert.Equal(new[] { "Beta run" }, Names("submittedby:equals:bob"));
            // A comma separates clauses within one filter string.
            Assert.Equal(new[] { "Alpha run" }, Names("sequencename:startswith:al,status:endswith:ted"));
            Assert.Equal(new[] { "Beta run" }, Names("EventValue:contains:beta"));
            Assert.Equal(new[] { "Alpha run" }, Names("EventValue:notcontains:beta"));
            // The "." in "a.p" is matched as a literal character. As a pattern it would match
            // "Alp" in Alpha run, so the empty result shows it is not treated as one.
            Assert.Empty(Names("sequencename:contains:a.p"));
        }

        [Fact]
        public void CompletedStatusErrorMeansRunsWithErrors()
        {
            // For completedstatus, "error" selects runs that recorded errors, so only Alpha run
            // matches. "success" matches both runs, so notcontains:success leaves nothing.
            Assert.Equal(new[] { "Alpha run" }, Names("completedstatus:contains:error"));
            Assert.Equal(new[] { "Beta run", "Alpha run" }, Names("completedstatus:equals:success"));
            Assert.Empty(Names("completedstatus:notcontains:success"));
        }

        [Fact]
        public void DateFiltersUseWholeDays()
        {
            // Date values use the same unit as Events.Day and compare by whole day. equals Day*10
            // selects the run on that day, and greaterthan selects runs on later days.
            Assert.Equal(new[] { "Alpha run" }, Names("submittedtime:equals:" + Events.Day * 10));
            Assert.Equal(new[] { "Beta run" }, Names("submittedtime:greaterthan:" + Events.Day * 10));
            Assert.Equal(new[] { "Alpha run" }, Names("starttime:lessthan:" + Events.Day * 12));
            Assert.Equal(new[] { "Alpha run" }, Names("completedtime:inrange:" + Events.Day * 10 + ":" + Events.Day * 11));
            // inrange includes both end days, so Day*10 to Day*12 takes in both runs.
            Assert.Equal(2, Names("submittedtime:inrange:" + Events.Day * 10 + ":" + Events.Day * 12).Count);
        }

        [Fact]
        public void SampleCountFiltersUseCompletedCountOnlyForCompletedRuns()
        {
            // Per the fact's name, completed runs are filtered on their completed sample count.
            // The thresholds show Alpha run at 8 and Beta run at 5: 5 passes both
            // greaterthanorequal:5 and lessthanorequal:5, and inrange 4:6 selects Beta run alone.
            Assert.Equal(new[] { "Alpha run" }, Names("samplecounttotal:greaterthan:6"));
            Assert.Equal(new[] { "Beta run" }, Names("samplecounttotal:lessthan:6"));
            Assert.Equal(new[] { "Alpha run" }, Names("samplecounttotal:equals:8"));
            Assert.Equal(new[] { "Beta run" }, Names("samplecounttotal:inrange:4:6"));
            Assert.Equal(new[] { "Beta run", "Alpha run" }, Names("samplecounttotal:greaterthanorequal:5"));
            Assert.Equal(new[] { "Beta run" }, Names("samplecounttotal:lessthanorequal:5"));
        }

        [Fact]
        public void ProcessingTimeIsFilteredInMemoryBeforeTotalsAndCount()
        {
            // A Sequence event with no detail is added so the in-memory processing-time filter is
            // checked against an event that lacks the field.
            _dal.InsertEvent(new InstrumentEvent { DeviceId = _deviceId, EventCategory = EventCategory.Sequence });
            var result = _dal.GetByDeviceIdPaged(_deviceId, null, "totalprocessingtimeseconds:greaterthan:300", 0, 10);

            Assert.Equal("Alpha run", result.InstrumentEvents.Single().DetailSequenceActivity.SequenceName);
            // The totals are summed after the in-memory filter, so only the one matching run is
            // counted.
            Assert.Equal(1, result.InstrumentRecentActivity.RecentSequenceCount);
            Assert.Equal(1, _dal.GetEventsFilteredCount(_deviceId, "totalprocessingtimeseconds:lessthan:300"));

            var all = _dal.GetRecentEventsByDeviceId(_deviceId);
            // For this filter the method returns the very list instance it was given, not a new
            // list.
            Assert.Same(all, _dal.GetFinalFilteredList(all, "totalprocessingtimeseconds:equals:5"));
        }

        [Fact]
        public void ActivityTotalsSkipOtherCategoriesAndWarnOfRunsWithoutDetail()
        {
            var broken = new InstrumentEvent { Id = "x1", EventCategory = EventCategory.Sequence };
            // Builds the first two sample events, a Sequence event with no detail (Id "x1"), and
            // the fourth sample event. A total of 2 shows that the broken run and the event from
            // another category both stay out of the totals.
            var events = Events.Sample(_deviceId).Take(2).Append(broken).Append(Events.Sample(_deviceId)[3]).ToList();

            var totals = _dal.GetActivityDetails(events);

            Assert.Equal(2, totals.RecentSequenceCount);
            // The run without detail is reported in the log by its Id.
            Assert.Contains(_logger.Messages, m => m.Contains("x1"));
            // A null list yields zeroed totals rather than an exception.
            Assert.Equal(0, _dal.GetActivityDetails(null).RecentSequenceCount);
        }
    }
}
