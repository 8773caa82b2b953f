/*
 * Runs the object-store wrapper against a local s3rver endpoint. Content is uploaded under keys
 * built by S3KeyBuilder, fetched again through a presigned link, and removed by key prefix. A
 * second client aimed at an unreachable port shows that upload failures surface as exceptions. A
 * separate fact pins the key layout and when a content-disposition is added to links.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Brimerel.ICSCommon.Dal.ObjectStore;
using Brimerel.ICSCommon.Model.Inst;
using Xunit;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class S3DalTests
    {
        // s3rver's own keys; signature version 2, since s3rver does not read chunk-signed uploads.
        private static readonly AmazonS3Client Client = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
            new AmazonS3Config { ServiceURL = "http://localhost:4568", ForcePathStyle = true, SignatureVersion = "2" });

        /// <summary>
        /// The store wraps the shared client it is given.
        /// </summary>
        private readonly S3Dal _dal = new S3Dal(Client);

        public S3DalTests() => Db.Init();

        [Fact]
        public async Task UploadedImageIsDownloadedThroughItsLinkAndDeletedByPrefix()
        {
            var device = Db.NewId("s3");
            // The key parts are the file name, the device and two text parts; the layout they
            // produce is shown in the rule check below.
            var key = new S3KeyBuilder("photo.jpg", device, "20260301", "120000");
            _dal.UploadStream(new MemoryStream(Encoding.UTF8.GetBytes("image bytes")), key);
            _dal.UploadStream(new MemoryStream(Encoding.UTF8.GetBytes("second")), new S3KeyBuilder("b.jpg", device, "d", "t"));

            // For an Additional attachment the link carries a content-disposition of attachment
            // with the file name, and it expires about 24 hours out.
            var link = _dal.GetPresignedDownloadUrl(key.FullKey, "photo.jpg", CustomerAttachmentType.Additional);
            using var http = new HttpClient();
            // Presigned links are https; s3rver serves the same signed path over http.
            var response = await http.GetAsync(link.PresignedUploadUrl.Replace("https://", "http://"));
            Assert.Equal("image bytes", await response.Content.ReadAsStringAsync());
            Assert.Equal("attachment; filename=photo.jpg", string.Join("", response.Content.Headers.GetValues("Content-Disposition")));
            Assert.InRange(link.ExpirationDate, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));

            // More keys than one listing holds.
            await Task.WhenAll(Enumerable.Range(0, 1000).Select(i => Client.PutObjectAsync(new PutObjectRequest { BucketName = "logbook-images", Key = device + "/n" + i, ContentBody = "n" })));
            _dal.DeleteS3ObjectByKeyPrefix(device + "/");
            Assert.Empty((await Client.ListObjectsAsync("logbook-images", device)).S3Objects);

            var unreachable = new S3Dal(new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
                new AmazonS3Config { ServiceURL = "http://localhost:1", ForcePathStyle = true, SignatureVersion = "2", MaxErrorRetry = 0 }));
            Assert.ThrowsAny<Exception>(() => unreachable.UploadStream(new MemoryStream(new byte[1]), key));
        }

        [Fact]
        public void KeyAndDispositionRules()
        {
            // FullKey is device/device_part3_part4_file. With all parts null, each part becomes
            // empty and only the separators remain.
            Assert.Equal("D1/D1_E_T_a.txt", new S3KeyBuilder("a.txt", "D1", "E", "T").ToString());
            Assert.Equal("/___", new S3KeyBuilder(null, null, null, null).FullKey);
            // Image links get no attachment disposition, and a link with a null file name gets no
            // content-disposition at all.
            Assert.DoesNotContain("attachment", Uri.UnescapeDataString(_dal.GetPresignedDownloadUrl("k", "a.jpg", CustomerAttachmentType.Image).PresignedUploadUrl));
            Assert.DoesNotContain("content-disposition", _dal.GetPresignedDownloadUrl("k", null, CustomerAttachmentType.Additional).PresignedUploadUrl);
        }
    }
}
