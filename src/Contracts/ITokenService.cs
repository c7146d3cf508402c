/*
 * Reads the user from a token, checks that two tokens share a pair key, and keeps revoked pairs.
 */
namespace Melrinix.X.Auth.Contracts;

public interface ITokenService
{
    Task<UserModel?> GetUserAsync(string token);
    bool AreTokensSinglePair(string token, string refreshToken, string pairKeyName = "PairKey");
    void AddDeprecatedToken(DateTimeOffset date, TokenPair tokenPair);
    bool IsTokenDeprecated(string token);
    bool IsRefreshTokenDeprecated(string token);
    void DeleteDeprecatedTokens();
}
