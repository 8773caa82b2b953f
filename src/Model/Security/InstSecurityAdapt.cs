using System;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Security
{
    public enum InstIconUserRole
    {
        User,
        Admin
    }

    public enum InstSecurityLinkedUserState
    {
        InvitationSent,
        Active
    }

    public class UserPermissions
    {
    }

    /// <summary>
    /// Who may reach one instrument: its token, its linked users and its manager.
    /// </summary>
    [SerializedToDb]
    public class InstSecurityAdapt
    {
        public string DeviceId { get; set; }
        public string MasterToken { get; set; }
        public List<InstUserAdapt> Users { get; set; }
        public InstUserAdapt CurrentManager { get; set; }
        public InstUserAdapt OriginalManager { get; set; }
        public List<string> UsersPendingLinking { get; set; }
        public string ArchiveComment { get; set; }
    }

    [SerializedToDb]
    public class InstUserAdapt
    {
        public InstUserAdapt()
        {
        }

        /// <summary>
        /// A newly linked user, invited until the sign-in service knows them.
        /// </summary>
        public InstUserAdapt(string principalId, string userName)
        {
            PrincipalId = principalId;
            UserName = userName;
            UserRole = InstIconUserRole.User;
            Permissions = new List<UserPermissions>();
            UserState = InstSecurityLinkedUserState.InvitationSent.ToString();
            UpdateLinkedDate();
        }

        public string PrincipalId { get; set; }
        public string UserName { get; set; }
        public InstIconUserRole UserRole { get; set; }
        public List<UserPermissions> Permissions { get; set; }
        public string UserState { get; set; }
        public DateTime LinkedDate { get; set; }

        public void UpdateLinkedDate()
        {
            LinkedDate = DateTime.UtcNow;
        }

        /// <summary>
        /// True when the user's state is Active.
        /// </summary>
        public bool CheckIfUserIsPresentInSprox()
        {
            return UserState == InstSecurityLinkedUserState.Active.ToString();
        }

        /// <summary>
        /// Sets the state from the sign-in service's record: Active when it exists, otherwise
        /// InvitationSent.
        /// </summary>
        public bool CheckIfUserIsPresentInSprox(SproxUserInfo sproxUser)
        {
            UserState = (sproxUser != null ? InstSecurityLinkedUserState.Active : InstSecurityLinkedUserState.InvitationSent).ToString();
            return CheckIfUserIsPresentInSprox();
        }
    }
}
