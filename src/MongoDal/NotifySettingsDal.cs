using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    /// <summary>
    /// Stores one document per device holding a list of per-user settings, keyed by DeviceId; every
    /// method filters on that id.
    /// </summary>
    public class NotifySettingsDal : INotifySettingsDal
    {
        /// <summary>
        /// Get notify settings by deviceId.
        /// </summary>
        /// <param name="deviceId">The deviceId string.</param>
        /// <returns>The InstrumentNotifySettings object.</returns>
        public InstrumentNotifySettings GetNotifySettingsByDeviceId(string deviceId)
        {
            return MongoCnn.InstNotifySettingsCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault();
        }

        /// <summary>
        /// Add notify settings to instrument.
        /// </summary>        
        /// <param name="deviceId">The deviceId string.</param>
        /// <param name="settings">The notify settings list.</param>
        public void AddNotifySettings(string deviceId, List<UserNotificationSetting> settings)
        {
            // A null count means no document exists (or its Settings is null), so the branch
            // decides between appending and creating.
            int? settingsCount = GetNotifySettingsCount(deviceId);
            if (settingsCount != null)
            {
                // PushEach appends without checking for an existing entry with the same Email, so
                // repeated calls can leave duplicates.
                UpdateDefinition<InstrumentNotifySettings> updateDef = Builders<InstrumentNotifySettings>.Update
                    .PushEach(x => x.Settings, settings);
                MongoCnn.InstNotifySettingsCollection.UpdateOne(x => x.DeviceId == deviceId, updateDef);
            }
            else
            {
                var m = new InstrumentNotifySettings
                {
                    DeviceId = deviceId,
                    Settings = settings
                };

                // Upsert with ReplaceOne creates the document when absent; if one appears between
                // the count and this call it is overwritten whole.
                var options = new UpdateOptions { IsUpsert = true };
                MongoCnn.InstNotifySettingsCollection.ReplaceOne(x => x.DeviceId == deviceId, m, options);
            }
        }

        /// <summary>
        /// Remove user from notify setting if user exist 
        /// </summary>        
        /// <param name="deviceId">The deviceId string.</param>
        /// <param name="userId">The userId string.</param>
        public void RemoveUserFromNotifySetting(string deviceId, string userId)
        {
            var settingsCount = GetNotifySettingsCount(deviceId);
            if (settingsCount != null)
            {
                // Removes every entry whose Email equals userId exactly; the match is
                // case-sensitive, unlike the update below.
                UpdateDefinition<InstrumentNotifySettings> updateDef = Builders<InstrumentNotifySettings>.Update
                    .PullFilter(p => p.Settings, f => f.Email == userId);
                MongoCnn.InstNotifySettingsCollection.FindOneAndUpdate(p => p.DeviceId == deviceId, updateDef);
            }
        }

        /// <summary>
        /// Update user's notify setting
        /// </summary>        
        /// <param name="deviceId">The deviceId string.</param>
        /// <param name="setting">The user notify setting.</param>
        public void UpdateUserNotifySetting(string deviceId, UserNotificationSetting setting)
        {
            // A document with an empty list still yields a count of 0, so the update branch is
            // taken and its element match finds nothing; the setting is then appended.
            var count = GetNotifySettingsCount(deviceId);
            if (count.HasValue)
            {
                // The element match is case-insensitive on Email, and it is what lets the
                // positional index below resolve to the matched entry.
                var filter = Builders<InstrumentNotifySettings>
                    .Filter.And(Builders<InstrumentNotifySettings>.Filter.Where(x => x.DeviceId == deviceId),
                    Builders<InstrumentNotifySettings>.Filter.ElemMatch(x => x.Settings, x => x.Email.ToLower() == setting.Email.ToLower()));
                // FirstMatchingElement becomes the positional "$" operator, so only the first entry matching
                // the filter is changed; other fields of that entry are left as they are.
                var update = Builders<InstrumentNotifySettings>.Update
                                .Set(m => m.Settings.FirstMatchingElement().ErrorEvent, setting.ErrorEvent)
                                .Set(m => m.Settings.FirstMatchingElement().SequenceCompleteEvent, setting.SequenceCompleteEvent)
                                .Set(m => m.Settings.FirstMatchingElement().ServiceBundleCompleteEvent, setting.ServiceBundleCompleteEvent)
                                .Set(m => m.Settings.FirstMatchingElement().ServiceBundleErrorEvent, setting.ServiceBundleErrorEvent);

                // If no entry has this Email the filter matches nothing, and the setting is appended
                // as a new entry.
                if (MongoCnn.InstNotifySettingsCollection.UpdateOne(filter, update).MatchedCount == 0)
                {
                    AddNotifySettings(deviceId, new List<UserNotificationSetting>() { setting });
                }
            }
            else
            {
                var m = new InstrumentNotifySettings
                {
                    DeviceId = deviceId,
                    Settings = new List<UserNotificationSetting>() { setting }
                };
                var options = new UpdateOptions { IsUpsert = true };
                MongoCnn.InstNotifySettingsCollection.ReplaceOne(x => x.DeviceId == deviceId, m, options);
            }
        }

        /// <summary>
        /// Get notify settings count 
        /// </summary>        
        /// <param name="deviceId">The deviceId string.</param>
        /// <returns>The count integer.</returns>
        public int? GetNotifySettingsCount(string deviceId)
        {
            // Projects only Settings so the whole device document is not sent back just to count
            // it.
            InstrumentNotifySettings notifySettings =
               MongoCnn.InstNotifySettingsCollection.Aggregate()
                           .Match(m => m.DeviceId == deviceId)
                           .Project(p => new InstrumentNotifySettings
                           {
                               Settings = p.Settings
                           })
                           .FirstOrDefault();
            return notifySettings?.Settings?.Count;
        }

        /// <summary>
        /// Checks whether user exists in notification table
        /// </summary>        
        /// <param name="deviceId">The deviceId string.</param>
        /// <param name="userId">The userId string.</param>
        /// <returns>The result bool.</returns>
        public bool CheckUserEntryForDevice(string deviceId, string userId)
        {
            // Exact, case-sensitive Email match; a user stored with different casing reports false
            // here.
            var filter = Builders<InstrumentNotifySettings>
                 .Filter.And(Builders<InstrumentNotifySettings>.Filter.Where(x => x.DeviceId == deviceId),
                 Builders<InstrumentNotifySettings>.Filter.ElemMatch(x => x.Settings, x => x.Email == userId));
            var count = MongoCnn.InstNotifySettingsCollection.Find(filter).Count();
            if (count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
