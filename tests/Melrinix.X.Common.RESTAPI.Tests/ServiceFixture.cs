/*
 * xUnit builds one fixture per test class that uses it, so the key, the settings and both servers
 * are shared by that class's tests. Service and Client exist only after InitializeAsync;
 * DisposeAsync stops the service before the settings server it fetches from.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Melrinix.X.Common.RESTAPI.Models;
using Xunit;

namespace Melrinix.X.Common.RESTAPI.Tests;

/// <summary>
/// Serves the JWT settings on 127.0.0.1 at a free port, and hosts a service that joins the library
/// as a real one does. Tokens are signed with the key whose public part the settings carry.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private readonly RSA _key = RSA.Create(2048);
    private WebApplication _settingsServer = null!;

    public JWTSettings Settings { get; }
    public string SettingsServerUrl { get; private set; } = "";
    public WebApplication Service { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public ServiceFixture()
    {
        // Lifetimes are in minutes; the purge test leans on the 60-minute refresh lifetime, with
        // pairs revoked 61 minutes ago going and those revoked 59 minutes ago staying.
        Settings = new JWTSettings
        {
            Issuer = "test-issuer",
            Audience = "test-audience",
            PublicKey = Convert.ToBase64String(_key.ExportRSAPublicKey()),
            AccessTokenLifeTime = 15,
            RefreshTokenLifeTime = 60
        };
    }

    public async Task InitializeAsync()
    {
        _settingsServer = WebApplication.Create();
        // Port 0 lets the system pick a free port.
        _settingsServer.Urls.Add("http://127.0.0.1:0");
        _settingsServer.MapGet("/settings", () => Results.Json(Settings, JsonSerializerOptions.Default));
        // Default settings for the purge test's case where nothing is dropped.
        _settingsServer.MapGet("/nopurge", () => Results.Json(new JWTSettings(), JsonSerializerOptions.Default));
        await _settingsServer.StartAsync();
        // Read after StartAsync, once the bound port is known; every settings URL in the tests
        // builds on it.
        SettingsServerUrl = _settingsServer.Urls.Single();

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration["JWT:SettingsUrl"] = SettingsServerUrl + "/settings";
        // The test assembly is added as an application part so that TestController's routes are
        // found.
        builder.Services.AddControllers().AddApplicationPart(typeof(TestController).Assembly);
        builder.Services.AddJWTService(builder.Configuration);
        Service = builder.Build();
        Service.AddAuthMiddlewares();
        Service.MapControllers();
        await Service.StartAsync();
        Client = Service.GetTestClient();
    }

    /// <summary>
    /// A token for the settings' issuer and audience, expiring in the given minutes (negative: expired).
    /// </summary>
    public string Sign(IEnumerable<Claim> claims, int minutes = 60, RSA? key = null)
    {
        var expires = DateTime.UtcNow.AddMinutes(minutes);
        // Not-before sits two hours ahead of expiry so it stays earlier even for negative minutes:
        // -60 gives an expiry an hour ago and a not-before three hours ago.
        var credentials = new SigningCredentials(new RsaSecurityKey(key ?? _key), SecurityAlgorithms.RsaSha256);
        return new JwtSecurityTokenHandler().CreateEncodedJwt(Settings.Issuer, Settings.Audience,
            new ClaimsIdentity(claims), expires.AddHours(-2), expires, null, credentials);
    }

    public async Task DisposeAsync()
    {
        await Service.DisposeAsync();
        await _settingsServer.DisposeAsync();
    }
}
