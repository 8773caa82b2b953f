using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Security
{
    /// <summary>
    /// An application administrator, one record per principal.
    /// </summary>
    [SerializedToDb]
    public class AppSecurity
    {
        public string PrincipalId { get; set; }
    }

    /// <summary>
    /// A user known to the sign-in service.
    /// </summary>
    public class SproxUserInfo
    {
        public string PrincipalId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
