using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IInstrumentEventsDal
    {
        InstrumentEventsWithActivity GetByDeviceIdPaged(string deviceId, string sort, string filter, int? skip = null, int? limit = null);
        long GetEventsFilteredCount(string deviceId, string filter);
        List<InstrumentEvent> GetRecentEventsByDeviceId(string deviceId);
        InstrumentEvent GetBySequenceId(string deviceId, string sequenceId);
        void InsertEvent(InstrumentEvent instEvent);
        void InsertOrUpdate(InstrumentEvent instEvent);
        EventSearchSummary GetEventsSearchSummary(string deviceId);
        List<InstrumentEvent> GetEventsByDeviceId(string deviceId);
        List<string> GetDisplayNamesByDeviceIds(List<string> deviceIdList);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class InstrumentEventsDal : IInstrumentEventsDal
    {
        /// <summary>
        /// Get the list of instrument events, sorted and filtered, and portion specified.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="sort"></param>
        /// <param name="filter"></param>
        /// <param name="skip"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public InstrumentEventsWithActivity GetByDeviceIdPaged(string deviceId, string sort, string filter,
            int? skip = null, int? limit = null)
        {
            InstrumentEventsWithActivity result;
            var filterResult =
                Builders<InstrumentEvent>.Filter.Eq(
                    d => d.DeviceId, deviceId);
            //If EventType is under InstrumentActivity enum, clear filter, since that's handled separately.
            //otherwise, setup filter
            filter = InstrumentFilterToMongo.ExpandToEventTypes(filter);
            if (!string.IsNullOrEmpty(filter))
            {
                try
                {
                    filterResult &= BsonDocument.Parse(filter);
                }
                catch (Exception e)
                {
                    throw new AppException(ErrorCodes.ValidationError,
                        "Failed to parse provided filter. Failed to parse: " + filter, e.ToString());
                }
            }

            SortDefinition<InstrumentEvent> sortDefinition = Builders<InstrumentEvent>.Sort.Descending(f => f.EventTimestamp);
            if (!string.IsNullOrEmpty(sort))
            {
                try
                {
                    sortDefinition = BsonDocument.Parse(sort);
                }
                catch (Exception e)
                {
                    throw new AppException(ErrorCodes.ValidationError,
                        "Failed to parse provided sort: " + sort, e.ToString());
                }
            }
            //Handle case when its filtered out of count and skip.   
            if (skip == null)
            {
                result = new InstrumentEventsWithActivity(deviceId);
                result.InstrumentEvents = MongoCnn.InstEventCollection.Find(filterResult)
                    .Sort(sortDefinition)
                    .Limit(limit)
                    .ToList();
                result.FilteredRecordCount = 0;
                //Insert Activity Profile
                result.GetOverallActivityDetails();
            }
            else
            {
                result = new InstrumentEventsWithActivity(deviceId);
                //Get Total number of events filtered
                result.FilteredRecordCount = MongoCnn.InstEventCollection.Count(filterResult);

                result.InstrumentEvents = MongoCnn.InstEventCollection.Find(filterResult)
                    .Sort(sortDefinition)
                    .Skip(skip)
                    .Limit(limit)
                    .ToList();

                //Insert Activity Profile
                result.GetOverallActivityDetails();
            }

            return result;
        }

        /// <summary>
        /// Get total number of event records count in the collection for the given deviceId and filter.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public long GetEventsFilteredCount(string deviceId, string filter)
        {
            var filterResult =
                Builders<InstrumentEvent>.Filter.Eq(
                    d => d.DeviceId, deviceId);
            if (!string.IsNullOrEmpty(filter))
            {
                try
                {
                    filterResult &= BsonDocument.Parse(filter);
                }
                catch (Exception e)
                {
                    throw new AppException(ErrorCodes.ValidationError,
                        "Failed to parse provided filter. Failed to parse: " + filter, e.ToString());
                }
            }
            
            return MongoCnn.InstEventCollection.Count(filterResult);
        }

        /// <summary>
        /// Will return recent events (e.g., top 10 most recent).
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public List<InstrumentEvent> GetRecentEventsByDeviceId(string deviceId)
        {
            return MongoCnn.InstEventCollection.Find(
                    Builders<InstrumentEvent>.Filter.Eq(d => d.DeviceId, deviceId))
                .Sort(Builders<InstrumentEvent>.Sort.Descending(f => f.EventTimestamp))
                .Limit(10)
                .ToList();
        }


        /// <summary>
        /// Gets the event based on the given deviceId and sequenceId.  Only one should be returned, no more.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="sequenceId"></param>
        /// <returns></returns>
        public InstrumentEvent GetBySequenceId(string deviceId, string sequenceId)
        {
            return MongoCnn.InstEventCollection.Find(
                Builders<InstrumentEvent>.Filter.Eq(d => d.DeviceId, deviceId) &
                Builders<InstrumentEvent>.Filter.Eq(d => d.DetailSequenceActivity.SequenceId, sequenceId)
            ).FirstOrDefault();
        }

        /// <summary>
        /// Insert event into InstrumentEvents.
        /// </summary>
        /// <param name="instEvent"></param>
        public void InsertEvent(InstrumentEvent instEvent)
        {
            if (instEvent == null)
            {
                return;
            }

            MongoCnn.InstEventCollection.InsertOne(instEvent);
        }

        /// <summary>
        /// Insert (or update) an event into InstrumentEvents.
        /// </summary>
        /// <param name="instEvent">The event to be placed (or updated) in the User's Mongo DB collection</param>
        public void InsertOrUpdate(InstrumentEvent instEvent)
        {
            UpdateOptions opts = new UpdateOptions {IsUpsert = true};
            //The replacement must carry the stored id (or a new one), since _id can't change or be null twice
            instEvent.Id = instEvent.Id ?? GetBySequenceId(instEvent.DeviceId, instEvent.DetailSequenceActivity.SequenceId)?.Id
                ?? ObjectId.GenerateNewId().ToString();
            //Using InsertOrUpdate, insert the event
            MongoCnn.InstEventCollection.ReplaceOne(
                Builders<InstrumentEvent>.Filter.Eq(d => d.DetailSequenceActivity.SequenceId, instEvent.DetailSequenceActivity.SequenceId) &
                Builders<InstrumentEvent>.Filter.Eq(d => d.DeviceId, instEvent.DeviceId),
                instEvent,
                opts);
        }


        /// <summary>
        /// Gets summary of event types to seed the UI Search drop-down
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public EventSearchSummary GetEventsSearchSummary(string deviceId)
        {
            var builder = Builders<InstrumentEvent>.Filter;
            var filter = builder.Eq(f => f.DeviceId, deviceId);

            var sort = Builders<InstrumentEvent>.Sort.Descending(f => f.EventTimestamp);
            var events =
                MongoCnn.InstEventCollection.Find(filter)
                    .Sort(sort)
                    .ToList();
            EventSearchSummary res = new EventSearchSummary();
            for (int i = 0; i < events.Count; i++)
            {
                res.AddEventType(events[i].EventCategory);
            }

            return res;
        }

        /// <summary>
        /// Returns all events for a specified Device ID
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public List<InstrumentEvent> GetEventsByDeviceId(string deviceId)
        {
            return MongoCnn.InstEventCollection.Find(
                Builders<InstrumentEvent>.Filter.Eq(
                    d => d.DeviceId, deviceId)
            ).ToList();
        }

        /// <summary>
        /// Simple projection on instruments for DisplayNames
        /// </summary>
        /// <param name="deviceIdList"></param>
        /// <returns></returns>
        public List<string> GetDisplayNamesByDeviceIds(List<string> deviceIdList)
        {

            var builder = Builders<InstrumentInfo>.Filter; //field search
            var filter = builder.In(f => f.DeviceId, deviceIdList);
            return MongoCnn.InstInfoCollection.Find(filter).SortByDescending(f => f.InstrumentStatusLastUpdated).Project(f=>f.AcquisitionStationName).ToList();
        }
    }
}
