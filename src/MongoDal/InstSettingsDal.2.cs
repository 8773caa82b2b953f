using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
   public interface IInstSettingsDal
    {
        InstrumentSettings GetInstrumentSettingsByDeviceId(string deviceId);
        bool SetEnabledForLogbookCustomEvent(string deviceId, string customEventName, bool isEnabled);
        bool DeleteCustomEvent(string deviceId, string customEventName);
        void AddCustomEvent(string deviceId, List<LogbookCustomEvent> newCustomEventList, bool showDuplicateError = true);
    }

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
            var result = MongoInstance.InstSettings.Find(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId)
            ).FirstOrDefault();

            return result;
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
            UpdateResult status = MongoInstance.InstSettings.UpdateOne(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId) &
                Builders<InstrumentSettings>.Filter.Eq("LogbookCustomEvents.CustomEventName", customEventName),
                Builders<InstrumentSettings>.Update.Set("LogbookCustomEvents.$.Enabled", isEnabled.ToString())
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
            UpdateResult status = MongoInstance.InstSettings.UpdateOne(
                Builders<InstrumentSettings>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstrumentSettings>.Update.PullFilter(f => f.LogbookCustomEvents, d => d.CustomEventName == customEventName)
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
                MongoInstance.InstSettings.InsertOne(
                    new InstrumentSettings(deviceId, newCustomEventList)
                );
                return;
            }

            foreach (LogbookCustomEvent newCustomEvent in newCustomEventList)
            {
                if(instSettings.LogbookCustomEvents.FirstOrDefault(d => d.CustomEventName == newCustomEvent.CustomEventName) != null)
                {
                    if (showDuplicateError)
                        throw new AppException(ErrorCodes.DuplicateCustomEvent,
                            "Custom Event with same name already exists.",
                            $"Custom Name: {newCustomEvent.CustomEventName}");
                    continue;
                }

                var update = Builders<InstrumentSettings>.Update.AddToSet(d => d.LogbookCustomEvents, newCustomEvent);
                var result = MongoInstance.InstSettings.UpdateOne(filter, update);
                if (result.ModifiedCount != 1)
                {
                    throw new AppException(ErrorCodes.DbSaveFailed);
                }
            }
        }
        #endregion
    }
}
