/*
 * Claim-reading extensions for a user: one returns the Sid claim's value, the other reads a claim
 * as an int.
 */
using System.Security.Claims;

namespace net.xBei.WebApi.Helper;

public static class AuthorizationHelper
{
    public static string? GetSid(this ClaimsPrincipal user)
    {
        return user.FindFirstValue(ClaimTypes.Sid);
    }
    
    public static int GetIntValue(this ClaimsPrincipal user, string claimType, int dv)
    {
        string? v = user.FindFirstValue(claimType);
        // A missing, blank or non-numeric claim, such as "abc", yields dv.
        return string.IsNullOrWhiteSpace(v) || !int.TryParse(v, out int result) ? dv : result;
    }
}
