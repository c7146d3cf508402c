/*
 * Adds the two auth middlewares in order, so the token reader runs before the user injector that
 * needs the stored token.
 */
using Microsoft.AspNetCore.Builder;
using Melrinix.X.Common.RESTAPI.Middlewares;

namespace Melrinix.X.Common.RESTAPI;

public static class ApplicationBuilderExtensions
{
    public static IApplicationBuilder AddAuthMiddlewares(this IApplicationBuilder applicationBuilder)
    {
        return applicationBuilder.UseMiddleware<BasicTokenMiddleware>().UseMiddleware<UserInjectorMiddleware>();
    }
}
