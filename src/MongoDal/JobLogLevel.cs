/*
 * Job log levels with fixed numeric values 0 to 3, passed to IJobLogDal.Log.
 */
namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public enum JobLogLevel
    {
        Info = 0,
        Action = 1,
        Warning = 2,
        Error = 3,
    }
}
