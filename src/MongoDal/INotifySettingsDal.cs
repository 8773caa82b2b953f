/*
 * Per-device notification settings contract: fetch, bulk add, per-user update or removal, and a
 * user check. The count is a nullable int, so "no value" can be told apart from zero.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface INotifySettingsDal
    {
        InstrumentNotifySettings GetNotifySettingsByDeviceId(string deviceId);
        void AddNotifySettings(string deviceId, List<UserNotificationSetting> settings);
        void RemoveUserFromNotifySetting(string deviceId, string userId);
        void UpdateUserNotifySetting(string deviceId, UserNotificationSetting setting);
        int? GetNotifySettingsCount(string deviceId);
        bool CheckUserEntryForDevice(string deviceId, string userId);
    }
}
