/*
 * Hands out increasing ids from named counters kept in Mongo. One atomic increment reserves a
 * block of ids and returns the last id of that block. Each device's command messages use their own
 * counter key.
 */
using MongoDB.Driver;
using System;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	public class AutoIncDal : IAutoIncDal
	{
		public long NextAutoIncrementId(string id, int reserveCount = 1)
		{
			// The accepted range is 1 to 999 ids per call.
			if (reserveCount < 1)
			{
				throw new ArgumentException("reserveCount must be 1 or more");
			}

			if (reserveCount > 999)
			{
				throw new ArgumentException("reserveCount must be less than 1000");
			}

			var filter = MongoDB.Driver.Builders<AutoInc>.Filter.Eq(m => m.Id, id);
			var update = MongoDB.Driver.Builders<AutoInc>.Update.Inc(m => m.AutoIncId, reserveCount);
			var options = new FindOneAndUpdateOptions<AutoInc, AutoInc>
			{
				IsUpsert = true
			};

			// With default options the driver returns the document as it was before the increment,
			// or null when the upsert just created it. Example: counter at 10 with reserveCount 5
			// becomes 15, and the caller gets 15, owning ids 11 to 15.
			var rec = MongoCnn.AutoIncColl.FindOneAndUpdate(filter, update, options);
			if (rec == null)
			{
				// A new counter was created holding reserveCount, the last id of the first block.
				return reserveCount;
			}
			else
			{
				return rec.AutoIncId + reserveCount;
			}
		}

		public int NextAutoIncrementIdAsInt(string id, int reserveCount = 1)
		{
			// Convert.ToInt32 throws OverflowException once the counter passes int.MaxValue.
			return Convert.ToInt32(NextAutoIncrementId(id, reserveCount));
		}

		public string InstCommandAutoIncId(string deviceId)
		{
			return "instcommand_" + deviceId;
		}
	}

	public class AutoInc
	{
		public string Id { get; set; }
		public long AutoIncId { get; set; }
	}
}
