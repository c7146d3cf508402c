/*
 * Action filter that lets a request through only for a verified stored user who has the staff flag
 * or IsOverlord set. A missing or null "User" item gives 401 and a failed check gives 403; leaving
 * the result unset lets the action run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Melrinix.X.Auth.Contracts;

namespace Melrinix.X.Common.RESTAPI.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class MelrinixStaffAuthorizeAttribute : Attribute, IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (!context.HttpContext.Items.TryGetValue("User", out var userObject) || userObject == null)
        {
            context.Result = new ObjectResult(new { message = "Unauthorized" })
            {
                StatusCode = StatusCodes.Status401Unauthorized
            };

            return;
        }

        // A value under "User" that is not a UserModel becomes null here and gets 403, not 401.
        var user = userObject as UserModel;
        if (user is null || !user.IsVerified || (!user.IsMelrinixStaff && !user.IsOverlord))
        {
            context.Result = new ObjectResult(new { message = "Forbidden" })
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
        }
    }
}
