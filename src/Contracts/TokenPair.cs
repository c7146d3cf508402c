/*
 * An access token with its refresh token; either may be null.
 */
namespace Melrinix.X.Auth.Contracts;

public class TokenPair
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}
