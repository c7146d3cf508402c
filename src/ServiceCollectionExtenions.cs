/*
 * Registers JWTService as the singleton ITokenService and a hosted DeprecatedTokensService that is
 * given that same instance, so pairs revoked through it are purged by the background loop. The
 * JWTService constructor throws when JWT:SettingsUrl is absent.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Services;

namespace Melrinix.X.Common.RESTAPI;

public static class ServiceCollectionExtenions
{
    public static IServiceCollection AddJWTService(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .AddSingleton<ITokenService, JWTService>
                (x => new JWTService(configuration, x.GetRequiredService<ILogger<JWTService>>()))
            .AddHostedService((x) => new DeprecatedTokensService(x.GetRequiredService<ITokenService>(), configuration));
    }
}
