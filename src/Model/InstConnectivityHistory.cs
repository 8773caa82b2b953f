/*
 * Small stored records: a device's connectivity entry for one date, a method-runtime record with
 * an id, an empty measurement record and a user's settings keyed by UserId.
 */
using System;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model
{
    /// <summary>
    /// Cloud connectivity of one device on one date.
    /// </summary>
    [SerializedToDb]
    public class InstConnectivityHistory
    {
        public string Id { get; set; }
        public string DeviceId { get; set; }
        public DateTime Date { get; set; }
    }

    [SerializedToDb]
    public class MethodRuntime
    {
        public string Id { get; set; }
    }

    [SerializedToDb]
    public class MethodRuntimeMeasurement
    {
    }

    [SerializedToDb]
    public class TfcUserSettings
    {
        public string UserId { get; set; }
    }
}
