/*
 * Settings fetched as JSON from JWT:SettingsUrl; the token services read both lifetimes as
 * minutes.
 */
namespace Melrinix.X.Common.RESTAPI.Models;

public class JWTSettings
{
    public string? ReferralUrl { get; set; }
    public string? Issuer { get; set; }
    public string? Audience { get; set; }
    public string? ReferralId { get; set; }
    public string? PublicKey { get; set; }
    public int AccessTokenLifeTime { get; set; }
    public int RefreshTokenLifeTime { get; set; }
}
