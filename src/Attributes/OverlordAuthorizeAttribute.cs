/*
 * Action filter that lets through only users with IsOverlord set, without checking IsVerified as
 * the staff filter does. A missing or null "User" item gives 401 and any other stored value short
 * of IsOverlord gives 403; leaving the result unset lets the action run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Melrinix.X.Auth.Contracts;

namespace Melrinix.X.Common.RESTAPI.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class OverlordAuthorizeAttribute : Attribute, IAuthorizationFilter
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

        var user = userObject as UserModel;
        if (user is null ||  !user.IsOverlord)
            context.Result = new ObjectResult(new { message = "Forbidden" })
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
    }
}
