/*
 * Validates RSA-signed JWTs against the issuer, audience and public key in JWTSettings, maps their
 * claims onto a UserModel, and keeps an in-memory list of revoked token pairs. The settings come
 * from a constructor argument or, with the URL constructor, are fetched on the first GetUserAsync.
 * AddDeprecatedToken records revoked pairs, the IsTokenDeprecated methods search them, and
 * DeleteDeprecatedTokens drops entries that are RefreshTokenLifeTime minutes old. All of these
 * share one dictionary under a lock.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Models;

namespace Melrinix.X.Common.RESTAPI.Services;

public class JWTService : BaseWebService, ITokenService
{
    /// <summary>
    /// Only the URL constructor sets this; the other constructor leaves it null and relies on its
    /// settings argument.
    /// </summary>
    private readonly string _jwtSettingsUrl;
    private readonly ILogger<JWTService> _logger;
    /// <summary>
    /// Keyed by timestamp; a pair added at a time already taken is keyed a tick later. Locked on
    /// itself, as request threads revoke while the purge runs.
    /// </summary>
    private readonly Dictionary<DateTimeOffset, TokenPair> _tokenByTimeToRemove;
    /// <summary>
    /// Null until fetched in the URL case; the claims methods dereference it inside their try
    /// blocks, so while it is null they return null.
    /// </summary>
    private JWTSettings? _jwtSettings;

    public JWTService(IConfiguration config, ILogger<JWTService> logger) : base(config)
    {
        _logger = logger;
        _tokenByTimeToRemove = new Dictionary<DateTimeOffset, TokenPair>();

        _jwtSettingsUrl = config.GetValue<string>("JWT:SettingsUrl")!;

        if (string.IsNullOrEmpty(_jwtSettingsUrl))
        {
            _logger.LogError("JWT:SettingsUrl is not defined in the configuration file.");
            throw new Exception("JWT:SettingsUrl is not defined in the configuration file.");
        }
    }

    public JWTService(IConfiguration config, JWTSettings jwtSettings, ILogger<JWTService> logger) : base(config)
    {
        _jwtSettings = jwtSettings;
        _logger = logger;
        _tokenByTimeToRemove = new Dictionary<DateTimeOffset, TokenPair>();
    }

    public async Task<UserModel?> GetUserAsync(string token)
    {
        // Revocation is checked first and throws rather than returning null, so the exception
        // reaches the caller; UserInjectorMiddleware does not catch it.
        if (IsTokenDeprecated(token))
            Throw("Token was invalidated.");

        // Fetched once; if the fetch still leaves it null, the request throws with the source URL
        // in the message.
        if (_jwtSettings == null)
        {
            await GetJWTSettingsAsync().ConfigureAwait(false);
            if (_jwtSettings == null)
                Throw("Could not get JWT settings from provided source url (" + _jwtSettingsUrl + ").");
        }

        var claimsPrincipal = GetTokenClaimsPrincipal(token);

        // A bad signature, issuer or audience, or an expired lifetime, all end here as null.
        if (claimsPrincipal == null) return null;
        var user = new UserModel();
        // Short names and ClaimTypes URIs are both checked because the handler's inbound mapping
        // can rename claim types; Guid.Parse and bool.Parse are outside any try, so a malformed
        // value throws.
        foreach (var claim in claimsPrincipal.Claims)
        {
            if (string.IsNullOrWhiteSpace(claim.Value)) continue;

            // RoleByBusiness expects a JSON object keyed by GUID strings with role strings as
            // values, and JSON null becomes an empty dictionary; Logins splits "a,b" into two
            // entries.
            if (claim.Type == nameof(user.Id) || ClaimTypes.NameIdentifier.Equals(claim.Type))
                user.Id = Guid.Parse(claim.Value);
            else if (claim.Type == nameof(user.IsVerified))
                user.IsVerified = bool.Parse(claim.Value);
            else if (claim.Type == nameof(user.Role) || ClaimTypes.Role.Equals(claim.Type))
                user.Role = UserModel.ParseRole(claim.Value);
            else if (claim.Type == nameof(user.AdditionalClaims))
                user.AdditionalClaims =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(claim.Value);
            else if (claim.Type == nameof(user.Logins))
                user.Logins = claim.Value.Split(',');
            else if (claim.Type == nameof(user.RoleByBusiness))
                user.RoleByBusiness =
                    JsonSerializer.Deserialize<Dictionary<Guid, string>>(claim.Value) ?? new();
        }

        // A token without an Id claim yields no user, so the filters answer 401.
        if (user.Id == default)
            return null;

        return user;
    }

    private void Throw(string message)
    {
        _logger.LogInformation("Thrown message {message}", message);
        throw new Exception(message);
    }

    private async Task GetJWTSettingsAsync()
    {
        _jwtSettings = await this.Operate<JWTSettings>(_jwtSettingsUrl).ConfigureAwait(false);
    }

    public ClaimsPrincipal? GetTokenClaimsPrincipal(string token)
    {
        try
        {
            // ImportRSAPublicKey reads a PKCS#1 RSAPublicKey, so PublicKey must be Base64 of that
            // form; any other form throws, and the method returns null.
            var pubKeyBytes = Convert.FromBase64String(_jwtSettings!.PublicKey!);

            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(pubKeyBytes, out _);

            // Caching is off so that no signature provider built on the RSA object outlives its
            // disposal when this method returns.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = _jwtSettings.Issuer!,
                ValidAudience = _jwtSettings.Audience!,
                IssuerSigningKey = new RsaSecurityKey(rsa),
                CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
            };

            return new JwtSecurityTokenHandler().ValidateToken(token, validationParameters, out _);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both tokens are checked without lifetime validation, so an expired access token can still
    /// pair with its refresh token. They pair only when both carry the same non-empty GUID under
    /// pairKeyName; a missing claim becomes Guid.Empty and fails, and a non-GUID value makes
    /// Guid.Parse throw.
    /// </summary>
    public bool AreTokensSinglePair(string token, string refreshToken, string pairKeyName = "PairKey")
    {
        var accessTokenClaims = GetTokenClaimsPrincipalWithoutLifeTimeValidation(token);
        var refreshTokenClaims = GetTokenClaimsPrincipalWithoutLifeTimeValidation(refreshToken);

        if (accessTokenClaims == null || refreshTokenClaims == null) return false;

        var accessTokenKeyGuid = Guid.Parse(accessTokenClaims.Claims.FirstOrDefault(x => x.Type == pairKeyName)?.Value ??
                                            Guid.Empty.ToString());


        var refreshTokenKeyGuid = Guid.Parse(refreshTokenClaims.Claims.FirstOrDefault(x => x.Type == pairKeyName)
                                                 ?.Value ??
                                             Guid.Empty.ToString());

        if (accessTokenKeyGuid == default || accessTokenKeyGuid != refreshTokenKeyGuid) return false;
        return true;
    }

    public ClaimsPrincipal? GetTokenClaimsPrincipalWithoutLifeTimeValidation(string token)
    {
        try
        {
            var pubKeyBytes = Convert.FromBase64String(_jwtSettings!.PublicKey!);

            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(pubKeyBytes, out _);

            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = false,
                ValidateIssuerSigningKey = true,
                ValidIssuer = _jwtSettings.Issuer!,
                ValidAudience = _jwtSettings.Audience!,
                IssuerSigningKey = new RsaSecurityKey(rsa),
                CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
            };

            return new JwtSecurityTokenHandler().ValidateToken(token, validationParameters, out _);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The lazy Where first runs under the lock, when ToArray copies the keys before any removal.
    /// With RefreshTokenLifeTime 1440, an entry keyed 1500 minutes ago goes and one keyed 60
    /// minutes ago stays.
    /// </summary>
    public void DeleteDeprecatedTokens()
    {
        var datesToRemove = _tokenByTimeToRemove.Where(c =>
            (DateTimeOffset.UtcNow - c.Key).TotalMinutes >= _jwtSettings!.RefreshTokenLifeTime);

        lock (_tokenByTimeToRemove)
            foreach (var date in datesToRemove.Select(c => c.Key).ToArray())
                _tokenByTimeToRemove.Remove(date);
    }

    /// <summary>
    /// Two pairs added at the same time T are stored at T and at T plus one tick, so neither is
    /// lost.
    /// </summary>
    public void AddDeprecatedToken(DateTimeOffset date, TokenPair tokenPair)
    {
        lock (_tokenByTimeToRemove)
            while (!_tokenByTimeToRemove.TryAdd(date, tokenPair))
                date = date.AddTicks(1);
    }

    /// <summary>
    /// Values are copied under the lock and searched outside it in a linear scan by access token;
    /// any exception counts the token as revoked.
    /// </summary>
    public bool IsTokenDeprecated(string token)
    {
        try
        {
            TokenPair[] deprecatedTokens;
            lock (_tokenByTimeToRemove)
                deprecatedTokens = _tokenByTimeToRemove.Values.ToArray();

            if (deprecatedTokens == null || !deprecatedTokens.Any())
                return false;

            return Array.Find(deprecatedTokens, c => c.AccessToken == token) is not null;
        }
        catch
        {
            return true;
        }
    }

    public bool IsRefreshTokenDeprecated(string token)
    {
        try
        {
            TokenPair[] deprecatedTokens;
            lock (_tokenByTimeToRemove)
                deprecatedTokens = _tokenByTimeToRemove.Values.ToArray();

            if (deprecatedTokens == null || !deprecatedTokens.Any())
                return false;

            return Array.Find(deprecatedTokens, c => c.RefreshToken == token) is not null;
        }
        catch
        {
            return true;
        }
    }
}
