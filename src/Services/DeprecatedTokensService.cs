/*
 * Hosted loop that fetches the JWT settings once over HTTP, then calls the token service's
 * DeleteDeprecatedTokens right away and after each wait until stopping is requested.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Models;

namespace Melrinix.X.Common.RESTAPI.Services;

public class DeprecatedTokensService : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly ITokenService _tokenService;

    public DeprecatedTokensService(ITokenService tokenService, IConfiguration configuration)
    {
        _tokenService = tokenService;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var httpClient = new HttpClient();

        var response = await httpClient.GetAsync(_configuration.GetValue<string>("JWT:SettingsUrl"), cancellationToken);
        JWTSettings jwtSetting;
        var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);

        // Default System.Text.Json options match property names case-sensitively, so the JSON keys
        // must match JWTSettings exactly; a non-success status throws and ends ExecuteAsync.
        if (response.IsSuccessStatusCode)
            jwtSetting = JsonSerializer.Deserialize<JWTSettings>(jsonResponse)!;
        else
            throw new Exception("Failed to get JWT settings from " +
                                _configuration.GetValue<string>("JWT:SettingsUrl"));

        // A zero or negative lifetime ends the service without purging; with 15, purges run every
        // 15 minutes.
        if (jwtSetting.AccessTokenLifeTime <= 0) return;

        var delayTimeSpan = TimeSpan.FromMinutes(jwtSetting.AccessTokenLifeTime);
        while (!cancellationToken.IsCancellationRequested)
        {
            _tokenService.DeleteDeprecatedTokens();
            // The purge period is AccessTokenLifeTime, while DeleteDeprecatedTokens removes
            // entries by RefreshTokenLifeTime; cancellation makes this Delay throw, which ends the
            // loop.
            await Task.Delay(delayTimeSpan, cancellationToken);
        }
    }
}
