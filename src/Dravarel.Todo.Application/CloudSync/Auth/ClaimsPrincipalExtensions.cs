/*
 * Reads the claims that SessionAuthenticationHandler puts on an authenticated principal. The two
 * Guid readers return null when the claim is missing or does not parse, so callers must treat null
 * as no usable id. Permission and step-up checks match the claim type exactly and the value
 * without regard to case.
 */
using System.Security.Claims;

namespace Dravarel.Todo.Application.CloudSync.Auth;

public static class ClaimsPrincipalExtensions
{
    public static Guid? GetUserId(this ClaimsPrincipal user)
    {
        var raw = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return Guid.TryParse(raw, out var userId) ? userId : null;
    }

    public static Guid? GetSessionId(this ClaimsPrincipal user)
    {
        var raw = user.FindFirstValue(ClaimTypes.Sid);
        return Guid.TryParse(raw, out var sessionId) ? sessionId : null;
    }

    public static bool HasPermission(this ClaimsPrincipal user, string permission) =>
        user.Claims.Any(c =>
            c.Type == CloudClaims.Permission &&
            string.Equals(c.Value, permission, StringComparison.OrdinalIgnoreCase));

    public static bool HasStepUp(this ClaimsPrincipal user) =>
        user.Claims.Any(c =>
            c.Type == CloudClaims.StepUp &&
            string.Equals(c.Value, "true", StringComparison.OrdinalIgnoreCase));
}
