using PasswordVerificationResult = Microsoft.AspNetCore.Identity.PasswordVerificationResult;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes passwords with ASP.NET Core Identity's salted PBKDF2 format.
/// </summary>
public class PasswordHasher
{
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<PasswordHasher> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(this, password);

    /// <summary>
    /// True when <paramref name="password"/> matches; a hash in an older format still counts as a
    /// match.
    /// </summary>
    public bool VerifyPassword(string hashedPassword, string password) =>
        _hasher.VerifyHashedPassword(this, hashedPassword, password) != PasswordVerificationResult.Failed;
}
