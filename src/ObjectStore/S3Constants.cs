/*
 * Shared object-store strings: the S3 missing-key error code and the .jpg extension.
 */
namespace Brimerel.ICSCommon.Dal.ObjectStore
{
    public static class S3Constants
    {
        public const string NoSuchKey = "NoSuchKey";
        public const string Jpg = ".jpg";
    }
}
