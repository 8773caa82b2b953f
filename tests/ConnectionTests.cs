/*
 * Integration tests of MongoCnn against the local database. They check which database it opens,
 * that a second Initialize does not switch it, and how events are stored. They also test the
 * rename, drop and existence helpers for collections. Db.NewId gives collection and device names
 * that do not clash between runs.
 */
using System;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Util.Utility;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Db.Init runs before every test.
        /// </summary>
        public ConnectionTests() => Db.Init();

        [Fact]
        public void ConnectsToTheConfiguredDatabaseOnce()
        {
            Assert.Equal(AppConfigValues.Instance.MongoDb, MongoCnn._database.DatabaseNamespace.DatabaseName);
            // The bucket name comes from the local settings file, so this assertion pins that
            // file's contents.
            Assert.Equal("logbook-images", AppConfigValues.Instance.LogbookImagesBucket);

            // A second Initialize with another environment name must leave the open database as it
            // was, which the next assertion checks.
            MongoCnn.Initialize("other");
            Assert.Equal(AppConfigValues.Instance.MongoDb, MongoCnn._database.DatabaseNamespace.DatabaseName);

            var id = Db.NewId("cnn");
            MongoCnn.InstEventCollection.InsertOne(new InstrumentEvent { DeviceId = id, EventCategory = EventCategory.Error });
            var stored = MongoCnn._database.GetCollection<BsonDocument>("instevent").Find(new BsonDocument("DeviceId", id)).Single();
            // The event's Id was left unset, yet the stored document still gets an ObjectId _id.
            Assert.Equal(BsonType.ObjectId, stored["_id"].BsonType);
            // The enum is stored by name, so a query on the raw collection must compare against
            // "Error", not a number.
            Assert.Equal("Error", stored["EventCategory"].AsString);
        }

        [Fact]
        public void RenameMovesAnExistingTargetAside()
        {
            var source = Db.NewId("src");
            var target = Db.NewId("dst");
            MongoCnn._database.GetCollection<BsonDocument>(source).InsertOne(new BsonDocument("v", "new"));
            MongoCnn._database.GetCollection<BsonDocument>(target).InsertOne(new BsonDocument("v", "old"));

            // When the target already exists, its old data is kept under a new name. That name is
            // the target plus an underscore and five more characters, as the length check of
            // target.Length + 6 shows.
            Assert.True(MongoCnn.RenameCollection(source, target));

            Assert.False(MongoCnn.IsCollectionFound(source));
            Assert.Equal("new", MongoCnn._database.GetCollection<BsonDocument>(target).Find(new BsonDocument()).Single()["v"].AsString);
            var names = MongoCnn._database.ListCollectionNames().ToList();
            Assert.Contains(names, n => n.StartsWith(target + "_") && n.Length == target.Length + 6);
            // Renaming again returns false because the source no longer exists after the first
            // rename.
            Assert.False(MongoCnn.RenameCollection(source, target));
        }

        [Fact]
        public void DropAndFindCollections()
        {
            var name = Db.NewId("drop");
            // Dropping a collection that does not exist returns false instead of throwing.
            Assert.False(MongoCnn.DropCollection(name));
            MongoCnn._database.GetCollection<BsonDocument>(name).InsertOne(new BsonDocument());
            Assert.True(MongoCnn.IsCollectionFound(name));
            // The lookup is case-sensitive, so the upper-cased name is not found.
            Assert.False(MongoCnn.IsCollectionFound(name.ToUpper()));
            Assert.True(MongoCnn.DropCollection(name));
            Assert.False(MongoCnn.IsCollectionFound(name));
        }

        [Fact]
        public void CollectionNamesAreRequired()
        {
            // An empty name counts as missing just like null, and both raise
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => MongoCnn.RenameCollection("", "b"));
            Assert.Throws<ArgumentNullException>(() => MongoCnn.RenameCollection("a", null));
            Assert.Throws<ArgumentNullException>(() => MongoCnn.IsCollectionFound(null));
        }
    }
}
