/*
 * Checks the V2 instrument events store. Like the first-generation facts, each instance seeds the
 * shared sample events under a fresh device id, but here filters and sorts are JSON documents
 * rather than field:operator text. A filter or sort that cannot be parsed as JSON surfaces as an
 * AppException carrying a validation error code. Display names come from stored instrument records
 * instead of being built from the device id.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util;
using Xunit;
using V2 = Brimerel.ICSCommon.Dal.MongoDal.V2;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class InstrumentEventsDalV2Tests
    {
        /// <summary>
        /// Unlike the first-generation store, this one is built without a logger.
        /// </summary>
        private readonly V2.InstrumentEventsDal _dal = new V2.InstrumentEventsDal();
        private readonly string _deviceId = Db.NewId("events2");

        public InstrumentEventsDalV2Tests()
        {
            Db.Init();
            foreach (var e in Events.Sample(_deviceId)) _dal.InsertEvent(e);
        }

        [Fact]
        public void RecordedEventsAreReadBack()
        {
            var beta = Events.Run(_deviceId, "Beta run", "bob", SequenceStatus.Completed, 5, 5, Events.Day * 13, 300);
            // A new object for an existing sequence name replaces the stored Beta run and changes
            // its status, while Delta run is added. The count of 5 shows that only Delta run added
            // a record.
            _dal.InsertOrUpdate(beta);
            _dal.InsertOrUpdate(Events.Run(_deviceId, "Delta run", "dan", SequenceStatus.Running, 1, 0, Events.Day * 14, 1));

            Assert.Equal(SequenceStatus.Completed, _dal.GetBySequenceId(_deviceId, "Beta run").DetailSequenceActivity.Status);
            Assert.Equal(5, _dal.GetEventsByDeviceId(_deviceId).Count);
            Assert.NotNull(_dal.GetBySequenceId(_deviceId, "Delta run").Id);
            // Delta run, at Day*14 the latest time written, comes first from the recent-events
            // query.
            Assert.Equal("Delta run", _dal.GetRecentEventsByDeviceId(_deviceId).First().DetailSequenceActivity.SequenceName);
            // EventTypes lists the categories found for the device, in this order.
            Assert.Equal(new[] { EventCategory.Sequence, EventCategory.DeviceStatus }, _dal.GetEventsSearchSummary(_deviceId).EventTypes);
        }

        [Fact]
        public void DisplayNamesComeFromTheInstruments()
        {
            // The station name stored on the instrument record is what the display-name lookup
            // returns.
            new InstrumentInfoDal(new ListLogger()).Insert(new InstrumentInfo { DeviceId = _deviceId, AcquisitionStationName = "Station " + _deviceId });

            Assert.Equal(new[] { "Station " + _deviceId }, _dal.GetDisplayNamesByDeviceIds(new List<string> { _deviceId }));
        }

        [Fact]
        public void JsonFilterSortAndPageWithCountAndTotals()
        {
            // Filter keys are document field paths. EventCategory can be given as an array, as
            // here, or as a single string, as in the count query below.
            var filter = "{\"EventCategory\": [\"Sequence\"], \"DetailSequenceActivity.SubmittedBy\": \"ann\"}";
            var page = _dal.GetByDeviceIdPaged(_deviceId, "{\"DetailSequenceActivity.SubmittedTime\": 1}", filter, 0, 1);

            // FilteredRecordCount holds every match (2) even though limit 1 returns only the
            // earliest-submitted run.
            Assert.Equal(2, page.FilteredRecordCount);
            Assert.Equal("Alpha run", page.InstrumentEvents.Single().DetailSequenceActivity.SequenceName);
            // The totals are summed over both matching runs, not just the one returned on the
            // page.
            Assert.Equal(8, page.InstrumentRecentActivity.RecentSampleCount);
            Assert.Equal(2, page.InstrumentRecentActivity.RecentErrorsCount);
            Assert.Equal(10, page.InstrumentRecentActivity.RecentMinutesOfUse);
            Assert.Equal(3, _dal.GetEventsFilteredCount(_deviceId, "{\"EventCategory\": \"Sequence\"}"));

            var all = _dal.GetByDeviceIdPaged(_deviceId, null, null);
            // With no filter the count is left at 0 rather than worked out, and the default order
            // puts Beta run first.
            Assert.Equal(0, all.FilteredRecordCount);
            Assert.Equal("Beta run", all.InstrumentEvents.First().DetailSequenceActivity.SequenceName);
            // Unfiltered totals cover all three sequence runs.
            Assert.Equal(3, all.InstrumentRecentActivity.RecentSequenceCount);
        }

        [Fact]
        public void UnparsableFilterOrSortIsAValidationError()
        {
            // Malformed JSON is reported with ErrorCodes.ValidationError, whether it is in the
            // filter, in the sort, or passed to the count query.
            Assert.Equal(ErrorCodes.ValidationError, Assert.Throws<AppException>(() => _dal.GetByDeviceIdPaged(_deviceId, null, "{oops", 0, 1)).ErrorCode);
            Assert.Throws<AppException>(() => _dal.GetByDeviceIdPaged(_deviceId, "not json", null, 0, 1));
            Assert.Throws<AppException>(() => _dal.GetEventsFilteredCount(_deviceId, "{oops"));
        }
    }
}
