namespace Melrinix.X.Auth.Contracts;

/// <summary>
/// The signed-in user, mapped from the token's claims by the token service.
/// </summary>
public class UserModel
{
    public Guid Id { get; set; }
    public bool IsVerified { get; set; }
    public Role Role { get; set; }
    public Dictionary<string, string>? AdditionalClaims { get; set; }
    public string[] Logins { get; set; } = Array.Empty<string>();
    public Dictionary<Guid, string> RoleByBusiness { get; set; } = new();

    /// <summary>
    /// An overlord is not staff; the staff filter lets overlords through on their own.
    /// </summary>
    public bool IsMelrinixStaff => Role == Role.MelrinixStaff;
    public bool IsOverlord => Role == Role.Overlord;

    /// <summary>
    /// Ignores case; a value that names no role gives the plain user.
    /// </summary>
    public static Role ParseRole(string role)
    {
        return Enum.TryParse<Role>(role, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : Role.User;
    }
}
