/*
 * Keeps one process-wide MongoDB client and database handle in static fields, and exposes each
 * typed collection as a property that looks up a fixed collection name on that database. One of
 * the two Initialize overloads must run first: every collection property and the rename, drop and
 * exists helpers read _database. Initialize reads AppConfigValues only on the call that actually
 * builds the client, so config changes made after that have no effect on the connection.
 * RenameCollection and DropCollection both check existence through IsCollectionFound, which lists
 * collections filtered by exact name.
 */
using System;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Dal.MongoDal.SchemaUpgrade;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Util.Utility;

namespace Brimerel.ICSCommon.Dal.Connection
{
    /// <summary>
    /// Maps each collection property in MongoCnn to the literal collection name stored in the
    /// database; note that Instsettings holds "instsetting", so the constant's name and the stored
    /// name differ.
    /// </summary>
    class CollectionName
    {
        public const string instinfo = "instinfo";
        public const string instevent = "instevent";
        public const string sigpacket = "sigpacket";
        public const string methodruntime = "methodruntime";
        public const string realtimechro = "realtimechro";
        public const string appusersetting = "appusersetting";
        public const string instnotify = "instnotify";
        public const string autoinc = "autoinc";
        public const string instcommand = "instcommand";
        public const string appsecurity = "appsecurity";
        public const string instsecurity = "instsecurity";
        public const string zUnregistered_instsecurity = "zUnregistered_instsecurity";
        public const string appdbschemahistory = "appdbschemahistory";
        public const string appstartup = "appstartup";
        public const string appsetting = "appsetting";
        public const string joblog = "joblog";
        public const string zUnregistered_instinfo = "zUnregistered_instinfo";
        public const string Instsettings = "instsetting";
        public const string dcmigrationhistory = "dcmigrationhistory";
        public const string instconnectivityhistory = "instconnectivityhistory";
        public const string sproxuserinfo = "sproxuserinfo";

    }

    /// <summary>
    /// Static holder for the connection; all members share _client and _database, which stay null
    /// until an Initialize overload succeeds.
    /// </summary>
    public class MongoCnn
    {
        /// <summary>
        /// The Client
        /// </summary>
        internal static IMongoClient _client;

        /// <summary>
        /// The Database
        /// </summary>
        public static IMongoDatabase _database;

        /// <summary>
        /// Flag to notify nunit that it needs to change the cnn to localhost:27017
        /// </summary>
        public static bool IsLocalHost = false;

        /// <summary>
        /// Only forwards agentEnv to AppConfigValues and never touches _client, so it changes the
        /// connection only if called before the first Initialize.
        /// </summary>
        public static void PresetEnvironment(string agentEnv)
        {
            AppConfigValues.Instance.SetAppConfigValues(agentEnv);
        }
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public static void Initialize()
        {
            // Only the first call builds the client; later calls to either overload return here,
            // so the database picked by that first call stays in use for the whole process.
            if (_client != null)
            {
                return;
            }

            // The configured connection string is a format string whose {0} placeholder receives
            // the password; a string without a placeholder is used unchanged.
            string cnn = string.Format(AppConfigValues.Instance.MongoCnn, AppConfigValues.Instance.MongoDbPass);
            // Local mode replaces the whole string, formatted password included, with an
            // unauthenticated connection to the default port.
            if (IsLocalHost)
            {
                cnn = "mongodb://localhost:27017";
            }
            _client = new MongoClient(MongoClientSettings.FromUrl(new MongoUrl(cnn)));

            _database = _client.GetDatabase(AppConfigValues.Instance.MongoDb);

            // Serialization is registered right after the client is built, so it happens once per
            // process along with it.
            MongoSerialization.DefineSerialization();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public static void Initialize(string dbName)
        {

            // If a client already exists, dbName is ignored and the database chosen by the earlier
            // call is kept, even when a test asks for a different one.
            if (_client != null)
            {
                return;
            }
            string cnn = string.Format(AppConfigValues.Instance.MongoCnn, AppConfigValues.Instance.MongoDbPass);
            if (IsLocalHost)
            {
                cnn = "mongodb://localhost:27017";
            }
            _client = new MongoClient(MongoClientSettings.FromUrl(new MongoUrl(cnn)));

            //this will allow us to use multiple databases for unit testing
            _database = _client.GetDatabase(dbName);

            //on some machine, the serialization settings may not be defined correctly
            //define it here (just in case)
            MongoSerialization.DefineSerialization();
        }

        /// <summary>
        /// DcMigrationHistory Collection
        /// </summary>
        public static IMongoCollection<DcMigrationHistoryData> DcMigrationHistoryCollection => _database.GetCollection<DcMigrationHistoryData>(CollectionName.dcmigrationhistory);

        /// <summary>
        /// The Instrument Information Collection
        /// </summary>
        public static IMongoCollection<InstrumentInfo> InstInfoCollection => _database.GetCollection<InstrumentInfo>(CollectionName.instinfo);


        /// <summary>
        /// Like every collection property here, this calls GetCollection on each access rather than
        /// caching a handle, and it throws NullReferenceException if Initialize has not run.
        /// </summary>
        public static IMongoCollection<InstConnectivityHistory> InstConnectivityHistory => _database.GetCollection<InstConnectivityHistory>(CollectionName.instconnectivityhistory);
        /// <summary>
        /// The Instrument Event Collection
        /// </summary>
        public static IMongoCollection<InstrumentEvent> InstEventCollection => _database.GetCollection<InstrumentEvent>(CollectionName.instevent);

        /// <summary>
        /// The method run time collection
        /// </summary>
        public static IMongoCollection<MethodRuntime> MethodRuntimeCollection => _database.GetCollection<MethodRuntime>(CollectionName.methodruntime);

        /// <summary>
        /// Gets the real time chro data.
        /// </summary>
        /// <value>
        /// The real time chro data.
        /// </value>
        public static IMongoCollection<RealTimeChroData> RealTimeChroData => _database.GetCollection<RealTimeChroData>(CollectionName.realtimechro);

        /// <summary>
        /// The User Settings Collection
        /// </summary>
        public static IMongoCollection<TfcUserSettings> AppUserSettingsCollection => _database.GetCollection<TfcUserSettings>(CollectionName.appusersetting);

        /// <summary>
        /// Email notification settings
        /// </summary>
        public static IMongoCollection<InstrumentNotifySettings> InstNotifySettingsCollection => _database.GetCollection<InstrumentNotifySettings>(CollectionName.instnotify);
        /// <summary>
        /// Auto Increment Table.
        /// </summary>
        public static IMongoCollection<AutoInc> AutoIncColl => _database.GetCollection<AutoInc>(CollectionName.autoinc);

        /// <summary>
        /// Get collection of Commands sent to instrument
        /// </summary>
        public static IMongoCollection<InstCommandMessage> InstCommandMessageCollection => _database.GetCollection<InstCommandMessage>(CollectionName.instcommand);

        /// <summary>
        /// Gets the application security collection
        /// </summary>
        public static IMongoCollection<AppSecurity> AppSecurity => _database.GetCollection<AppSecurity>(CollectionName.appsecurity);

        /// <summary>
        /// Gets the instrument security collection
        /// </summary>
        public static IMongoCollection<InstSecurityAdapt> InstSecurityCollection => _database.GetCollection<InstSecurityAdapt>(CollectionName.instsecurity);

        /// <summary>
        /// Gets the unregistered instrument security collection
        /// </summary>
        public static IMongoCollection<InstSecurityAdapt> zUnregistered_InstSecurityCollection => _database.GetCollection<InstSecurityAdapt>(CollectionName.zUnregistered_instsecurity);

        /// <summary>
        /// Uses the same InstrumentInfo type as InstInfoCollection but a separate collection, so
        /// documents can be moved between the two without a type change.
        /// </summary>
        public static IMongoCollection<InstrumentInfo> zUnregistered_InstInfoCollection => _database.GetCollection<InstrumentInfo>(CollectionName.zUnregistered_instinfo);

        public static IMongoCollection<AppDbSchemaHistory> AppDbSchemaHistoryCollection => _database.GetCollection<AppDbSchemaHistory>(CollectionName.appdbschemahistory);
        public static IMongoCollection<AppStartup> AppStartupCollection => _database.GetCollection<AppStartup>(CollectionName.appstartup);

        public static IMongoCollection<InstrumentSettings> InstSettingsCollection => _database.GetCollection<InstrumentSettings>(CollectionName.Instsettings);

        public static IMongoCollection<AppSettingsDynamic> AppSettingCollection => _database.GetCollection<AppSettingsDynamic>(CollectionName.appsetting);

        public static IMongoCollection<JobLogEntry> JobLogCollection => _database.GetCollection<JobLogEntry>(CollectionName.joblog);

        public static IMongoCollection<SproxUserInfo> SproxUserInfo => _database.GetCollection<SproxUserInfo>(CollectionName.sproxuserinfo);

        /// <summary>
        /// Returns false without changes when oldName does not exist, true after renaming; a
        /// collection already holding newName is moved aside rather than overwritten.
        /// </summary>
        public static bool RenameCollection(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(oldName))
            {
                throw new ArgumentNullException("oldName is required");
            }
            if (string.IsNullOrEmpty(newName))
            {
                throw new ArgumentNullException("newName is required");
            }

            if (!IsCollectionFound(oldName))
            {
                return false;
            }

            if (IsCollectionFound(newName))
            {
                // Default Guid text begins with eight hex digits, so the suffix is five hex
                // characters, e.g. "instinfo" becomes "instinfo_3f2a9".
                string renamed = newName + "_" + Guid.NewGuid().ToString().Substring(0, 5);
                _database.RenameCollection(newName, renamed);
            }

            // The target was moved aside just above, so DropTarget false makes the server reject
            // the rename instead of dropping a collection that appeared since.
            _database.RenameCollection(oldName, newName, new RenameCollectionOptions { DropTarget = false });

            return true;
        }

        /// <summary>
        /// Returns false when the collection is absent instead of issuing the drop, and true once
        /// it has been dropped.
        /// </summary>
        public static bool DropCollection(string collectionName)
        {
            if (!IsCollectionFound(collectionName))
            {
                return false;
            }

            _database.DropCollection(collectionName);
            return true;
        }

        /// <summary>
        /// Throws ArgumentNullException for null or empty names; otherwise asks the server for
        /// collections whose name matches exactly and reports whether the cursor yields any.
        /// </summary>
        public static bool IsCollectionFound(string collectionName)
        {
            if (string.IsNullOrEmpty(collectionName))
            {
                throw new ArgumentNullException("collectionName is required");
            }

            var filter = new BsonDocument("name", collectionName);
            var collections = _database.ListCollections(new ListCollectionsOptions { Filter = filter });

            return collections.Any();
        }
    }
}
