// Stand-in for the sign-in service that the library trusts; that service is not rebuilt here.
// It makes an RSA key at start, serves the JWT settings at GET /settings and signs token pairs at
// POST /token from the claims it is given. For trying the example only.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Models;

var app = WebApplication.CreateBuilder(args).Build();

var key = RSA.Create(2048);
var settings = app.Configuration.GetSection("JWT").Get<JWTSettings>()!;
settings.PublicKey = Convert.ToBase64String(key.ExportRSAPublicKey());
var credentials = new SigningCredentials(new RsaSecurityKey(key), SecurityAlgorithms.RsaSha256);

// PascalCase names: the purge service reads the settings case-sensitively.
app.MapGet("/settings", () => Results.Json(settings, JsonSerializerOptions.Default));

app.MapPost("/token", (Dictionary<string, JsonElement> claims) =>
{
    var pairKey = Guid.NewGuid().ToString();
    string Sign(int lifeTimeMinutes)
    {
        var identity = new ClaimsIdentity(claims.Select(claim => new Claim(claim.Key,
            claim.Value.ValueKind == JsonValueKind.String ? claim.Value.GetString()! : claim.Value.GetRawText())));
        identity.AddClaim(new Claim("PairKey", pairKey));
        return new JwtSecurityTokenHandler().CreateEncodedJwt(settings.Issuer, settings.Audience, identity,
            null, DateTime.UtcNow.AddMinutes(lifeTimeMinutes), null, credentials);
    }

    return Results.Json(new TokenPair
    {
        AccessToken = Sign(settings.AccessTokenLifeTime),
        RefreshToken = Sign(settings.RefreshTokenLifeTime)
    }, JsonSerializerOptions.Default);
});

app.Run();
