/*
 * Gathers the smaller stores that each keep one kind of record: numbered command queues, counters,
 * the single dynamic settings document, logbook custom events, notification settings, realtime
 * chromatogram data, connectivity history, startup and schema-history records, migration helpers
 * and the job log. Most facts use fresh ids so they stay independent. Facts that count documents
 * in a shared collection either drop it first or measure against a starting count.
 * First-generation and V2 stores are checked side by side, and the facts pin their differences in
 * numbering, error types and empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;
using V2 = Brimerel.ICSCommon.Dal.MongoDal.V2;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class StoreTests
    {
        public StoreTests() => Db.Init();

        /// <summary>
        /// Builds custom events that carry only a name.
        /// </summary>
        private static List<LogbookCustomEvent> CustomEvents(params string[] names) =>
            names.Select(n => new LogbookCustomEvent { Name = n }).ToList();

        [Fact]
        public void CommandsAreNumberedPerDeviceAndFetchedWhenUnseen()
        {
            // The command store is given the counter store it uses to number each device's
            // messages.
            var dal = new InstCommandDal(new AutoIncDal());
            var id = Db.NewId("cmd");
            dal.Insert(id, new InstCommand { CommandName = "start" });
            var second = dal.Insert(id, new InstCommand { CommandName = "stop" });

            // Message ids count from 1 for each device, so the second command gets 2.
            Assert.Equal(2, second.Id.MessageId);
            // Unseen messages are those after the given id, so asking after 1 returns only the
            // second.
            Assert.Equal("stop", dal.GetUnseenCommandMessages(id, 1).Single().InstCommand.CommandName);
            // With nothing unseen this store returns null, whereas the V2 store returns an empty
            // list.
            Assert.Null(dal.GetUnseenCommandMessages(id, 2));
            // A null device id throws ArgumentNullException, and a null command throws
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => dal.Insert(null, new InstCommand()));
            Assert.Throws<ArgumentException>(() => dal.Insert(id, null));
        }

        [Fact]
        public void V2CommandsAreNumberedPerDeviceAndFetchedInOrder()
        {
            var dal = new V2.InstCommandDal();
            var id = Db.NewId("cmd2");
            dal.Insert(id, new InstCommand { CommandName = "start" });
            dal.Insert(id, new InstCommand { CommandName = "stop" });

            // Asked for messages after 0, V2 returns both in id order.
            Assert.Equal(new long[] { 1, 2 }, dal.GetUnseenCommandMessages(id, 0).Select(m => m.Id.MessageId));
            Assert.Empty(dal.GetUnseenCommandMessages(id, 2));
        }

        [Fact]
        public void AutoIncrementReservesBlocks()
        {
            var dal = new AutoIncDal();
            var id = Db.NewId("inc");
            // Reserving a block of 5 on a new counter returns its last number, 5, so the next
            // single id is 6.
            Assert.Equal(5, dal.NextAutoIncrementId(id, 5));
            Assert.Equal(6, dal.NextAutoIncrementIdAsInt(id));
            // Block sizes of 0 and 1000 are out of range and throw.
            Assert.Throws<ArgumentException>(() => dal.NextAutoIncrementId(id, 0));
            Assert.Throws<ArgumentException>(() => dal.NextAutoIncrementId(id, 1000));
            // Each store names its per-device command counter differently, as the two expected ids
            // show.
            Assert.Equal("instcommand_d1", dal.InstCommandAutoIncId("d1"));

            var v2 = new V2.AutoIncDal();
            var id2 = Db.NewId("inc2");
            // V2 instead returns the first number of the block: 1 for a block of 5, so its next id
            // is 6.
            Assert.Equal(1, v2.NextAutoIncrementId(id2, 5));
            Assert.Equal(6, v2.NextAutoIncrementIdAsInt(id2, 0));
            Assert.Equal("InstCommandLastMessageId-d1", v2.InstCommandAutoIncId("d1"));
        }

        [Fact]
        public void DynamicSettingsAreOneDocument()
        {
            var dal = new AppSettingsDynamicDal();
            // Whatever Id the caller sets, the document read back has Id "primary" and the later
            // value 9, so the second Replace overwrote the first.
            dal.Replace(new AppSettingsDynamic { Id = "other", ServiceBundle = new ServiceBundleCleanUpSettings { DeleteFilesOlderThanDays = 7 } });
            dal.Replace(new AppSettingsDynamic { ServiceBundle = new ServiceBundleCleanUpSettings { DeleteFilesOlderThanDays = 9 } });

            Assert.Equal(("primary", 9), (dal.Get().Id, dal.Get().ServiceBundle.DeleteFilesOlderThanDays));
        }

        [Fact]
        public void V2DynamicSettingsAreOneDocument()
        {
            // Dropping the collection lets the null check and the exact document count start from
            // nothing.
            MongoCnn.DropCollection("appsetting");
            var dal = new V2.AppSettingsDynamicDal();
            Assert.Null(dal.Get());
            dal.Replace(new AppSettingsDynamic { ServiceBundle = new ServiceBundleCleanUpSettings { SystemAccountUserName = "a" } });
            dal.Replace(new AppSettingsDynamic { ServiceBundle = new ServiceBundleCleanUpSettings { SystemAccountUserName = "b" } });

            Assert.Equal("b", dal.Get().ServiceBundle.SystemAccountUserName);
            // Two replacements leave a single document.
            Assert.Equal(1, MongoCnn.AppSettingCollection.CountDocuments(FilterDefinition<AppSettingsDynamic>.Empty));
        }

        [Fact]
        public void CustomEventsAreAddedOnceEnabledAndDeleted()
        {
            var dal = new InstSettingsDal();
            var id = Db.NewId("set");
            dal.AddCustomEvent(id, CustomEvents("Pump", "Lamp"));

            // Names are compared without case, so "pump" collides with "Pump" and throws
            // CustomEventNameAlreadyUsed.
            Assert.Equal(ExceptionCodes.CustomEventNameAlreadyUsed, Assert.Throws<CustomException>(() => dal.AddCustomEvent(id, CustomEvents("Oven", "pump"))).Code);
            // With the flag false, duplicates are skipped and new names are appended in order.
            dal.AddCustomEvent(id, CustomEvents("Oven", "pump"), false);
            Assert.Equal(new[] { "Pump", "Lamp", "Oven" }, dal.GetInstrumentSettingsByDeviceId(id).CustomEvents.Select(e => e.Name));

            // The name is matched without case. An unknown name or device gives false.
            Assert.True(dal.SetEnabledForLogbookCustomEvent(id, "LAMP", true));
            Assert.True(dal.GetInstrumentSettingsByDeviceId(id).CustomEvents[1].IsEnabled);
            Assert.False(dal.SetEnabledForLogbookCustomEvent(id, "none", true));
            Assert.False(dal.SetEnabledForLogbookCustomEvent(Db.NewId("none"), "Lamp", true));
            // Deleting also matches without case, and a second delete returns false.
            Assert.True(dal.DeleteCustomEvent(id, "pump"));
            Assert.False(dal.DeleteCustomEvent(id, "pump"));
            Assert.Equal(2, dal.GetInstrumentSettingsByDeviceId(id).CustomEvents.Count);
        }

        [Fact]
        public void V2CustomEventsAreAddedOnceEnabledAndDeleted()
        {
            var dal = new V2.InstSettingsDal();
            var id = Db.NewId("set2");
            dal.AddCustomEvent(id, CustomEvents("Pump"));
            dal.AddCustomEvent(id, CustomEvents("Lamp"));

            // V2 reports a duplicate name as an AppException with DuplicateCustomEvent.
            Assert.Equal(ErrorCodes.DuplicateCustomEvent, Assert.Throws<AppException>(() => dal.AddCustomEvent(id, CustomEvents("Pump"))).ErrorCode);
            dal.AddCustomEvent(id, CustomEvents("Pump", "Oven"), false);
            Assert.Equal(new[] { "Pump", "Lamp", "Oven" }, dal.GetInstrumentSettingsByDeviceId(id).CustomEvents.Select(e => e.Name));

            Assert.True(dal.SetEnabledForLogbookCustomEvent(id, "Lamp", true));
            // V2 returns false when the flag already holds the requested value.
            Assert.False(dal.SetEnabledForLogbookCustomEvent(id, "Lamp", true));
            Assert.True(dal.GetInstrumentSettingsByDeviceId(id).CustomEvents[1].IsEnabled);
            Assert.True(dal.DeleteCustomEvent(id, "Pump"));
            Assert.False(dal.DeleteCustomEvent(id, "Pump"));
        }

        [Fact]
        public void NotifySettingsAreAddedUpdatedAndRemoved()
        {
            var dal = new NotifySettingsDal();
            var id = Db.NewId("notify");
            // A device with no settings document gives a null count, not 0.
            Assert.Null(dal.GetNotifySettingsCount(id));
            dal.AddNotifySettings(id, new List<UserNotificationSetting> { new UserNotificationSetting { Email = "ann@x.org" } });
            dal.AddNotifySettings(id, new List<UserNotificationSetting> { new UserNotificationSetting { Email = "bob@x.org" } });
            // The email is matched without case and the entry's flags are replaced; flags left
            // unset come back false.
            dal.UpdateUserNotifySetting(id, new UserNotificationSetting { Email = "BOB@x.org", ErrorEvent = true, ServiceBundleErrorEvent = true });

            var bob = dal.GetNotifySettingsByDeviceId(id).Settings.Single(s => s.Email == "bob@x.org");
            Assert.True(bob.ErrorEvent && bob.ServiceBundleErrorEvent && !bob.SequenceCompleteEvent);
            Assert.Equal(2, dal.GetNotifySettingsCount(id));
            Assert.True(dal.CheckUserEntryForDevice(id, "ann@x.org"));

            dal.RemoveUserFromNotifySetting(id, "ann@x.org");
            Assert.False(dal.CheckUserEntryForDevice(id, "ann@x.org"));
            Assert.Equal(1, dal.GetNotifySettingsCount(id));
            // Updating an email with no entry adds one. For a device with no document, the update
            // creates the document.
            dal.UpdateUserNotifySetting(id, new UserNotificationSetting { Email = "dan@x.org", ErrorEvent = true });
            Assert.True(dal.GetNotifySettingsByDeviceId(id).Settings.Single(s => s.Email == "dan@x.org").ErrorEvent);

            var other = Db.NewId("notify");
            dal.UpdateUserNotifySetting(other, new UserNotificationSetting { Email = "carl@x.org", SequenceCompleteEvent = true });
            Assert.True(dal.GetNotifySettingsByDeviceId(other).Settings.Single().SequenceCompleteEvent);
        }

        [Fact]
        public void RealtimeChromatogramGivesNewPointsAndRollsOver()
        {
            var dal = new RealtimeChroDal();
            var id = Db.NewId("chro");
            ChroDataPoint Point(double t) => new ChroDataPoint { Time = t, Intensity = t * 10 };
            // The stored plot holds points at times 1 and 2, and the push appends a point at time
            // 3.
            dal.Replace(new RealTimeChroData { DeviceID = id, State = "Acquiring", ChroPlotData = new ChroPlotData { Title = "raw1", Points = new List<ChroDataPoint> { Point(1), Point(2) }, FileEndTime = 2 } });
            dal.PushChroPoints(id, new RTAddPoints { AdditionalPoints = new List<ChroDataPoint> { Point(3) }, LastReadScan = 30, FileEndTime = 2.5, MaxIntensity = 30 });

            // Given time 2 and the current title, only points after time 2 come back, which is the
            // pushed point. LastReadScan comes from the push.
            var fresh = dal.GetByDeviceId(id, 2f, "raw1");
            Assert.Equal(new[] { 3.0 }, fresh.Points.Select(p => p.Time));
            Assert.Equal(3, fresh.FileEndTime);
            Assert.Equal(30, fresh.LastReadScan);
            Assert.Null(fresh.DiagnosticMessage);

            // A title that differs from the stored one returns all three points along with a
            // diagnostic message.
            var rolled = dal.GetByDeviceId(id, 2f, "raw0");
            Assert.Equal(3, rolled.Points.Count());
            Assert.NotNull(rolled.DiagnosticMessage);
            Assert.Equal(3, dal.GetChroPointsCount(id));
            // The overload without time or title returns the stored document itself.
            Assert.Equal("raw1", dal.GetByDeviceId(id).ChroPlotData.Title);

            dal.Delete(id);
            // After Delete, both the point query and the count return null.
            Assert.Null(dal.GetByDeviceId(id, 0f, null));
            Assert.Null(dal.GetChroPointsCount(id));
        }

        [Fact]
        public void ConnectivityHistoryIsOnePerDeviceAndDate()
        {
            var dal = new ReportDal();
            var id = Db.NewId("conn");
            var date = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // A second write for the same device and date updates the existing record: still one
            // document with the same Id.
            dal.InsertOrUpdateCloudConnHistory(new InstConnectivityHistory { DeviceId = id, Date = date });
            var first = dal.GetByDeviceIdAndDate(id, date);
            dal.InsertOrUpdateCloudConnHistory(new InstConnectivityHistory { DeviceId = id, Date = date });

            Assert.Equal(1, MongoCnn.InstConnectivityHistory.CountDocuments(h => h.DeviceId == id));
            Assert.Equal(first.Id, dal.GetByDeviceIdAndDate(id, date).Id);
            Assert.Null(dal.GetByDeviceIdAndDate(id, date.AddDays(1)));
        }

        [Fact]
        public void StartupRecordKeepsSchemaAndAppVersion()
        {
            MongoCnn.DropCollection("appstartup");
            var dal = new AppStartupDal();
            // Initialize creates the startup record, the two updates change it in place, and the
            // environment read back is "local".
            var started = dal.Initialize();
            dal.UpdateDbSchemaVersion(5);
            dal.UpdateAppVersion("9.9");

            var stored = dal.Get();
            Assert.Equal((started.Id, started.AppName, 5, "9.9", "local"), (stored.Id, stored.AppName, stored.DbSchemaVersion, stored.AppVersion, stored.Environment));
        }

        [Fact]
        public void SchemaHistoryKeepsOneRowPerVersion()
        {
            // With the collection dropped, GetLastVersion starts at 0.
            MongoCnn.DropCollection("appdbschemahistory");
            var dal = new SchemaHistoryDal();
            Assert.Equal(0, dal.GetLastVersion());
            dal.AddtoAppSchemaHistory(new AppDbSchemaHistory { SchemaVersion = 5, IsSuccess = false });
            dal.AddtoAppSchemaHistory(new AppDbSchemaHistory { SchemaVersion = 3, IsSuccess = true });
            // A second entry for version 5 replaces the failed one rather than adding a row.
            dal.AddtoAppSchemaHistory(new AppDbSchemaHistory { SchemaVersion = 5, IsSuccess = true });

            // The last version is the highest, 5, even though 3 was added later.
            Assert.Equal(5, dal.GetLastVersion());
            Assert.True(MongoCnn.AppDbSchemaHistoryCollection.Find(h => h.SchemaVersion == 5).Single().IsSuccess);
            // SchemaUpgradeResult counts as success only when Error is null, so an empty string is
            // still a failure.
            Assert.True(new SchemaUpgradeResult().IsSuccess);
            Assert.False(new SchemaUpgradeResult { Error = "" }.IsSuccess);
        }

        [Fact]
        public void MigrationFindsEventsWithoutDayAndDeletesById()
        {
            var dal = new DBMigrationDal();
            var id = Db.NewId("mig");
            var noDay = new InstrumentEvent { DeviceId = id };
            // Written straight to the collection so one event has no EventDay.
            MongoCnn.InstEventCollection.InsertOne(noDay);
            MongoCnn.InstEventCollection.InsertOne(new InstrumentEvent { DeviceId = id, EventDay = "2026-01-01" });

            Assert.Equal(new[] { noDay.Id }, dal.GetAllNullEventDay().Where(e => e.DeviceId == id).Select(e => e.Id));
            // Deleting by the event's Id leaves only the event that has a day.
            dal.DeleteAllLCandMSMaintainenceTypes(noDay.Id);
            Assert.Single(new InstrumentEventsDal(new ListLogger()).GetEventsByDeviceId(id));
        }

        [Fact]
        public void DataCentreMigrationHistoryIsRecorded()
        {
            // Read as raw documents so that inserts from both store versions are counted in one
            // collection.
            var collection = MongoCnn._database.GetCollection<BsonDocument>("dcmigrationhistory");
            var before = collection.CountDocuments(FilterDefinition<BsonDocument>.Empty);
            new DcMigrationHistoryDal().Insert(new DcMigrationHistoryData());
            new V2.DcMigrationHistoryDal().Insert(new DcMigrationHistoryData());

            // Both versions write to the same collection, so the count rises by 2.
            Assert.Equal(before + 2, collection.CountDocuments(FilterDefinition<BsonDocument>.Empty));
        }

        [Fact]
        public void JobLogIsWrittenWithTime()
        {
            var dal = new JobLogDal();
            var job = Db.NewId("job");
            dal.Log(job, JobLogLevel.Warning, "slow", "d1");
            // LogDone adds an Info entry whose message embeds the record count and the elapsed
            // seconds in the fixed text shown below.
            dal.LogDone(job, 12, 3.5);

            var entries = dal.GetAll().Where(e => e.JobName == job).ToList();
            Assert.Equal(new[] { JobLogLevel.Warning, JobLogLevel.Info }, entries.Select(e => e.Level));
            Assert.Equal("done. records affected:12, elasped:3.5 seconds", entries[1].Message);
            Assert.True(entries.All(e => e.DateTimeUTC > DateTime.UtcNow.AddMinutes(-1)));
        }
    }
}
