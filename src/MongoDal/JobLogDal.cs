/*
 * Writes job log entries into a MongoDB collection and reads them back. Log builds an entry from
 * its arguments and LogDone formats a completion message for it, and both end in Insert, which
 * stamps the current UTC time before storing. Id is not set by this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MongoDB.Driver;
using MongoDB.Bson;

using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Metadata;
using Brimerel.ICSCommon.Util;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    [SerializedToDb()]
    public class JobLogEntry
    {
        public string Id { get; set; }
        public DateTime DateTimeUTC { get; set; }
        public string JobName { get; set; }
        public string JobId { get; set; }
        public JobLogLevel Level { get; set; }
        public string Message { get; set; }
        public string DataId { get; set; }  // an optional identifier to link to some other object
    }

    public class JobLogDal : IJobLogDal
    {
        /// <summary>
        /// DateTimeUTC is not set here; Insert stamps it.
        /// </summary>
        public void Log(string jobName, JobLogLevel level, string message, string dataId=null)
        {
            var obj = new JobLogEntry()
            {
                JobName = jobName,
                Level = level,
                Message = message,
                DataId = dataId
            };

            this.Insert(obj);
        }

        public void LogDone(string jobName, int recordsAffected, double elapsedSeconds)
        {
            // For example, LogDone("sync", 5, 1.5) logs "done. records affected:5, elasped:1.5
            // seconds" at Info level, with the number formatted in the current culture.
            this.Log(jobName, JobLogLevel.Info, string.Format("done. records affected:{0}, elasped:{1} seconds", recordsAffected, elapsedSeconds));
        }

        public void Insert(JobLogEntry entry)
        {
            // Any timestamp already on the entry is overwritten, so entries always carry their
            // insertion time.
            entry.DateTimeUTC = DateTime.UtcNow;
            MongoCnn.JobLogCollection.InsertOne(entry);
        }


        public List<JobLogEntry> GetAll()
        {
            // Returns all entries with no sorting applied.
            return MongoCnn.JobLogCollection.Find(m => true).ToList();
        }

    
    }
}
