/*
 * Pairs a presigned S3 URL with the UTC time it expires.
 */
using System;

namespace Brimerel.ICSCommon.Dal.ObjectStore
{
	public class SecureDownloadUrlResult
	{
		public string PresignedUploadUrl { get; set; }
		public DateTime ExpirationDate { get; set; }
	}
}
