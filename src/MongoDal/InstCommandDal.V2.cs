/*
 * Queues commands for an instrument and returns the ones it has not seen yet. Insert draws the
 * next number from the device's counter in MongoCnn.AutoIncColl and stores the command under
 * device id and that number. GetUnseenCommandMessages returns messages above a given id in
 * ascending order, so a client only needs to keep the highest id it has handled.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IInstCommandDal
    {
        InstCommandMessage Insert(string deviceId, InstCommand instCommand);
        List<InstCommandMessage> GetUnseenCommandMessages(string deviceId, long lastMessageIdSeen);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class InstCommandDal : IInstCommandDal
    {

        /// <summary>
        /// Insert an Instrument Command.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="instCommand"></param>
        /// <returns></returns>
        public InstCommandMessage Insert(string deviceId, InstCommand instCommand)
        {
            // This is the same atomic upsert increment as NextAutoIncrementId with a block of one,
            // so a device's first command gets id 1.
            var status = MongoCnn.AutoIncColl.FindOneAndUpdate(
                Builders<AutoInc>.Filter.Eq(d => d.Id, new AutoIncDal().InstCommandAutoIncId(deviceId)),
                Builders<AutoInc>.Update.Inc(f => f.AutoIncId, 1),
                new FindOneAndUpdateOptions<AutoInc>
                {
                    IsUpsert = true,
                    ReturnDocument = ReturnDocument.After
                });
            var commandMessage = new InstCommandMessage(deviceId, status.AutoIncId, instCommand);
            MongoCnn.InstCommandMessageCollection.InsertOne(commandMessage);
            return commandMessage;
        }

        /// <summary>
        /// Returns a list of unseen commands (those that arrived after what we have last seen)
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="lastMessageIdSeen"></param>
        /// <returns></returns>
        public List<InstCommandMessage> GetUnseenCommandMessages(string deviceId, long lastMessageIdSeen)
        {
            var builder = Builders<InstCommandMessage>.Filter;
            // Example: with lastMessageIdSeen 4 and stored ids 3, 5 and 6, this returns 5 and then
            // 6.
            var filter = builder.Gt(f => f.Id.MessageId, lastMessageIdSeen) & builder.Eq(f => f.Id.DeviceId, deviceId);
            return MongoCnn.InstCommandMessageCollection.Find(filter).SortBy(f => f.Id.MessageId).ToList();
        }
    }
}
