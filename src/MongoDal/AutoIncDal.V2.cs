/*
 * Hands out sequential numbers from named counters kept in MongoCnn.AutoIncColl.
 * NextAutoIncrementId atomically bumps a counter by a block size and returns the first number in
 * that block, and the int variant casts that result. InstCommandAutoIncId builds the per-device
 * counter name that InstCommandDal uses.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IAutoIncDal
    {
        long NextAutoIncrementId(string id, int reserveCount = 1);
        int NextAutoIncrementIdAsInt(string id, int reserveCount = 1);
        string InstCommandAutoIncId(string deviceId);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class AutoIncDal : IAutoIncDal
    {
        public long NextAutoIncrementId(string id, int reserveCount = 1)
        {
            // A reserveCount of zero or less is raised to 1, so every call reserves at least one
            // number.
            int reserved = Math.Max(1, reserveCount);
            // Upsert creates a missing counter on first use, and ReturnDocument.After returns the
            // value after the increment.
            var result =
                MongoCnn.AutoIncColl.FindOneAndUpdate(
                    Builders<AutoInc>.Filter.Eq(d =>d.Id, id), 
                    Builders<AutoInc>.Update.Inc(f => f.AutoIncId, reserved),
                    new FindOneAndUpdateOptions<AutoInc>
                    {
                        IsUpsert = true,
                        ReturnDocument = ReturnDocument.After
                    });
            // Example: with the counter at 10 and reserveCount 5, the stored value becomes 15 and
            // the method returns 11, so the caller owns 11 to 15.
            return (result.AutoIncId - reserved) + 1; //the record returned is the upper limit reserved...this will be lower limit.
        }


        public int NextAutoIncrementIdAsInt(string id, int reserveCount = 1)
        {
            return (int)NextAutoIncrementId(id, reserveCount);
        }


        #region Other Methods

        /// <summary>
        /// This method is used for creating unique IDs in instrument commands.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public string InstCommandAutoIncId(string deviceId)
        {
            return "InstCommandLastMessageId-" + deviceId;
        }

        #endregion

    }
}
