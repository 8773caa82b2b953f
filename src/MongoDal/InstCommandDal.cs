/*
 * Stores commands for a device as numbered messages and returns the ones a device has not yet
 * seen. Message numbers come from a per-device counter in IAutoIncDal, so numbering for each
 * device starts at 1 and grows by one per insert.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
	public class InstCommandDal: IInstCommandDal
	{
		private readonly IAutoIncDal _autoIncDal;
		
		public InstCommandDal(IAutoIncDal autoIncDal)
		{
			_autoIncDal = autoIncDal;
		}

		public InstCommandMessage Insert(string deviceId, InstCommand instCommand)
		{
			if (deviceId == null)
			{
				throw new ArgumentNullException("deviceId");
			}
			if (instCommand == null)
			{
				throw new ArgumentException("instCommand");
			}
			
			var msg = new InstCommandMessage();
			// Uses the counter key built from the device id, so each device has its own sequence.
			var messageId =_autoIncDal.NextAutoIncrementId(_autoIncDal.InstCommandAutoIncId(deviceId));

			msg.Id = new InstCommandMessageId(deviceId, messageId);
			msg.InstCommand = instCommand;

			MongoCnn.InstCommandMessageCollection.InsertOne(msg);
			return msg;
		}

		public List<InstCommandMessage> GetUnseenCommandMessages(string deviceId, long lastMessageIdSeen)
		{
			// Only messages numbered strictly above lastMessageIdSeen are returned; pass 0 to get
			// all of them.
			var list = MongoCnn.InstCommandMessageCollection.Find(m=>m.Id.DeviceId == deviceId && m.Id.MessageId>lastMessageIdSeen).ToList();
			if (list.Count == 0)
			{
				// Callers get null, not an empty list, when there is nothing new.
				return null;
			}
			else
			{
				return list;
			}
		}
	}
}
