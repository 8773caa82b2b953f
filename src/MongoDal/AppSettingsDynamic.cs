using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	/// <summary>
	/// All the appsettings in this class should be only dynamic type. i.e the value should change in DB and no need to restart the service for it to take new value
	/// </summary>
	[SerializedToDb]
	public class AppSettingsDynamic
	{
		public string Id { get; set; }
		public ServiceBundleCleanUpSettings ServiceBundle { get; set; }
	}

	[SerializedToDb]
	public class ServiceBundleCleanUpSettings
	{
		public string SystemAccountUserName { get; set; }
		public string SystemAccountPrincipalId { get; set; }
		public string ServiceBundleFolderId { get; set; }
		public string ShareFileWithServiceFolderId { get; set; }
		public int DeleteFilesOlderThanDays { get; set; }

	}
}
