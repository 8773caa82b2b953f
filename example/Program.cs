/*
 * Walks a caller through the library end to end. It selects the "local" environment and
 * initializes the Mongo connection before any data-access object is created. It then registers an
 * instrument, stores three sequence-run events and reads back a sorted, filtered page with its
 * activity totals. Next it queues two commands and lists them. Last, it uploads a small image to
 * an S3-compatible endpoint and asks for a presigned link. A device id stamped with the current
 * time keeps each run's records apart from earlier runs.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.Runtime;
using Amazon.S3;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Dal.ObjectStore;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util.Logging;

namespace Example
{
    /// <summary>
    /// The logger a caller hands to the library: it writes to the console.
    /// </summary>
    class ConsoleLogger : IAppLogger
    {
        /// <summary>
        /// Both methods ignore deviceId and print only the message; Error does not print the
        /// exception.
        /// </summary>
        public void Warning(string deviceId, string message) => Console.WriteLine("warning: " + message);
        public void Error(string deviceId, string message, Exception exception) => Console.WriteLine("error: " + message);
    }

    static class Program
    {
        static void Main()
        {
            // The environment name is set before Initialize is called, the same two calls in the
            // same order as the tests' Db.Init.
            MongoCnn.PresetEnvironment("local");
            MongoCnn.Initialize();
            var logger = new ConsoleLogger();
            // The stamp has one-second resolution, so two runs started in the same second would
            // share this device id.
            var deviceId = "example-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

            var instruments = new InstrumentInfoDal(logger);
            instruments.Insert(new InstrumentInfo { DeviceId = deviceId, UserId = "user-1", AcquisitionStationName = "Bench 4", RegistrationDate = DateTime.UtcNow });
            var instrument = instruments.GetByDeviceId(deviceId);
            Console.WriteLine($"registered {instrument.DeviceId}: {instrument.AcquisitionStationName}, user {instrument.UserId}");

            var events = new InstrumentEventsDal(logger);
            // All three events share this one timestamp, so their order in the page cannot come
            // from time.
            var day = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var (name, samples, seconds) in new[] { ("Calibration", 4L, 900L), ("Batch A", 20L, 3600L), ("Batch B", 12L, 2400L) })
            {
                events.InsertEvent(new InstrumentEvent
                {
                    DeviceId = deviceId, EventCategory = EventCategory.Sequence, EventTimestamp = day,
                    DetailSequenceActivity = new DetailSequenceActivityEvent
                    {
                        SequenceId = name, SequenceName = name, SubmittedBy = "ann", Status = SequenceStatus.Completed,
                        SampleCountTotal = samples, SampleCountCompleted = samples, SubmittedTime = day, TotalProcessingTimeSeconds = seconds
                    }
                });
            }
            // Sort and filter travel as plain strings, with start 0 and count 10; the printed list
            // shows which of the three runs they let through.
            var page = events.GetByDeviceIdPaged(deviceId, "SequenceName:1", "sequencename:startswith:batch", 0, 10);
            Console.WriteLine("runs named batch*: " + string.Join(", ", page.InstrumentEvents.Select(e => e.DetailSequenceActivity.SequenceName)));
            var activity = page.InstrumentRecentActivity;
            // If the totals come from InstrumentEventsWithActivity.GetOverallActivityDetails over
            // Batch A and Batch B, this prints 2 runs, 32 samples (20 + 12), 100 minutes (3600/60
            // + 2400/60) and 0 errors, since neither run sets RelatedErrors.
            Console.WriteLine($"activity: {activity.RecentSequenceCount} runs, {activity.RecentSampleCount} samples, {activity.RecentMinutesOfUse} minutes, {activity.RecentErrorsCount} errors");

            var commands = new InstCommandDal(new AutoIncDal());
            commands.Insert(deviceId, new InstCommand { CommandName = "StartQueue" });
            commands.Insert(deviceId, new InstCommand { CommandName = "Shutdown" });
            // Sorting by MessageId makes the printed order follow the message numbers, whatever
            // order the query returns them in.
            foreach (var message in commands.GetUnseenCommandMessages(deviceId, 0).OrderBy(m => m.Id.MessageId))
            {
                Console.WriteLine($"command {message.Id.MessageId}: {message.InstCommand.CommandName}");
            }

            // Path-style addressing and a local service URL point the client at an S3-compatible
            // endpoint on this machine instead of AWS.
            var s3Client = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
                new AmazonS3Config { ServiceURL = "http://localhost:4568", ForcePathStyle = true, SignatureVersion = "2" });
            var s3 = new S3Dal(s3Client);
            // The key is built from the file name, the device id and the current UTC date and
            // time.
            var key = new S3KeyBuilder("bench.jpg", deviceId, DateTime.UtcNow.ToString("yyyyMMdd"), DateTime.UtcNow.ToString("HHmmss"));
            s3.UploadStream(new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }), key);
            var link = s3.GetPresignedDownloadUrl(key.FullKey, "bench.jpg", CustomerAttachmentType.Image);
            // The u format specifier prints the expiry as a sortable UTC date and time.
            Console.WriteLine($"logbook image {key.FullKey}: {link.PresignedUploadUrl} (until {link.ExpirationDate:u})");
        }
    }
}
