/*
 * Carries one schema upgrade step's outcome, where success means Error was never set; the wrapper
 * pairs that outcome with a description.
 */
namespace Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade
{
    public class SchemaUpgradeResult
    {
        /// <summary>
        /// An empty-string Error still counts as failure, since only null means success.
        /// </summary>
        public bool IsSuccess => Error == null;
        public string Error { get; set; }
        public long RecordsAffected { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    public class SchemaUpgradeResultWrapper
    {
        public string Description { get; set; }
        public SchemaUpgradeResult Result { get; set; }
    }
}
