/*
 * Covers the security stores for app administrators and per-instrument access records, in both
 * first-generation and V2 forms. Record builds an access record with a fresh device id, a fixed
 * master token and the given users. Facts insert these records, then link, remove, re-role,
 * validate tokens against, archive or delete them. The V2 facts add manager rules: the current
 * manager cannot be removed, token checks accept the manager and can seat the original manager in
 * an empty seat, and promoting the original manager swaps the manager seat. V2 linking also builds
 * the user's name from stored user info and writes it onto the instrument record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Dal.MongoDal;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Util;
using MongoDB.Driver;
using Xunit;
using V2 = Brimerel.ICSCommon.Dal.MongoDal.V2;

namespace Brimerel.ICSCommon.Dal.Tests
{
    public class SecurityTests
    {
        public SecurityTests() => Db.Init();

        /// <summary>
        /// Each user gets a display name of "name " plus its principal id. The pending list starts
        /// empty so V2 facts can add to it.
        /// </summary>
        private static InstSecurityAdapt Record(params string[] users) => new InstSecurityAdapt
        {
            DeviceId = Db.NewId("sec"),
            MasterToken = "token",
            Users = users.Select(u => new InstUserAdapt(u, "name " + u)).ToList(),
            UsersPendingLinking = new List<string>()
        };

        [Fact]
        public void AdminRolesAreStoredAndFound()
        {
            // Both admin stores go through the same interface assertions, so they are expected to
            // behave alike.
            foreach (IAppAdminSecurityDal dal in new IAppAdminSecurityDal[] { new AppAdminSecurityDal(), new V2.AppAdminSecurityDal() })
            {
                // Counts are measured against the starting count because facts share the admin
                // collection.
                var before = dal.CountRecordsInCollection();
                var admin = Db.NewId("admin");
                dal.Insert(new List<AppSecurity> { new AppSecurity { PrincipalId = admin }, new AppSecurity { PrincipalId = admin + "b" } });

                Assert.Equal(admin, dal.GetAppUserRoleByPrincipalId(admin).PrincipalId);
                Assert.Equal(before + 2, dal.CountRecordsInCollection());
                Assert.Contains(dal.GetAllAppAdminUsers(), a => a.PrincipalId == admin + "b");
                Assert.Null(dal.GetAppUserRoleByPrincipalId(Db.NewId("none")));
                // A second role for an existing principal id throws a MongoException, so principal
                // ids stay unique in the collection.
                Assert.ThrowsAny<MongoException>(() => dal.Insert(new List<AppSecurity> { new AppSecurity { PrincipalId = admin } }));
            }
        }

        [Fact]
        public void AccessRecordLinksUsersAndChecksAccess()
        {
            var dal = new InstSecurityAdaptDal();
            var rec = Record("ann");
            dal.Insert(rec);
            dal.AddLinkedUser(rec.DeviceId, "bob", "Bob");
            // Linking the same user twice keeps one entry, so the list ends with two principals.
            dal.AddLinkedUser(rec.DeviceId, "bob", "Bob");

            Assert.Equal(new[] { "ann", "bob" }, dal.GetByDeviceId(rec.DeviceId).Users.Select(u => u.PrincipalId));
            Assert.Contains(dal.GetAll(), r => r.DeviceId == rec.DeviceId);
            Assert.True(dal.UserHasAccess(rec.DeviceId, "bob"));
            Assert.False(dal.UserHasAccess(rec.DeviceId, "carl"));
            // UserHasAccess returns true or false for a known device and null when the device
            // record does not exist.
            Assert.Null(dal.UserHasAccess(Db.NewId("none"), "bob"));
            Assert.NotNull(dal.GetByDeviceIdAndHasPrincipalId(rec.DeviceId, "bob"));
            Assert.Null(dal.GetByDeviceIdAndHasPrincipalId(rec.DeviceId, "carl"));
            Assert.Equal(new[] { rec.DeviceId }, dal.GetAllLinkedDevicesForUser("ann").Where(d => d == rec.DeviceId));
            // Linking to a missing device throws rather than returning false.
            Assert.Throws<Exception>(() => dal.AddLinkedUser(Db.NewId("none"), "bob", "Bob"));

            // RemoveUser returns true only when a user was actually removed. A repeat removal or
            // an unknown device gives false.
            Assert.True(dal.RemoveUser(rec.DeviceId, "bob"));
            Assert.False(dal.RemoveUser(rec.DeviceId, "bob"));
            Assert.False(dal.RemoveUser(Db.NewId("none"), "bob"));
        }

        [Fact]
        public void TokenNeedsTheDeviceTheTokenAndALinkedUser()
        {
            var dal = new InstSecurityAdaptDal();
            var rec = Record("ann");
            dal.Insert(rec);

            // This store's master tokens are 64 lowercase hex characters; the V2 store gives 32.
            Assert.Matches("^[0-9a-f]{64}$", dal.GenerateMasterToken());
            Assert.True(dal.ValidateInstToken(rec.DeviceId, "token", "ann"));
            Assert.False(dal.ValidateInstToken(rec.DeviceId, "other", "ann"));
            Assert.False(dal.ValidateInstToken(rec.DeviceId, "token", "bob"));
            // A null device id or an empty token is rejected with false rather than an exception.
            Assert.False(dal.ValidateInstToken(null, "token", "ann"));
            Assert.False(dal.ValidateInstToken(rec.DeviceId, "", "ann"));
        }

        [Fact]
        public void RolesChangeAndRecordsAreArchivedOrDeleted()
        {
            var dal = new InstSecurityAdaptDal();
            var rec = Record("ann", "bob");
            dal.Insert(rec);

            // "admin" is accepted but "owner" is not, and an unknown user gives false. Afterwards
            // the first user remains User and the second is Admin.
            Assert.True(dal.ModifyUserRole(rec.DeviceId, "bob", "admin"));
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "bob", "owner"));
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "carl", "admin"));
            Assert.Equal(new[] { InstIconUserRole.User, InstIconUserRole.Admin }, dal.GetByDeviceId(rec.DeviceId).Users.Select(u => u.UserRole));

            // Archiving removes the record and keeps a copy, with its comment, in the unregistered
            // collection.
            dal.MoveToArchive(rec.DeviceId, "sold");
            Assert.Null(dal.GetByDeviceId(rec.DeviceId));
            Assert.Equal("sold", MongoCnn.zUnregistered_InstSecurityCollection.Find(r => r.DeviceId == rec.DeviceId).Single().ArchiveComment);

            var other = Record();
            dal.Insert(other);
            Assert.Equal(1, dal.Delete(other.DeviceId));
        }

        [Fact]
        public void V2LinksUsersAndNamesTheAdministrator()
        {
            var dal = new V2.InstSecurityAdaptDal();
            var rec = Record("ann");
            // The user is placed on the pending list first so the link step can be shown to clear
            // it.
            rec.UsersPendingLinking.Add(rec.DeviceId + "bob");
            dal.Insert(rec);
            new InstrumentInfoDal(new ListLogger()).Insert(new InstrumentInfo { DeviceId = rec.DeviceId });
            // The stored first and last names supply the user name when linking is passed null as
            // the name, giving "Bob Stone".
            MongoCnn.SproxUserInfo.InsertOne(new SproxUserInfo { PrincipalId = rec.DeviceId + "bob", FirstName = "Bob", LastName = "Stone" });

            dal.AddLinkedUser(rec.DeviceId, rec.DeviceId + "bob", null);

            var stored = dal.GetByDeviceId(rec.DeviceId);
            Assert.Equal("Bob Stone", stored.Users.Last().UserName);
            // A newly linked user starts in the InvitationSent state, and the same name becomes
            // the administrator display name on the instrument record.
            Assert.Equal(InstSecurityLinkedUserState.InvitationSent.ToString(), stored.Users.Last().UserState);
            Assert.Empty(stored.UsersPendingLinking);
            Assert.Equal("Bob Stone", new InstrumentInfoDal(new ListLogger()).GetByDeviceId(rec.DeviceId).AdministratorUserDisplayName);
            Assert.True(dal.UserHasAccess(rec.DeviceId, rec.DeviceId + "bob"));
            // A null principal id gives null, not false.
            Assert.Null(dal.UserHasAccess(rec.DeviceId, null));
            Assert.Contains(rec.DeviceId, dal.GetAllLinkedDevicesForUser("ann"));
            Assert.Contains(dal.GetAll(), r => r.DeviceId == rec.DeviceId);
            Assert.Matches("^[0-9a-f]{32}$", dal.GenerateMasterToken());
        }

        [Fact]
        public void V2ManagerRules()
        {
            var dal = new V2.InstSecurityAdaptDal();
            var rec = Record("ann", "bob");
            rec.CurrentManager = new InstUserAdapt("carl", "Carl");
            rec.OriginalManager = rec.Users[1];
            dal.Insert(rec);

            // Removing the current manager is refused with a validation error.
            Assert.Equal(ErrorCodes.ValidationError, Assert.Throws<AppException>(() => dal.RemoveUser(rec.DeviceId, "carl")).ErrorCode);
            // In V2 the current manager passes token validation, while an ordinary user on the
            // record does not.
            Assert.True(dal.ValidateInstToken(rec.DeviceId, "token", "carl"));
            Assert.False(dal.ValidateInstToken(rec.DeviceId, "token", "ann"));
            // Only the original manager can be made Admin, and demoting to User is refused. Here
            // the original manager is the second user, so the change to User and promoting the
            // first user both fail.
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "bob", "User"));
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "ann", "Admin"));

            // Promoting the original manager makes them current manager. They leave the user list
            // and the previous manager is appended, giving ann then carl.
            Assert.True(dal.ModifyUserRole(rec.DeviceId, "bob", "Admin"));
            var stored = dal.GetByDeviceId(rec.DeviceId);
            Assert.Equal("bob", stored.CurrentManager.PrincipalId);
            Assert.Equal(new[] { "ann", "carl" }, stored.Users.Select(u => u.PrincipalId));

            // Ordinary users can still be removed.
            Assert.True(dal.RemoveUser(rec.DeviceId, "ann"));
            Assert.Equal(new[] { "carl" }, dal.GetByDeviceId(rec.DeviceId).Users.Select(u => u.PrincipalId));

            var other = Record("ann");
            other.CurrentManager = new InstUserAdapt("carl", "Carl");
            other.OriginalManager = new InstUserAdapt("dora", "Dora");
            dal.Insert(other);
            // The original manager can take the seat even when they are not among the users.
            Assert.True(dal.ModifyUserRole(other.DeviceId, "dora", "Admin"));
            Assert.Equal("dora", dal.GetByDeviceId(other.DeviceId).CurrentManager.PrincipalId);
        }

        [Fact]
        public void V2OriginalManagerTakesBackAnEmptyManagerSeat()
        {
            var dal = new V2.InstSecurityAdaptDal();
            var rec = Record();
            rec.OriginalManager = new InstUserAdapt("dora", "Dora");
            dal.Insert(rec);

            // With no current manager, the change to Admin is refused, and a wrong token does not
            // help. A valid token check by the original manager moves them into the empty seat and
            // clears OriginalManager.
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "dora", "Admin"));
            Assert.False(dal.ValidateInstToken(rec.DeviceId, "other", "dora"));
            Assert.True(dal.ValidateInstToken(rec.DeviceId, "token", "dora"));
            var stored = dal.GetByDeviceId(rec.DeviceId);
            Assert.Equal("dora", stored.CurrentManager.PrincipalId);
            Assert.Null(stored.OriginalManager);
            // Once the seat is filled, someone who is not the original manager cannot become
            // Admin.
            Assert.False(dal.ModifyUserRole(rec.DeviceId, "eve", "Admin"));
            Assert.False(dal.ValidateInstToken(Db.NewId("none"), "token", "dora"));

            dal.MoveToArchive(rec.DeviceId, "gone");
            Assert.Null(dal.GetByDeviceId(rec.DeviceId));
            Assert.Equal("gone", MongoCnn.zUnregistered_InstSecurityCollection.Find(r => r.DeviceId == rec.DeviceId).Single().ArchiveComment);
            // After archiving, Delete finds nothing and returns 0.
            Assert.Equal(0, dal.Delete(rec.DeviceId));
        }
    }
}
