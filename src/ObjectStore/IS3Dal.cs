/*
 * Object storage contract: upload a stream under a key from S3KeyBuilder, delete one object or
 * every object under a prefix, and create presigned download URLs.
 */
using System.IO;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.ObjectStore
{
    public interface IS3Dal
    {
        void UploadStream(Stream stream, S3KeyBuilder s3KeyBuilder);
        void DeleteS3Object(string s3Key);
        void DeleteS3ObjectByKeyPrefix(string s3KeyPrefix);
        SecureDownloadUrlResult GetPresignedDownloadUrl(string s3Key, string fileName, CustomerAttachmentType attachmentType);
    }
}
