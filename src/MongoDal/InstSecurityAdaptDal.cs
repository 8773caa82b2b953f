/*
 * Keeps one security record per device in a MongoDB collection, found by DeviceId and holding a
 * master token and a list of linked users with principal ids and roles. Most changes to the user
 * list load the record, edit the list in memory and write the whole document back through Update,
 * which replaces the document whose DeviceId matches. ModifyUserRole instead changes a single user
 * element on the server with a positional update. MoveToArchive copies a record into a second
 * collection with a comment and then deletes it from the main one, while ValidateInstToken needs
 * both the device's master token and a linked principal to succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using MongoDB.Driver;
using MongoDB.Driver.Linq;

using Brimerel.ICSCommon.Dal.Connection;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public class InstSecurityAdaptDal : IInstSecurityAdaptDal
    {
        /// <summary>
        /// Inserts the record as given, without checking whether another record already uses the
        /// same DeviceId.
        /// </summary>
        public void Insert(InstSecurityAdapt data)
        {
            MongoCnn.InstSecurityCollection.InsertOne(data);
        }

        public InstSecurityAdapt GetByDeviceId(string deviceId)
        {
            // FirstOrDefault returns null when no record has this DeviceId, and only the first
            // match when several do.
            return MongoCnn.InstSecurityCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault();
        }




        public List<InstSecurityAdapt> GetAll()
        {
            // The always-true filter matches every document in the collection.
            return MongoCnn.InstSecurityCollection.Find(m => true).ToList();
        }


        /// <summary>
        /// Three results: null when the device has no record or its Users is null, false when the
        /// list exists but lacks the principal (an empty list gives false), and true when some user
        /// has that PrincipalId.
        /// </summary>
        public bool? UserHasAccess(string deviceId, string sproxPrincipalId)
        {
            var obj = MongoCnn.InstSecurityCollection.Find(m => m.DeviceId == deviceId).FirstOrDefault();
            if (obj == null)
                return null;


            var users = obj.Users;
            if (users == null)  // no users listed exist, consider it a miss
                return null;

            return users.Any(m => m.PrincipalId == sproxPrincipalId);
        }


        /// <summary>
        /// The device's record only where principalId is one of its users; null otherwise.
        /// </summary>
        public InstSecurityAdapt GetByDeviceIdAndHasPrincipalId(string deviceId, string principalId)
        {
            // Device id and user membership are tested in one query, so a device without a
            // matching user element yields null rather than its record.
            return MongoCnn.InstSecurityCollection.Find(m => m.DeviceId == deviceId && m.Users.Any(u => u.PrincipalId == principalId)).FirstOrDefault();
        }


        public bool Update(InstSecurityAdapt data)
        {
            // ReplaceOne swaps in the whole document; IsAcknowledged reports the server's
            // acknowledgement of the write, not whether any record matched, so it can be true even
            // when nothing was replaced.
            var result = MongoCnn.InstSecurityCollection.ReplaceOne(m => m.DeviceId == data.DeviceId, data);
            return result.IsAcknowledged;
        }



        public void AddLinkedUser(string deviceId, string principalId, string userName)
        {
            // Throws when the device has no record, so a record must exist before users can be
            // linked.
            var obj = GetByDeviceId(deviceId);
            if (obj == null)
                throw new Exception("instsecurity with DeviceId " + deviceId + " not found");

            // Creating the list lets the first user be linked to a record that was stored without
            // users.
            if (obj.Users == null)
                obj.Users = new List<InstUserAdapt>();

            // An already linked principal is not added again and keeps its role and permissions,
            // but the record is still written back below.
            if (obj.Users.All( m => m.PrincipalId != principalId))
                obj.Users.Add(new InstUserAdapt()
                {
                    PrincipalId = principalId,
                    UserName = userName,
                    UserRole = InstIconUserRole.User,
                    Permissions = new List<UserPermissions>()

                });

            Update(obj);
        }

        /// <summary>
        /// this is a random string generator
        /// </summary>
        /// <returns></returns>
        public string GenerateMasterToken()
        {
            // 32 bytes from the cryptographic generator; BitConverter renders them as
            // dash-separated hex pairs, so removing dashes and lowercasing yields a 64-character
            // lowercase hex string.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }


        public bool RemoveUser(string deviceId, string userPrincipalId)
        {
            var obj = GetByDeviceId(deviceId);
            if (obj == null)
                return false;

            // The null-conditional covers records without a user list; only the first entry with
            // this principal is removed.
            var user = obj.Users?.FirstOrDefault(m => m.PrincipalId == userPrincipalId);
            if (user != null)
            {
                obj.Users.Remove(user);
                // The Update result is not checked, so true means the user was found and the write
                // was sent.
                Update(obj);
                return true;
            }

            return false;
        }

        public bool ValidateInstToken(string deviceId, string masterToken, string principalId)
        {
            // Only null is rejected for deviceId; an empty string still reaches the query.
            if (deviceId == null)
                return false;

            if (string.IsNullOrEmpty(masterToken))
                return false;

            if (string.IsNullOrEmpty(principalId))
                return false;

            // The token has to match in the same query as the device, so a wrong token and an
            // unknown device both give false.
            var obj = MongoCnn.InstSecurityCollection.Find(m => m.DeviceId == deviceId && m.MasterToken == masterToken).FirstOrDefault();
            if (obj == null)
                return false;

            return obj.Users != null && obj.Users.Any(m => m.PrincipalId == principalId);
        }

        public long Delete(string deviceId)
        {
            var result = MongoCnn.InstSecurityCollection.DeleteOne(m => m.DeviceId == deviceId);
            // DeleteOne removes at most one document, so the count is 0 or 1.
            return result.DeletedCount;
        }


        public void MoveToArchive(string deviceId, string archiveComment)
        {
            // An unknown device does nothing and raises no error.
            var obj = this.GetByDeviceId(deviceId);
            if (obj != null)
            {
                obj.ArchiveComment = archiveComment;
                // The comment is set only on the copy written to the archive collection; inserting
                // before deleting means that if the insert throws, the active record is left in
                // place.
                MongoCnn.zUnregistered_InstSecurityCollection.InsertOne(obj);
                Delete(deviceId);
            }
        }


        public List<string> GetAllLinkedDevicesForUser(string userPrincipalId)
        {
            // ElemMatch selects devices with at least one user element for this principal, and
            // Project returns only their DeviceId strings.
            return MongoCnn.InstSecurityCollection
                .Find(Builders<InstSecurityAdapt>.Filter.ElemMatch(p => p.Users, m => m.PrincipalId == userPrincipalId))
                .Project(x => x.DeviceId).ToList();
        }

        /// <summary>
        /// False when the role is not one of InstIconUserRole's names, or the principal is not
        /// linked to the device.
        /// </summary>
        public bool ModifyUserRole(string deviceId, string principalId, string newRole)
        {
            InstIconUserRole role;
            // Parsing ignores case, so the role name may come in any letter case.
            if (!Enum.TryParse(newRole, true, out role))
                return false;

            var filter = Builders<InstSecurityAdapt>.Filter.Where(x =>
                x.DeviceId == deviceId && x.Users.Any(i => i.PrincipalId == principalId)
            );

            // FirstMatchingElement becomes the positional $ operator, so the set hits the user element matched
            // by the filter's Any clause.
            var update = Builders<InstSecurityAdapt>.Update.Set(x => x.Users.FirstMatchingElement().UserRole, role);
            // Result blocks until the asynchronous update completes.
            var result = MongoCnn.InstSecurityCollection.UpdateOneAsync(filter, update).Result;

            // MatchedCount counts the document found by the filter, so setting a user to the role
            // it already has still returns true.
            return result.MatchedCount > 0;
        }



    }
}
