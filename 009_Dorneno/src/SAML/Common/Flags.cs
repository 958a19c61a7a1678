/*
 * Declares four flag enums for application, customer, license and user state; each enum's first
 * member is zero.
 */
using System;

namespace Dorneno.SAML.Common
{
    [Flags]
    public enum ApplicationFlags { RequireMemberLogin = 0 }

    [Flags]
    public enum CustomerFlags { RequireApproval = 0 }

    [Flags]
    public enum LicenseFlags { AboutToExpireSent = 0, ExpiredSent = 1 }

    [Flags]
    public enum UserFlags { NewUser = 0, NeedsToChangePassword = 1 }
}
