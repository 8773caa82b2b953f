using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class InstrumentInfoDalTests
    {
        private readonly InstrumentInfoDal _dal = new InstrumentInfoDal(new ListLogger());

        public InstrumentInfoDalTests() => Db.Init();

        [Fact]
        public void RegisteredInstrumentIsFoundByItsKeys()
        {
            var id = Db.NewId("reg");
            var user = Db.NewId("user");
            _dal.Insert(new InstrumentInfo { DeviceId = id, UserId = user, AcquisitionStationName = "Station A", MsSerialNumber = id + "-sn", RegistrationDate = DateTime.UtcNow });

            Assert.Equal(user, _dal.GetByDeviceId(id).UserId);
            Assert.Single(_dal.GetByDeviceIds(new List<string> { id }));
            Assert.Single(_dal.GetByUserId(user));
            Assert.Equal(id, _dal.GetInstrumentNameByUserId(user, "station a").DeviceId);
            Assert.Equal("Station A", _dal.GetLinkedInstrumentsByDeviceIds(new List<string> { id })[0].InstrumentName);
            Assert.Contains(_dal.GetRecentlyRegisteredInstruments(DateTime.UtcNow.AddMinutes(-1)), i => i.DeviceId == id);
            Assert.Single(_dal.GetByMsSerialNumber(id + "-sn"));
            Assert.Contains(id, _dal.GetAllDeviceIds());
            Assert.Equal(user, _dal.GetRegisteringUserId(id));
        }
    }
}
