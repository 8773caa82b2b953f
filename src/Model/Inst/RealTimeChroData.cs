using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// The chromatogram being acquired on one device.
    /// </summary>
    [SerializedToDb]
    public class RealTimeChroData
    {
        public string DeviceID { get; set; }
        public string State { get; set; }
        public int LastReadScan { get; set; }
        public ChroPlotData ChroPlotData { get; set; }
    }

    [SerializedToDb]
    public class ChroPlotData
    {
        /// <summary>
        /// The raw file being acquired.
        /// </summary>
        public string Title { get; set; }
        public string ScanFilter { get; set; }
        public List<ChroDataPoint> Points { get; set; }
        public double FileStartTime { get; set; }
        public double FileEndTime { get; set; }
        public double MaxIntensity { get; set; }
        public double SampleRateTimeBinMinutes { get; set; }
    }

    [SerializedToDb]
    public class ChroDataPoint
    {
        public double Time { get; set; }
        public double Intensity { get; set; }
    }

    /// <summary>
    /// A device's chromatogram with only the points a client has not seen.
    /// </summary>
    public class RealTimeChroDataFlat
    {
        public string DeviceID { get; set; }
        public string State { get; set; }
        public int LastReadScan { get; set; }
        public string RawFileName { get; set; }
        public string ScanFilter { get; set; }
        public IEnumerable<ChroDataPoint> Points { get; set; }
        public double FileStartTime { get; set; }
        public double FileEndTime { get; set; }
        public double MaxIntensity { get; set; }
        public double SampleRateTimeBinMinutes { get; set; }
        public string DiagnosticMessage { get; set; }
    }

    /// <summary>
    /// Points appended to a device's chromatogram, with the new summary values.
    /// </summary>
    public class RTAddPoints
    {
        public List<ChroDataPoint> AdditionalPoints { get; set; }
        public int LastReadScan { get; set; }
        public double FileEndTime { get; set; }
        public double MaxIntensity { get; set; }
    }
}
