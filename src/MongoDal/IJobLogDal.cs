/*
 * Job logging contract: leveled messages with an optional data id, completion summaries, raw
 * inserts and a full read-back.
 */
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IJobLogDal
    {
        void Log(string jobName, JobLogLevel level, string message, string dataId = null);
        void LogDone(string jobName, int recordsAffected, double elapsedSeconds);
        void Insert(JobLogEntry entry);
        List<JobLogEntry> GetAll();
    }
}
