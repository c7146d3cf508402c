/*
 * Roles a token can carry, from plain user up to overlord.
 */
namespace Melrinix.X.Auth.Contracts;

public enum Role
{
    User,
    MelrinixStaff,
    Overlord
}
