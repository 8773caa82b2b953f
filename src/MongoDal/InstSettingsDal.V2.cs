using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
   public interface IInstSettingsDal
    {
        InstrumentSettings GetInstrumentSettingsByDeviceId(string deviceId);
        bool SetEnabledForLogbookCustomEvent(string deviceId, string customEventName, bool isEnabled);
        bool DeleteCustomEvent(string deviceId, string customEventName);
        void AddCustomEvent(string deviceId, List<LogbookCustomEvent> newCustomEventList, bool showDuplicateError = true);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class InstSettingsDal : IInstSettingsDal
    {
        #region Get Operations

        /// <summary>
        /// Returns all Instrument Settings for a given deviceId. 
        /// A NULL can be returned if the Instrument Settings do not exist in DB.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public InstrumentSettings GetInstrumentSettingsByDeviceId(string deviceId)
        {
            return MongoCnn.InstSettingsCollection.Find(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId)
            ).FirstOrDefault();
        }
        #endregion

        #region Log Book (Custom Event) Operations

        /// <summary>
        /// Sets the Enabled for LogBook flag on the given Custom Event.
        /// Returns FALSE if record modification failed or deviceId does not exist or customeventName does not exist. 
        /// Returns TRUE otherwise.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="customEventName"></param>
        /// <param name="isEnabled"></param>
        /// <returns></returns>
        public bool SetEnabledForLogbookCustomEvent(string deviceId, string customEventName, bool isEnabled)
        {
            //Modifies a field in the matching entry of an array field.
            UpdateResult status = MongoCnn.InstSettingsCollection.UpdateOne(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId) &
                Builders<InstrumentSettings>.Filter.Eq("CustomEvents.Name", customEventName),
                Builders<InstrumentSettings>.Update.Set("CustomEvents.$.IsEnabled", isEnabled)
            );

            if (status.ModifiedCount != 1)
                return false;
            return true;
        }


        /// <summary>
        /// Deletes a Custom Event in the given deviceId.
        /// Returns FALSE if record modification failed or deviceId does not exist or customeventName does not exist. 
        /// Returns TRUE otherwise.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="customEventName"></param>
        /// <returns></returns>
        public bool DeleteCustomEvent(string deviceId, string customEventName)
        {
            UpdateResult status = MongoCnn.InstSettingsCollection.UpdateOne(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstrumentSettings>.Update.PullFilter(f => f.CustomEvents, d => d.Name == customEventName)
            );

            if (status.ModifiedCount != 1)
                return false;
            return true;
        }

        /// <summary>
        /// Adds a list of Custom Events for a given deviceId. 
        /// This method will throw an exception when one of the customEvent already exists in DB (probably) and will also exit prematurely. 
        /// Call Get operation to check if a Custom Event can be added.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="newCustomEventList"></param>
        /// <param name="showDuplicateError"></param>
        public void AddCustomEvent(string deviceId, List<LogbookCustomEvent> newCustomEventList, bool showDuplicateError = true)
        {
            var filter = Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId);

            var instSettings = GetInstrumentSettingsByDeviceId(deviceId);
            //If Log book for the instrument does not exist, simply create with the incoming custom event list
            if (instSettings == null)
            {
                //Create a new device log book for the instrument
                MongoCnn.InstSettingsCollection.InsertOne(
                    new InstrumentSettings(deviceId, newCustomEventList)
                );
                return;
            }

            foreach (LogbookCustomEvent newCustomEvent in newCustomEventList)
            {
                if(instSettings.CustomEvents.FirstOrDefault(d => d.Name == newCustomEvent.Name) != null)
                {
                    if (showDuplicateError)
                        throw new AppException(ErrorCodes.DuplicateCustomEvent,
                            "Custom Event with same name already exists.",
                            $"Custom Name: {newCustomEvent.Name}");
                    continue;
                }

                var update = Builders<InstrumentSettings>.Update.AddToSet(d => d.CustomEvents, newCustomEvent);
                var result = MongoCnn.InstSettingsCollection.UpdateOne(filter, update);
                if (result.ModifiedCount != 1)
                {
                    throw new AppException(ErrorCodes.DbSaveFailed);
                }
            }
        }
        #endregion
    }
}
