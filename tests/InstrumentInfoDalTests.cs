/*
 * Exercises the instrument registration store. Each fact registers a new instrument through
 * Register, then reads it back or changes it through the store's lookup, state, detail, timezone,
 * archive and delete calls. Register fills the identity fields with fresh ids so facts never share
 * records, and an optional callback lets a fact adjust the record before it is inserted. The state
 * facts check which fields survive later partial updates and which are cleared or backdated on
 * disconnect.
 */
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Dal.Connection;
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class InstrumentInfoDalTests
    {
        /// <summary>
        /// Captures the store's messages so the timezone fact can check the "TimeZone not found"
        /// entry.
        /// </summary>
        private readonly ListLogger _logger = new ListLogger();
        private readonly InstrumentInfoDal _dal;

        public InstrumentInfoDalTests()
        {
            Db.Init();
            _dal = new InstrumentInfoDal(_logger);
        }

        private string Register(Action<InstrumentInfo> setUp = null)
        {
            // Fresh device and user ids keep each registration separate. The station name is fixed
            // so the name lookup below has a known value to match.
            var info = new InstrumentInfo { DeviceId = Db.NewId("inst"), UserId = Db.NewId("user"), AcquisitionStationName = "Station A", RegistrationDate = DateTime.UtcNow };
            // The callback runs before Insert, so fields such as timezone, serial number or
            // machine name are stored with the record.
            setUp?.Invoke(info);
            _dal.Insert(info);
            return info.DeviceId;
        }

        [Fact]
        public void RegisteredInstrumentIsFoundByItsKeys()
        {
            var id = Register(i => { i.MsSerialNumber = i.DeviceId + "-sn"; i.MachineName = i.DeviceId + "-pc"; });
            var user = _dal.GetByDeviceId(id).UserId;

            Assert.Single(_dal.GetByDeviceIds(new List<string> { id }));
            Assert.Single(_dal.GetByUserId(user));
            // The lookup by station name ignores case: "station a" finds "Station A".
            Assert.Equal(id, _dal.GetInstrumentNameByUserId(user, "station a").DeviceId);
            Assert.Equal("Station A", _dal.GetLinkedInstrumentsByDeviceIds(new List<string> { id })[0].InstrumentName);
            // Only instruments registered after the cutoff are returned, and a minute back covers
            // the one just inserted.
            Assert.Contains(_dal.GetRecentlyRegisteredInstruments(DateTime.UtcNow.AddMinutes(-1)), i => i.DeviceId == id);
            Assert.Single(_dal.GetByMsSerialNumber(id + "-sn"));
            Assert.Contains(id, _dal.GetAllDeviceIds());
            Assert.Equal(user, _dal.GetRegisteringUserId(id));
            Assert.Contains(id + "-pc", _dal.GetTotalUniqueRegisteredMachineNames(true));
            Assert.Null(_dal.GetByDeviceId(Db.NewId("none")));
        }

        [Fact]
        public void StateIsKeptAndClearedOnDisconnect()
        {
            var id = Register();
            var estimate = new RuntimeEstimate();
            _dal.UpdateState(id, new UpdateInstrumentState { ActiveUser = "ann", RunManagerStatus = new RunManagerStatus(), AcqQueue = new AcqQueue(), UpdateRuntimeEstimate = new UpdateRuntimeEstimate { RuntimeEstimate = estimate } });
            var state = _dal.GetByDeviceId(id);
            Assert.Equal("ann", state.ActiveUser);
            // Storing a RunManagerStatus stamps SchemaVersion 1 on it.
            Assert.Equal(1, state.RunManagerStatus.SchemaVersion);
            Assert.NotNull(state.RuntimeEstimate);

            // A later update that carries no runtime estimate leaves the stored estimate in place.
            _dal.UpdateState(id, new UpdateInstrumentState { ActiveUser = "bob" });
            Assert.NotNull(_dal.GetByDeviceId(id).RuntimeEstimate);

            // Disconnect clears the active user and the runtime estimate, and it sets
            // InstrumentStatusLastUpdated more than four minutes back.
            _dal.UpdateStateOnDisconnect(id);
            var gone = _dal.GetByDeviceId(id);
            Assert.Null(gone.ActiveUser);
            Assert.Null(gone.RuntimeEstimate);
            Assert.True(gone.InstrumentStatusLastUpdated < DateTime.UtcNow.AddMinutes(-4));
        }

        [Fact]
        public void DetailsAreUpdated()
        {
            var id = Register();
            // Each call changes different fields, and the single read that follows checks that
            // they all persist together.
            _dal.UpdateUserDetails(id, "carl", "p-carl");
            _dal.UpdateAlmanacState(id);
            _dal.UpdateAcquisitionStationName(id, "Station B");
            _dal.UpdateLocationAndName(id, new UpdateInstrumentLocationRequest { AcqStationLocation = "Lab 2" });
            _dal.UpdateInstrumentsConfigured(id, new UpdateInstConfiguredRequest { Configured = new List<InstConfigured> { new InstConfigured() }, FirstMassSpecImageName = "ms.png", MSSerialNumber = "SN9" });
            _dal.UpdateAgentVersion(id, "2.1");
            _dal.UpdateLastErrorEvent(id, "pump", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));
            _dal.UpdateServiceBundleUploadStatus(id, new ServiceBundleExecutionStatus());
            _dal.InsertEulaAcceptance(id, "carl", "carl@example.com");

            var info = _dal.GetByDeviceId(id);
            Assert.Equal(("carl", "p-carl", "Station B", "Lab 2", "2.1", "pump"), (info.ActiveUser, info.ActiveUserPrincipalId, info.AcquisitionStationName, info.Location, info.AgentVersion, info.LastErrorEventValue));
            Assert.True(_dal.GetAlmanacState(id));
            Assert.True(info.IsEulaAccepted);
            Assert.Equal("carl@example.com", info.EulaAcceptedEmailId);
            Assert.NotNull(info.ServiceBundleExecutionStatus);
            var configured = _dal.GetConfiguredInstruments(id);
            Assert.Equal(("ms.png", "SN9", 1), (configured.FirstMassSpecImageName, configured.MSSerialNumber, configured.Instruments.Count));
            Assert.False(info.NoInstrumentConfigured);

            // Passing null as the configuration marks the instrument as having none configured.
            _dal.UpdateInstrumentsConfigured(id, null);
            Assert.True(_dal.GetByDeviceId(id).NoInstrumentConfigured);
            // With no flag given, UpdateAlmanacState sets the state to true; passing false clears
            // it.
            _dal.UpdateAlmanacState(id, false);
            Assert.False(_dal.GetAlmanacState(id));
        }

        [Fact]
        public void TimeZoneTellsDaylightSavingNow()
        {
            // The stored IsDST of true is not what comes back. The flag is worked out on read for
            // the current moment, so the expected value comes from the system zone.
            var id = Register(i => i.InstTimeZoneInfo = new InstTimeZoneInfo { Id = "America/New_York", SupportsDaylightSavingTime = true, IsDST = true });
            // An unknown zone id is returned as stored, and "TimeZone not found" is logged.
            var badId = Register(i => i.InstTimeZoneInfo = new InstTimeZoneInfo { Id = "Nowhere/Zone", SupportsDaylightSavingTime = true });

            var expected = TimeZoneInfo.FindSystemTimeZoneById("America/New_York").IsDaylightSavingTime(DateTime.UtcNow);
            Assert.Equal(expected, _dal.GetTimezoneByDeviceId(id).IsDST);
            Assert.Equal("Nowhere/Zone", _dal.GetTimezoneByDeviceId(badId).Id);
            Assert.Contains("TimeZone not found", _logger.Messages);
            // An instrument registered without timezone info gives null.
            Assert.Null(_dal.GetTimezoneByDeviceId(Register()));
        }

        [Fact]
        public void ArchiveMovesTheInstrumentAndDeleteRemovesIt()
        {
            var id = Register();
            // Archiving removes the record from the main collection and keeps a copy in the
            // unregistered collection, with IsArchived set and the comment saved.
            _dal.MoveToArchive(id, "returned");

            Assert.Null(_dal.GetByDeviceId(id));
            var archived = MongoCnn.zUnregistered_InstInfoCollection.Find(i => i.DeviceId == id).Single();
            Assert.True(archived.IsArchived);
            Assert.Equal("returned", archived.ArchiveComment);

            var other = Register();
            // Delete returns the number of records removed: 1 the first time and 0 once the record
            // is gone.
            Assert.Equal(1, _dal.Delete(other));
            Assert.Equal(0, _dal.Delete(other));
        }
    }
}
