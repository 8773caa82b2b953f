/*
 * Sets up, once per process, how the MongoDB driver turns the model classes into BSON documents
 * and back. DefineSerialization first registers a convention pack that stores enums as their
 * names. It then registers one class map per model type. Each map starts from AutoMap; some maps
 * choose a domain key as the document _id, some keep a string id that is generated and stored as
 * an ObjectId, and most skip unknown fields when reading. Class maps are global to the driver and
 * RegisterClassMap throws for a type that is already registered, so this method must run only once
 * and before any of these types is read or written.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Bson.Serialization.Serializers;
using System;

using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.ICSCommon.Dal.Connection
{
    /// <summary>
    /// Conventions to manage how objects are serialized in Mongo
    /// </summary>
    public static class MongoSerialization
    {
        /// <summary>
        /// Defines To enable DefineMaps to default to storing the names of enum values,
        /// you must first register an EnumRepresentationConvention with BsonType.String.
        /// </summary>
        internal static void DefineSerialization()
        {
            // Enables DefineMaps to default to storing the names of enum values.
            var conventionPack = new ConventionPack();
            // Enum members are written by name, for example "Running" rather than its integer, so
            // renaming an enum member changes what is written and what stored names can be read
            // back.
            conventionPack.Add(new EnumRepresentationConvention(BsonType.String));
            // The filter accepts every type, so the convention covers enums anywhere, not only in
            // the classes below. It is registered before the class maps because AutoMap looks up
            // conventions at the moment each map is built.
            ConventionRegistry.Register("EnumStringConvention", conventionPack, t => true);

            // For serializing InstrumentInfo.
            BsonClassMap.RegisterClassMap<InstrumentInfo>(cm =>
            {
                // AutoMap maps the public read/write members, and by the default convention it
                // takes a member named Id as the id.
                cm.AutoMap();
                // DeviceId becomes the _id element, so there is one document per device, and a
                // second insert with the same DeviceId fails on the unique _id index.
                cm.MapIdMember(c => c.DeviceId);
                // When reading, a stored field with no matching member, such as one removed from
                // the class, is skipped instead of raising a format error.
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing AcqQueue.
            BsonClassMap.RegisterClassMap<AcqQueue>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing AcqQueueSequence.
            BsonClassMap.RegisterClassMap<AcqQueueSequence>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing AcqQueueSample.
            BsonClassMap.RegisterClassMap<AcqQueueSample>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing RealTimeChroData.
            BsonClassMap.RegisterClassMap<RealTimeChroData>(cm =>
            {
                cm.AutoMap();
                // Here the key member is spelled DeviceID, and it becomes _id, giving one
                // real-time chromatogram document per device.
                cm.MapIdMember(c => c.DeviceID);
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing ChroPlotData.
            BsonClassMap.RegisterClassMap<ChroPlotData>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing ChroDataPoint.
            BsonClassMap.RegisterClassMap<ChroDataPoint>(cm =>
            {
                cm.AutoMap();
                // Each point is stored as { t: ..., i: ... } instead of full member names, which
                // keeps large arrays of points small. Any query or projection on these fields must
                // use "t" and "i".
                cm.GetMemberMap(m => m.Time).SetElementName("t");
                // If these element names change, documents already stored with "t" and "i" still
                // load, because extra elements are ignored, but Time and Intensity silently stay
                // at their default values.
                cm.GetMemberMap(m => m.Intensity).SetElementName("i");
                cm.SetIgnoreExtraElements(true);
            });
            

            // For serializing RuntimeEstimate.
            BsonClassMap.RegisterClassMap<RuntimeEstimate>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing RunManagerStatus.
            BsonClassMap.RegisterClassMap<RunManagerStatus>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing ServiceBundleExecutionStatus.
            BsonClassMap.RegisterClassMap<ServiceBundleExecutionStatus>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DeviceStatusData.
            BsonClassMap.RegisterClassMap<DeviceStatusData>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstConfigured.
            BsonClassMap.RegisterClassMap<InstConfigured>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstrumentEvent.
            BsonClassMap.RegisterClassMap<InstrumentEvent>(cm =>
            {
                cm.AutoMap();
                // IdMemberMap is the member that AutoMap picked by convention. If the class has no
                // such member it is null, and this line throws during registration.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailSequenceActivityEvent.
            BsonClassMap.RegisterClassMap<DetailSequenceActivityEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailErrorEvent.
            BsonClassMap.RegisterClassMap<DetailErrorEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing LogbookOption.
            BsonClassMap.RegisterClassMap<LogbookOption>(cm =>
            {
                cm.AutoMap();
                // Same generated string ObjectId id as InstrumentEvent. This map does not ignore
                // extra elements, so an unknown field in a stored document makes reading it throw.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
            });

            // For serializing DetailShareWithServiceEvent.
            BsonClassMap.RegisterClassMap<DetailShareWithServiceEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailInstConfigurationEvent.
            BsonClassMap.RegisterClassMap<DetailInstConfigurationEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstConfigurationChange.
            BsonClassMap.RegisterClassMap<InstConfigurationChange>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailCalibrationEvent.
            BsonClassMap.RegisterClassMap<DetailCalibrationEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing CalibrationResult.
            BsonClassMap.RegisterClassMap<CalibrationResult>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailSoftwareChangeEvent.
            BsonClassMap.RegisterClassMap<DetailSoftwareChangeEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailPowerCycleEvent.
            BsonClassMap.RegisterClassMap<DetailPowerCycleEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing CustomerAttachment.
            BsonClassMap.RegisterClassMap<CustomerAttachment>(cm =>
            {
                cm.AutoMap();
                // Unmapped members are neither written nor read. Because extra elements are
                // ignored, a stored document that still holds this field loads without error, and
                // the field's value is dropped.
                cm.UnmapMember(m => m.SecureDownloadUrl); // The download URL should't be stored in mongo.
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing DetailCustomEvent.
            BsonClassMap.RegisterClassMap<DetailCustomEvent>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing MethodRuntime.
            BsonClassMap.RegisterClassMap<MethodRuntime>(cm =>
            {
                cm.AutoMap();
                // Method runtime documents get a generated string ObjectId id, the same way as
                // InstrumentEvent.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing MethodRuntimeMeasurement.
            BsonClassMap.RegisterClassMap<MethodRuntimeMeasurement>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing TfcUserSettings.
            BsonClassMap.RegisterClassMap<TfcUserSettings>(cm =>
            {
                cm.AutoMap();
                // UserId is the _id, giving one settings document per user.
                cm.MapIdMember(c => c.UserId);
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstrumentNotifySettings.
            BsonClassMap.RegisterClassMap<InstrumentNotifySettings>(cm =>
            {
                cm.AutoMap();
                // Notification settings are keyed by device, so there is one document per
                // DeviceId.
                cm.MapIdMember(c => c.DeviceId);
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing UserNotificationSetting.
            BsonClassMap.RegisterClassMap<UserNotificationSetting>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstrumentSettings.
            BsonClassMap.RegisterClassMap<InstrumentSettings>(cm =>
            {
                cm.AutoMap();
                // Keyed by DeviceId. Without the ignore-extra setting, any stored field that has
                // no member here causes a deserialization error.
                cm.MapIdMember(c => c.DeviceId);
            });

            // For serializing AppSecurity.
            BsonClassMap.RegisterClassMap<AppSecurity>(cm =>
            {
                cm.AutoMap();
                // PrincipalId is the _id, so each principal has at most one security document.
                // Unknown fields are not tolerated on read.
                cm.MapIdMember(c => c.PrincipalId);
            });

            // For serializing InstSecurityAdapt.
            BsonClassMap.RegisterClassMap<InstSecurityAdapt>(cm =>
            {
                cm.AutoMap();
                // One security-adaptation document per DeviceId. Unknown fields make reading fail.
                cm.MapIdMember(c => c.DeviceId);
            });

            // For serializing SproxUserInfo.
            BsonClassMap.RegisterClassMap<SproxUserInfo>(cm =>
            {
                cm.AutoMap();
                // Keyed by PrincipalId like AppSecurity, but this map skips unknown fields.
                cm.MapIdMember(c => c.PrincipalId);
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing schema upgrade.
            BsonClassMap.RegisterClassMap<AppStartup>(cm =>
            {
                cm.AutoMap();
                // Startup records get a generated string ObjectId id. This map does not ignore
                // extra elements.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
            });

            // For serializing app db schema history item.
            BsonClassMap.RegisterClassMap<AppDbSchemaHistory>(cm =>
            {
                cm.AutoMap();
                // SchemaVersion is the _id, so each schema version can be recorded only once, and
                // a second insert for the same version fails with a duplicate key error.
                cm.MapIdMember(c => c.SchemaVersion);
            });

            // For serializing app settings.
            BsonClassMap.RegisterClassMap<AppSettingsDynamic>(cm =>
            {
                cm.AutoMap();
                // Dynamic app settings use the id chosen by convention and skip unknown fields.
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing service bundle clean-up settings.
            BsonClassMap.RegisterClassMap<ServiceBundleCleanUpSettings>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstCommand.
            BsonClassMap.RegisterClassMap<InstCommand>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing CommandData.
            BsonClassMap.RegisterClassMap<CommandData>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing job log entries.
            BsonClassMap.RegisterClassMap<JobLogEntry>(cm =>
            {
                cm.AutoMap();
                // Each job log entry gets a generated ObjectId id when inserted without one.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
                cm.SetIgnoreExtraElements(true);
            });

            // For serializing InstConnectivityHistory.
            BsonClassMap.RegisterClassMap<InstConnectivityHistory>(cm =>
            {
                cm.AutoMap();
                // Connectivity history entries use the same generated string ObjectId id, and
                // unknown fields are skipped when reading.
                cm.IdMemberMap
                    .SetIdGenerator(StringObjectIdGenerator.Instance)
                    .SetSerializer(new StringSerializer(BsonType.ObjectId));
                cm.SetIgnoreExtraElements(true);
            });
        }
    }
}
