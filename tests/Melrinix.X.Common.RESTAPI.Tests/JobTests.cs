/*
 * Integration tests for the JWT library, run against the fixture's in-memory service through
 * TestController's routes. Helpers sign tokens for one fixed user and business, send GETs with
 * optional bearer and X-Business-Id headers, and point standalone JWTService instances at paths on
 * the fixture's settings server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Services;
using Xunit;

namespace Melrinix.X.Common.RESTAPI.Tests;

public class JobTests : IClassFixture<ServiceFixture>
{
    /// <summary>
    /// Static, so every token in the class names the same user and business, which the business
    /// checks match against.
    /// </summary>
    private static readonly Guid UserId = Guid.NewGuid();
    private static readonly Guid BusinessId = Guid.NewGuid();
    private readonly ServiceFixture _fixture;

    public JobTests(ServiceFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Defaults give a verified User valid for 60 minutes; a PairKey claim is added only when one
    /// is passed, so two default tokens share no key.
    /// </summary>
    private string Token(string role = "User", bool verified = true, string? pairKey = null, int minutes = 60)
    {
        // RoleByBusiness is a JSON object, the doubled braces being literal, mapping BusinessId to
        // Manager, the role the business tests read back.
        var claims = new List<Claim>
        {
            new("Id", UserId.ToString()),
            new("Role", role),
            new("IsVerified", verified.ToString()),
            new("RoleByBusiness", $"{{\"{BusinessId}\":\"Manager\"}}")
        };
        if (pairKey != null)
            claims.Add(new Claim("PairKey", pairKey));
        return _fixture.Sign(claims, minutes);
    }

    private Task<HttpResponseMessage> GetAsync(string path, string? token, params string[] businessIds)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/test/" + path);
        if (token != null)
            request.Headers.Add("Authorization", "Bearer " + token);
        // Each id becomes its own X-Business-Id value: none leaves the header out, and two give
        // the more-than-one fault.
        foreach (var businessId in businessIds)
            request.Headers.Add("X-Business-Id", businessId);
        return _fixture.Client.SendAsync(request);
    }

    /// <summary>
    /// Only JWT:SettingsUrl is set, aimed at a path on the settings server; /missing has no route,
    /// so a fetch from it fails.
    /// </summary>
    private IConfiguration Configuration(string path) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["JWT:SettingsUrl"] = _fixture.SettingsServerUrl + path })
        .Build();

    /// <summary>
    /// Keeps the loop task that ExecuteAsync returns, so a test can wait for the purge to end or
    /// see its fault.
    /// </summary>
    private sealed class PurgeRun(ITokenService tokenService, IConfiguration configuration)
        : DeprecatedTokensService(tokenService, configuration)
    {
        /// <summary>
        /// Stays a completed task until StartAsync runs ExecuteAsync, so read it only after
        /// starting.
        /// </summary>
        public Task Run { get; private set; } = Task.CompletedTask;

        protected override Task ExecuteAsync(CancellationToken cancellationToken) => Run = base.ExecuteAsync(cancellationToken);
    }

    [Fact]
    public void Register_AddsTokenServiceAndPurge_AndNeedsSettingsUrl()
    {
        // One JWTService is registered as the token service: two resolves give the same instance.
        Assert.IsType<JWTService>(_fixture.Service.Services.GetRequiredService<ITokenService>());
        Assert.Same(_fixture.Service.Services.GetRequiredService<ITokenService>(),
            _fixture.Service.Services.GetRequiredService<ITokenService>());
        Assert.Contains(_fixture.Service.Services.GetServices<IHostedService>(), s => s is DeprecatedTokensService);

        var configuration = new ConfigurationBuilder().Build();
        // Without JWT:SettingsUrl, registration still succeeds; only resolving the token service
        // throws, naming the missing key.
        using var provider = new ServiceCollection().AddLogging().AddJWTService(configuration).BuildServiceProvider();
        var exception = Assert.Throws<Exception>(() => provider.GetRequiredService<ITokenService>());
        Assert.Contains("JWT:SettingsUrl", exception.Message);
    }

    [Fact]
    public async Task SignedInUser_IsMappedFromBearerHeaderOrCookie()
    {
        // Claims in their raw forms: a lowercase role, read case-insensitively, JSON text for
        // AdditionalClaims and RoleByBusiness, and comma-separated Logins.
        var token = _fixture.Sign(new Claim[]
        {
            new("Id", UserId.ToString()),
            new("IsVerified", "true"),
            new("Role", "melrinixstaff"),
            new("AdditionalClaims", "{\"Name\":\"Ada\"}"),
            new("Logins", "google,github"),
            new("RoleByBusiness", $"{{\"{BusinessId}\":\"Manager\"}}")
        });
        var user = await (await GetAsync("me", token)).Content.ReadFromJsonAsync<UserModel>();
        Assert.Equal(UserId, user!.Id);
        Assert.True(user.IsVerified);
        Assert.Equal(Role.MelrinixStaff, user.Role);
        Assert.Equal("Ada", user.AdditionalClaims!["Name"]);
        Assert.Equal(new[] { "google", "github" }, user.Logins);
        Assert.Equal("Manager", user.RoleByBusiness[BusinessId]);

        // The standard claim types map too, and the cookie serves when no header is sent.
        var cookieToken = _fixture.Sign(new Claim[] { new(ClaimTypes.NameIdentifier, UserId.ToString()), new(ClaimTypes.Role, "Overlord") });
        var request = new HttpRequestMessage(HttpMethod.Get, "/test/me");
        request.Headers.Add("Cookie", "access_token=" + cookieToken);
        var cookieUser = await (await _fixture.Client.SendAsync(request)).Content.ReadFromJsonAsync<UserModel>();
        Assert.Equal(UserId, cookieUser!.Id);
        Assert.Equal(Role.Overlord, cookieUser.Role);
    }

    [Theory]
    [InlineData("me", "expired")]
    [InlineData("me", "foreign key")]
    [InlineData("me", "no id")]
    [InlineData("me", "none")]
    [InlineData("businesses", "none")]
    [InlineData("business", "none")]
    [InlineData("role", "none")]
    public async Task NoUser_Is401(string path, string token)
    {
        // Each case lacks a usable user: a token that expired an hour ago, one signed by a key the
        // settings don't carry, one with no Id claim, or no token at all.
        var signed = token switch
        {
            "expired" => Token(minutes: -60),
            "foreign key" => _fixture.Sign(new Claim[] { new("Id", UserId.ToString()) }, key: RSA.Create(2048)),
            "no id" => _fixture.Sign(new Claim[] { new("Role", "Overlord") }),
            _ => null
        };
        // A valid business header is sent, so the business routes fail on the missing user, not on
        // the header.
        var response = await GetAsync(path, signed, BusinessId.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task RevokedToken_FailsTheRequest()
    {
        var pair = new TokenPair { AccessToken = Token(pairKey: "revoked"), RefreshToken = Token(minutes: 120) };
        var tokenService = _fixture.Service.Services.GetRequiredService<ITokenService>();
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("me", pair.AccessToken)).StatusCode);

        // Revoking the pair makes both of its tokens count as revoked, as the next checks show.
        tokenService.AddDeprecatedToken(DateTimeOffset.UtcNow, pair);

        // A revoked access token comes out of the test client as an exception with this message,
        // not as a status code.
        var exception = await Assert.ThrowsAsync<Exception>(() => GetAsync("me", pair.AccessToken));
        Assert.Equal("Token was invalidated.", exception.Message);
        Assert.True(tokenService.IsRefreshTokenDeprecated(pair.RefreshToken));
        // A different refresh token for the same user stays valid: revocation goes by the token,
        // not the user.
        Assert.False(tokenService.IsRefreshTokenDeprecated(Token(minutes: 90)));

        // Revokes on several threads at once all stand.
        var revoker = new JWTService(Configuration("/settings"), _fixture.Settings, NullLogger<JWTService>.Instance);
        var start = DateTimeOffset.UtcNow;
        // Four long-running tasks, each on its own thread, meet at the barrier so that all start
        // adding at once.
        using var together = new Barrier(4);
        await Task.WhenAll(Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() =>
        {
            together.SignalAndWait();
            // Task t adds every fourth number from t, so the four cover 0 to 99999 once between
            // them, each at a distinct time of start plus i ticks.
            for (var i = t; i < 100000; i += 4)
                revoker.AddDeprecatedToken(start.AddTicks(i), new TokenPair { RefreshToken = i.ToString() });
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)));
        // Samples every multiple of 997, from 0 through 99700, 101 values in all, and each must be
        // revoked.
        Assert.All(Enumerable.Range(0, 100000).Where(i => i % 997 == 0), i => Assert.True(revoker.IsRefreshTokenDeprecated(i.ToString())));
    }

    [Theory]
    [InlineData("/settings", true)]
    [InlineData("/nopurge", false)]
    public async Task Purge_DropsOnlyPairsOlderThanTheRefreshLifetime(string settingsPath, bool purges)
    {
        // The refresh lifetime from /settings is 60 minutes, so the entry revoked 61 minutes ago
        // is due for purging and the one at 59 minutes is not; /nopurge serves default settings
        // and is expected to drop neither.
        var configuration = Configuration(settingsPath);
        var tokenService = new JWTService(configuration, _fixture.Settings, NullLogger<JWTService>.Instance);
        tokenService.AddDeprecatedToken(DateTimeOffset.UtcNow.AddMinutes(-61), new TokenPair { AccessToken = "old" });
        tokenService.AddDeprecatedToken(DateTimeOffset.UtcNow.AddMinutes(-59), new TokenPair { AccessToken = "new" });
        var purge = new PurgeRun(tokenService, configuration);

        await purge.StartAsync(CancellationToken.None);
        // Polls up to 100 times at 50 ms, about five seconds, stopping once the loop has ended or
        // old is gone.
        for (var i = 0; i < 100 && !purge.Run.IsCompleted && tokenService.IsTokenDeprecated("old"); i++)
            await Task.Delay(50);
        // Stopping ends the loop itself, with no stop token needed to fire.
        await purge.StopAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(purge.Run.IsCompleted);

        // When purges is true, old must be gone; when it is false, old must remain; new stays in
        // both cases.
        Assert.Equal(purges, !tokenService.IsTokenDeprecated("old"));
        Assert.True(tokenService.IsTokenDeprecated("new"));
    }

    [Fact]
    public async Task SettingsFetchFailing_Throws()
    {
        var configuration = Configuration("/missing");
        // This constructor is given no settings, so the service must fetch them from /missing,
        // which fails.
        var tokenService = new JWTService(configuration, NullLogger<JWTService>.Instance);

        var exception = await Assert.ThrowsAsync<Exception>(() => tokenService.GetUserAsync(Token()));
        Assert.StartsWith("Could not get JWT settings", exception.Message);
        var purge = new PurgeRun(tokenService, configuration);
        await purge.StartAsync(CancellationToken.None);
        // The purge loop needs the settings too, so its task faults rather than running.
        await Assert.ThrowsAsync<Exception>(() => purge.Run);
    }

    [Fact]
    public void AreTokensSinglePair_NeedsOneSharedPairKey()
    {
        var tokenService = new JWTService(Configuration("/settings"), _fixture.Settings, NullLogger<JWTService>.Instance);
        var pairKey = Guid.NewGuid().ToString();

        // A shared pair key is enough even though the access token expired an hour ago.
        Assert.True(tokenService.AreTokensSinglePair(Token(pairKey: pairKey, minutes: -60), Token(pairKey: pairKey)));
        // Two different keys are not a pair.
        Assert.False(tokenService.AreTokensSinglePair(Token(pairKey: pairKey), Token(pairKey: Guid.NewGuid().ToString())));
        // Neither token has a PairKey claim, so they are not a pair.
        Assert.False(tokenService.AreTokensSinglePair(Token(), Token()));
    }

    /// <summary>
    /// No token gives 401 and a wrong role gives 403. The overlord filter passes an unverified
    /// overlord, while the staff filter needs verification and lets a verified overlord through as
    /// well as staff.
    /// </summary>
    [Theory]
    [InlineData("overlord", null, true, HttpStatusCode.Unauthorized)]
    [InlineData("overlord", "MelrinixStaff", true, HttpStatusCode.Forbidden)]
    [InlineData("overlord", "Overlord", false, HttpStatusCode.OK)]
    [InlineData("staff", null, true, HttpStatusCode.Unauthorized)]
    [InlineData("staff", "MelrinixStaff", false, HttpStatusCode.Forbidden)]
    [InlineData("staff", "User", true, HttpStatusCode.Forbidden)]
    [InlineData("staff", "MelrinixStaff", true, HttpStatusCode.OK)]
    [InlineData("staff", "Overlord", true, HttpStatusCode.OK)]
    public async Task Filters_AnswerByRoleAndVerification(string path, string? role, bool verified, HttpStatusCode expected)
    {
        var response = await GetAsync(path, role == null ? null : Token(role, verified));
        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task BusinessForms_PassTheUsersBusinesses()
    {
        // ids and staff are the names of TestController's anonymous type; staff is true because
        // the token's role is MelrinixStaff.
        var businesses = await (await GetAsync("businesses", Token("MelrinixStaff"))).Content
            .ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.Equal(BusinessId, businesses.GetProperty("ids")[0].GetGuid());
        Assert.True(businesses.GetProperty("staff").GetBoolean());

        Assert.Equal(BusinessId, await (await GetAsync("business", Token(), BusinessId.ToString())).Content.ReadFromJsonAsync<Guid>());
        // The role comes back as plain text, without JSON quotes.
        Assert.Equal("Manager", await (await GetAsync("role", Token(), BusinessId.ToString())).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each fault is a 401 with this exact text; the last id is a valid Guid that the token grants
    /// no role for.
    /// </summary>
    [Theory]
    [InlineData("BusinessId Is not Provided")]
    [InlineData("More than one BusinessIds are provided in the header", "a", "b")]
    [InlineData("BusinessId is not a valid Guid", "not-a-guid")]
    [InlineData("You do not have the authority to modify this business's data", "00000000-0000-0000-0000-000000000001")]
    public async Task BusinessHeaderFaults_Are401(string message, params string[] businessIds)
    {
        // Both business forms check the header the same way.
        foreach (var path in new[] { "business", "role" })
        {
            var response = await GetAsync(path, Token(), businessIds);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal(message, await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task ThrowingAction_Is500()
    {
        // No token is sent, yet the answer is 500, not 401: the form that Fail uses asks for no
        // user.
        var response = await GetAsync("fail", null);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("\"message\"", await response.Content.ReadAsStringAsync());
    }
}
