using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Util;
using Brimerel.ICSCommon.Dal.Connection;

namespace Brimerel.ICSCommon.Dal.MongoDal
{
    public interface IInstSecurityAdaptDal
    {
        void Insert(InstSecurityAdapt data);
        string GenerateMasterToken();
        InstSecurityAdapt GetByDeviceId(string deviceId);
        List<InstSecurityAdapt> GetAll();
        bool? UserHasAccess(string deviceId, string sproxPrincipalId);
        void AddLinkedUser(string deviceId, string principalId, string userName);
        bool RemoveUser(string deviceId, string userPrincipalId);
        bool ValidateInstToken(string deviceId, string masterToken, string principalId);
        long Delete(string deviceId);
        void MoveToArchive(string deviceId, string archiveComment);
        List<string> GetAllLinkedDevicesForUser(string userPrincipalId);
        bool ModifyUserRole(string deviceId, string principalId, string newRole);
    }
}

namespace Brimerel.ICSCommon.Dal.MongoDal.V2
{
    public class InstSecurityAdaptDal : IInstSecurityAdaptDal
    {

        public void Insert(InstSecurityAdapt data)
        {
            MongoCnn.InstSecurityCollection.InsertOne(data);
        }

        public string GenerateMasterToken()
        {
            return $"{Guid.NewGuid():N}";
        }


        public InstSecurityAdapt GetByDeviceId(string deviceId)
        {
            var builder = Builders<InstSecurityAdapt>.Filter;
            var filter = builder.Eq(f => f.DeviceId, deviceId);
            return MongoCnn.InstSecurityCollection.Find(filter).FirstOrDefault();
        }

        public List<InstSecurityAdapt> GetAll()
        {
            return MongoCnn.InstSecurityCollection.Find(FilterDefinition<InstSecurityAdapt>.Empty).ToList();
        }

        public bool? UserHasAccess(string deviceId, string sproxPrincipalId)
        {
            var existingData = GetByDeviceId(deviceId);
            if (existingData?.Users == null || existingData.Users.Count == 0 || sproxPrincipalId == null)
                return null;

            return existingData?.Users.FirstOrDefault(u => sproxPrincipalId == u.PrincipalId) != null;
        }

        public void AddLinkedUser(string deviceId, string principalId, string userName)
        {
            var existingData = GetByDeviceId(deviceId);

            InstUserAdapt linkedUser = ConstructOrUpdateLinkedUser(principalId, userName, existingData);

            //#1. Updating the current instrument; an already linked user's old entry is pulled first.
            MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update.PullFilter(d => d.Users, u => u.PrincipalId == principalId));
            MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update.Combine(
                    Builders<InstSecurityAdapt>.Update.Push(
                        d => d.Users, linkedUser),
                    Builders<InstSecurityAdapt>.Update.Pull(
                        d => d.UsersPendingLinking, principalId))
            );

            //#2. Update -> set AdministratorUserDisplayName = UserName
            MongoCnn.InstInfoCollection.UpdateOne(
                Builders<InstrumentInfo>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstrumentInfo>.Update.Combine(
                    Builders<InstrumentInfo>.Update.Set(
                        d => d.AdministratorUserDisplayName,
                        linkedUser.UserName),
                Builders<InstrumentInfo>.Update.Set(
                            d => d.AdministratorUserPrincipalId,
                            linkedUser.PrincipalId))
                );
        }


        /// <summary>
        /// Removes the user from the linked user list of the instrument's instrument-security (adapt) record.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="userPrincipalId"></param>
        /// <returns></returns>
        public bool RemoveUser(string deviceId, string userPrincipalId)
        {
            var existingData = GetByDeviceId(deviceId);

            if (userPrincipalId == existingData?.CurrentManager?.PrincipalId)
            {
                throw new AppException(ErrorCodes.ValidationError, "You cannot remove the administrator.",
                    $"Can't remove admin-user {userPrincipalId} from device-id {deviceId}");
            }

            var result = MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update
                    .PullFilter(s => s.Users, u => u.PrincipalId == userPrincipalId)
            );

            return result?.MatchedCount > 0;
        }

        /// <summary>
        /// Returns True if the token was validated against the device, false if not.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="masterToken"></param>
        /// <param name="principalId"></param>
        /// <returns></returns>
        public bool ValidateInstToken(string deviceId, string masterToken, string principalId)
        {
            var existingData = GetByDeviceId(deviceId);

            if (existingData == null)
                return false;

            var currentManager = existingData.CurrentManager;

            // If no current administrator (e.g., current admin got deleted), check if
            // the original administrator is requesting to become the manager again.
            if (currentManager == null)
            {
                var originalManager = existingData.OriginalManager;

                // Give this user access again if they are the original admin and they have a valid token 
                if (originalManager?.PrincipalId == principalId && existingData.MasterToken == masterToken)
                {
                    ModifyManagerWithOriginalAdmin(deviceId);
                    return true;
                }

                return false;
            }

            return currentManager.PrincipalId == principalId && existingData.MasterToken == masterToken;
        }

        public long Delete(string deviceId)
        {
            var filter = Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId);
            var result = MongoCnn.InstSecurityCollection.DeleteOne(filter);
            if (result == null)
                return 0;
            return result.DeletedCount;
        }

        public void MoveToArchive(string deviceId, string archiveComment)
        {
            var result = GetByDeviceId(deviceId);

            // Add archive details (AppDbContext)
            result.ArchiveComment = archiveComment;
            MongoCnn.zUnregistered_InstSecurityCollection.InsertOne(result);

            Delete(deviceId);
        }

        /// <summary>
        /// Returns all the device-ids the given user is linked to
        /// </summary>
        /// <param name="userPrincipalId"></param>
        /// <returns></returns>
        public List<string> GetAllLinkedDevicesForUser(string userPrincipalId)
        {
            var filter = Builders<InstSecurityAdapt>.Filter.ElemMatch(d => d.Users, d => d.PrincipalId == userPrincipalId);
            return MongoCnn.InstSecurityCollection.Find(filter).Project(r => r.DeviceId).ToList();
        }


        /// <summary>
        /// Modifies the manager -- for now just considering "Admin", removing a user from the linked user list.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="principalId"></param>
        /// <param name="newRole"></param>
        /// <returns></returns>
        public bool ModifyUserRole(string deviceId, string principalId, string newRole)
        {
            if (!newRole.Equals("Admin", StringComparison.OrdinalIgnoreCase))
                return false;

            var existingData = GetByDeviceId(deviceId);
            //this implies that we are demoting someone who is not admin...so no-op is okay.
            if (existingData == null || 
                existingData.CurrentManager?.PrincipalId == null ||
                (existingData.CurrentManager.PrincipalId != principalId 
                && existingData.OriginalManager?.PrincipalId != principalId))
                return false;

            InstUserAdapt oldUserInfo = ConstructOrUpdateLinkedUserForUpdateManager(existingData.CurrentManager.PrincipalId, existingData);

            var newUserInfo = existingData.Users?.Find(u => u.PrincipalId == principalId)
                ?? (existingData.CurrentManager.PrincipalId == principalId ? existingData.CurrentManager : existingData.OriginalManager);
            //Push and pull on the same array can't share one update
            MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update.Push(d => d.Users, oldUserInfo));
            var result = MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update.Combine(
                    Builders<InstSecurityAdapt>.Update.PullFilter(s => s.Users, u => u.PrincipalId == principalId),
                    Builders<InstSecurityAdapt>.Update.Set(d => d.CurrentManager, newUserInfo))
            );

            //Replace manager name and principal
            MongoCnn.InstInfoCollection.UpdateOne(
                Builders<InstrumentInfo>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstrumentInfo>.Update.Combine(
                    Builders<InstrumentInfo>.Update.Set(d => d.AdministratorUserDisplayName, newUserInfo.UserName),
                    Builders<InstrumentInfo>.Update.Set(d => d.AdministratorUserPrincipalId, newUserInfo.PrincipalId))
            );
            return result?.MatchedCount > 0;
        }


        #region Private Methods


        private InstUserAdapt ConstructOrUpdateLinkedUser(string principalId, string userName, InstSecurityAdapt existingData)
        {
            var builder = Builders<SproxUserInfo>.Filter;  //variable
            var filter = builder.Eq(f => f.PrincipalId, principalId); //field search
            SproxUserInfo sproxUser = MongoCnn.SproxUserInfo.Find(filter).FirstOrDefault();

            if (string.IsNullOrEmpty(userName) || principalId == null)
            {
                var firstName = sproxUser?.FirstName;
                var lastName = sproxUser?.LastName;
                userName = firstName + " " + lastName;
            }

            var linkedUser = existingData?.Users?.FirstOrDefault(u => u.PrincipalId == principalId);
            if (linkedUser == null)
                return new InstUserAdapt(principalId, userName);

            linkedUser.UpdateLinkedDate();
            linkedUser.CheckIfUserIsPresentInSprox(sproxUser);
            return linkedUser;
        }

        private InstUserAdapt ConstructOrUpdateLinkedUserForUpdateManager(string principalId, InstSecurityAdapt existingData)
        {
            // Check if linkedUser's principalId is equal to the givenId(principalId).
            // If found -> We are changing the roles from User to Admin and vice-versa
            // If not found -> It must be a new user adding in

            var linkedUser = existingData.Users?.Find(u => u.PrincipalId == principalId);

            if (linkedUser != null )
            {
                if (linkedUser.CheckIfUserIsPresentInSprox())
                    linkedUser.UserState = InstSecurityLinkedUserState.Active.ToString();
                else
                    linkedUser.UserState = InstSecurityLinkedUserState.InvitationSent.ToString();
                return linkedUser;
            }

            SproxUserInfo sproxUserInfo = MongoCnn.SproxUserInfo.Find(
                    Builders<SproxUserInfo>.Filter.Eq(d => d.PrincipalId, principalId))
                    .FirstOrDefault();

            var firstName = sproxUserInfo?.FirstName;
            var lastName = sproxUserInfo?.LastName;
            var userName = firstName + " " + lastName;

            linkedUser = new InstUserAdapt(principalId, userName);
            linkedUser.CheckIfUserIsPresentInSprox();

            return linkedUser;
        }

        /// <summary>
        /// Changing the manager back to the original admin
        /// Restricted to Admin->User transactions only (Disconnect path)
        /// </summary>
        /// <param name="deviceId"></param>
        private void ModifyManagerWithOriginalAdmin(string deviceId)
        {
            var originalManager = GetByDeviceId(deviceId)?.OriginalManager;

            MongoCnn.InstSecurityCollection.UpdateOne(
                Builders<InstSecurityAdapt>.Filter.Eq(d => d.DeviceId, deviceId),
                Builders<InstSecurityAdapt>.Update.Combine(
                    Builders<InstSecurityAdapt>.Update.Set(d => d.CurrentManager, originalManager),
                    Builders<InstSecurityAdapt>.Update.Set(d => d.OriginalManager, null)));

            //Update the instrument info should happen too - the only reason why we are not doing
            //this part is because we know we are swapping this with the original admin, so
            //no point in replacing the mongo id again
        }

        #endregion

    }
}
