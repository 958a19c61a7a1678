using System.Runtime.Serialization.Json;
using System.Web;

namespace Dorneno.SAML.Common
{
    /// <summary>
    /// Declaration order fixes the values 0, 1 and 2, so reordering members changes their numbers.
    /// </summary>
    public enum XFrameOptions { SameOrigin, Deny, AllowFromUrl }
}
