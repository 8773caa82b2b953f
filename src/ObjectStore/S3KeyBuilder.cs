/*
 * Builds an S3 object key that groups files under a folder named for the device. The key is
 * rebuilt on every read, so property changes show up in FullKey.
 */
namespace Brimerel.ICSCommon.Dal.ObjectStore
{
	public class S3KeyBuilder
	{
		public S3KeyBuilder(string fileName, string deviceId, string eventDay, string timeStamp)
		{
			FileName = fileName;
			DeviceId = deviceId;
			EventDay = eventDay;
			TimeStamp = timeStamp;
		}


		public string DeviceId { get; set; }
		public string FileName { get; set; }
		public string EventDay { get; set; }
		public string TimeStamp { get; set; }

		public string FullKey
		{
			get
			{
				return BuildFullKey();
			}
		}

		private string BuildFullKey()
		{
			// Example: DeviceId "d7", EventDay "e", TimeStamp "t", FileName "a.jpg" gives
			// "d7/d7_e_t_a.jpg".
			return DeviceId + "/" + DeviceId + "_" + EventDay + "_" + TimeStamp + "_" + FileName;
		}

		public override string ToString()
		{
			return FullKey;
		}
	}
}
