/*
 * Manages the logbook custom events kept in each device's InstrumentSettings document in MongoDB,
 * one document per DeviceId. Adding events creates the settings document when it is missing and
 * then overwrites only the CustomEvents field, while enabling or deleting an event edits the
 * loaded document in memory and replaces it whole. Event names are matched case-insensitively
 * through FindByName, which also treats a missing list as having no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MongoDB.Driver;

using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Basic;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public class InstSettingsDal : IInstSettingsDal
    {
        /// <summary>
        /// Names are compared case-insensitively, so with "Pump" stored, adding "pump" either
        /// throws before anything is written or, when showDuplicateError is false, is skipped; a
        /// name repeated within newCustomEventList is caught the same way, since each added event
        /// joins the list being searched.
        /// </summary>
        public void AddCustomEvent(string deviceId, List<LogbookCustomEvent> newCustomEventList, bool showDuplicateError = true)
        {
            // Inserting a default document first ensures the UpdateOne filter below finds a
            // document to update.
            var instrumentSettings = GetOrCreateDefaultInstrumentSettingsByDeviceId(deviceId);
            var existingCustomEvents = instrumentSettings.CustomEvents ?? new List<LogbookCustomEvent>();

            foreach (var customEvent in newCustomEventList)
            {
                if (FindByName(existingCustomEvents, customEvent.Name) == null)
                {
                    existingCustomEvents.Add(customEvent);
                }
                else if (showDuplicateError)
                {
                    throw new CustomException("Custom event with name '" + customEvent.Name + "' already defined", ExceptionCodes.CustomEventNameAlreadyUsed);
                }
            }

            var filter = Builders<InstrumentSettings>.Filter.Where(m => m.DeviceId == deviceId);
            // Set writes only the CustomEvents field, leaving other settings in the stored
            // document untouched.
            var update = Builders<InstrumentSettings>.Update.Set(m => m.CustomEvents, existingCustomEvents);
            MongoCnn.InstSettingsCollection.UpdateOne(filter, update);
        }



        public InstrumentSettings GetInstrumentSettingsByDeviceId(string deviceId)
        {
           return MongoCnn.InstSettingsCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault();
        }

        public bool SetEnabledForLogbookCustomEvent(string deviceId, string customEventName, bool isEnabled)
        {
            // Unlike AddCustomEvent, no settings document is created here; a missing one gives
            // false.
            var instrumentSettings = GetInstrumentSettingsByDeviceId(deviceId);
            if (instrumentSettings == null)
            {
                return false;
            }

            var existingCustomEvent = FindByName(instrumentSettings.CustomEvents, customEventName);
            if (existingCustomEvent == null)
            {
                return false;
            }

            // FindByName returns the element held in instrumentSettings.CustomEvents, so this
            // change is carried by the ReplaceOne that follows.
            existingCustomEvent.IsEnabled = isEnabled;

            var filter = Builders<InstrumentSettings>.Filter.Where(m => m.DeviceId == deviceId);
            var result = MongoCnn.InstSettingsCollection.ReplaceOne(filter, instrumentSettings);
            return result.IsAcknowledged;
        }

        public bool DeleteCustomEvent(string deviceId, string customEventName)
        {
            var instrumentSettings = GetInstrumentSettingsByDeviceId(deviceId);
            if (instrumentSettings == null)
            {
                return false;
            }

            var existingCustomEvent = FindByName(instrumentSettings.CustomEvents, customEventName);
            if (existingCustomEvent == null)
            {
                return false;
            }
            // CustomEvents cannot be null here because FindByName found an event in it.
            instrumentSettings.CustomEvents.Remove(existingCustomEvent);
            var filter = Builders<InstrumentSettings>.Filter.Where(m => m.DeviceId == deviceId);
            var result = MongoCnn.InstSettingsCollection.ReplaceOne(filter, instrumentSettings);
            return result.IsAcknowledged;
        }

        private InstrumentSettings GetOrCreateDefaultInstrumentSettingsByDeviceId(string deviceId)
        {
            // Loads the stored settings or, if none exist, inserts a document holding only the
            // DeviceId and returns that new object.
            var instrumentSettings = GetInstrumentSettingsByDeviceId(deviceId);
            if (instrumentSettings == null)
            {
                instrumentSettings = new InstrumentSettings() { DeviceId = deviceId };
                MongoCnn.InstSettingsCollection.InsertOne(instrumentSettings);
            }
            return instrumentSettings;
        }

        private LogbookCustomEvent FindByName(List<LogbookCustomEvent> customEventsList, string customEventName)
        {
            // A null list gives null; customEventName must not be null because Equals is called on
            // it, while events with a null Name never match.
            return customEventsList?.FirstOrDefault(m => customEventName.Equals(m.Name, StringComparison.OrdinalIgnoreCase));
        }



    }
}
