/*
 * Stores, deletes and shares objects in the logbook images bucket named in AppConfigValues.
 * Uploads go through TransferUtility after the whole input is buffered into memory. Deletes and
 * listings block on the async client calls by reading Result. Prefix deletion lists matching keys
 * and deletes them one by one through DeleteS3Object. Download links are presigned GET URLs that
 * last 24 hours.
 */
using System;
using System.IO;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util.Utility;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.Runtime;

namespace Brimerel.ICSCommon.Dal.ObjectStore
{
	public class S3Dal : IS3Dal
	{
		private readonly IAmazonS3 _client;
		public S3Dal(IAmazonS3 client)
		{
			_client = client;
		}

		/// <summary>
		/// Errors are written to the console and rethrown to the caller.
		/// </summary>
		public void UploadStream(Stream stream, S3KeyBuilder s3KeyBuilder)
		{
			try
			{
				var transferUtility =
					new TransferUtility(_client);

				var uploadRequest =
					new TransferUtilityUploadRequest()
					{
						BucketName = AppConfigValues.Instance.LogbookImagesBucket,
						Key = s3KeyBuilder.FullKey,
						InputStream = GetMemoryStream(stream)
					};

				// The key comes from S3KeyBuilder, so uploads land under the device id folder.
				transferUtility.Upload(uploadRequest);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				throw;
			}
		}

		public void DeleteS3Object(string s3Key)
		{
			var deleteObjectRequest = new DeleteObjectRequest
			{
				BucketName = AppConfigValues.Instance.LogbookImagesBucket,
				Key = s3Key
			};
			var response = _client.DeleteObjectAsync(deleteObjectRequest);
			// Only 204 NoContent counts as success; any other status raises an exception with the
			// code.
			if (response.Result.HttpStatusCode != System.Net.HttpStatusCode.NoContent)
			{
				throw new Exception("Delete not successful. Status code " + response.Result.HttpStatusCode);
			}
		}

		public void DeleteS3ObjectByKeyPrefix(string s3KeyPrefix)
		{
			var listObjectsRequest = new ListObjectsRequest
			{
				BucketName = AppConfigValues.Instance.LogbookImagesBucket,
				Prefix = s3KeyPrefix,
				MaxKeys = 1000
			};

			// One listing holds at most 1000 keys, so the prefix is listed again while more remain.
			bool isTruncated;
			do
			{
				// The same request is sent on each pass. Keys already deleted drop out, so each
				// listing begins with the ones that remain.
				var response = _client.ListObjectsAsync(listObjectsRequest);
				var s3ObjectList = response.Result.S3Objects;

				foreach (var fileStoreData in s3ObjectList)
				{
					DeleteS3Object(fileStoreData.Key);

				}
				isTruncated = response.Result.IsTruncated;
			} while (isTruncated);
		}
		
		public SecureDownloadUrlResult GetPresignedDownloadUrl(string s3Key, string fileName, CustomerAttachmentType attachmentType)
		{
			var urlResult = new SecureDownloadUrlResult();

			// The expiry is fixed when the request is built, 24 hours after now in UTC.
			var getObject = new GetPreSignedUrlRequest
			{
				BucketName = AppConfigValues.Instance.LogbookImagesBucket,
				Key = s3Key,
				Verb = HttpVerb.GET,
				Expires = DateTime.UtcNow.AddHours(24)
			};

			if (!string.IsNullOrEmpty(fileName))
			{
				// Additional attachments get "attachment", which asks the browser to download.
				// Other types get only a filename, so the browser may show them inline.
				if (attachmentType == CustomerAttachmentType.Additional)
				{
					getObject.ResponseHeaderOverrides.ContentDisposition = "attachment; filename=" + fileName;
				}
				else
				{
					getObject.ResponseHeaderOverrides.ContentDisposition = "filename=" + fileName;
				}
			}

			urlResult.PresignedUploadUrl = _client.GetPreSignedURL(getObject);
			// The result reports the same expiry that was signed into the URL.
			urlResult.ExpirationDate = getObject.Expires;

			return urlResult;
		}


		
		private static MemoryStream GetMemoryStream(Stream stream)
		{
			// Copy the stream to a MemoryStream
			var ms = new MemoryStream();
			var buf = new byte[32768];
			int cb;
			// Reads 32 KB chunks until Read returns 0, which means the end of the stream.
			while ((cb = stream.Read(buf, 0, buf.Length)) > 0)
			{
				ms.Write(buf, 0, cb);
			}

			// Rewinds so the upload reads from the first byte.
			ms.Position = 0;
			return ms;
		}
	}
}
