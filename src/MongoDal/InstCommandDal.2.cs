using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IInstCommandDal
    {
        InstCommandMessage Insert(string deviceId, InstCommand instCommand);
        List<InstCommandMessage> GetUnseenCommandMessages(string deviceId, long lastMessageIdSeen);
    }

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
            var status = MongoInstance.AutoInc.FindOneAndUpdate(
                Builders<AutoInc>.Filter.Eq(d => d.Id, new AutoIncDal().InstCommandAutoIncId(deviceId)),
                Builders<AutoInc>.Update.Inc(f => f.Seq, 1),
                new FindOneAndUpdateOptions<AutoInc>
                {
                    IsUpsert = true,
                    ReturnDocument = ReturnDocument.After
                });
            var commandMessage = new InstCommandMessage(deviceId, (long)status.Seq, instCommand);
            MongoInstance.InstCommands.InsertOne(commandMessage);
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
            var filter = builder.Gt(f => f.MessageId, lastMessageIdSeen) & builder.Eq(f => f.DeviceId, deviceId);
            var result = MongoInstance.InstCommands.Find(filter).SortBy(f => f.MessageId).ToList();
            return result;
        }
    }
}
