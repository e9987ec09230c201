using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Each fact is kept once; the second names callers use (<see cref="Id"/>,
/// <see cref="UserName"/>, <see cref="Name"/>, <see cref="FullName"/>, <see cref="IsDeleted"/>,
/// <see cref="WindowsSid"/>, <see cref="ActivationState"/>) read or write those facts. The methods
/// return changed copies.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// 0 until the user is first saved.
    /// </summary>
    public int UserId { get; init; }
    public required string UserType { get; init; }
    public required string UserKey { get; init; }
    public required string Username { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; init; }
    public bool Deleted { get; init; }
    /// <summary>
    /// An archived user takes no licence seat.
    /// </summary>
    public bool Archived { get; init; }
    /// <summary>
    /// Set while the user is locked; SecretHasher.Decode gives the secret that unlocks it.
    /// </summary>
    public string? LockSecret { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public byte[]? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public DateTimeOffset? ADLastUpdate { get; set; }
    public ImportSource Source { get; init; }
    public string? Spid { get; init; }
    public string? ImportPassword { get; init; }
    public string? AdsPath { get; init; }

    [JsonIgnore] public int? Id => UserId == 0 ? null : UserId;
    [JsonIgnore] public string UserName { get => Username; set => Username = value; }
    [JsonIgnore] public string? Name => DisplayName;
    [JsonIgnore] public string? FullName { get => DisplayName; set => DisplayName = value; }
    [JsonIgnore] public bool IsDeleted => Deleted;
    [JsonIgnore] public string? WindowsSid => UserType == Users.UserType.Windows ? UserKey : null;
    [JsonIgnore] public UserIsActivatedLicensingState ActivationState =>
        Archived ? UserIsActivatedLicensingState.No : UserIsActivatedLicensingState.Yes;

    /// <summary>
    /// <paramref name="source"/> is an <see cref="ImportSource"/> value.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? email,
        string? spid, string? importPassword, string? adsPath, string? lockSecret, int source, int? primaryTeamId) =>
        new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email,
            Spid = spid,
            ImportPassword = importPassword,
            AdsPath = adsPath,
            LockSecret = lockSecret,
            Source = (ImportSource)source,
            PrimaryTeamId = primaryTeamId,
        };

    /// <summary>
    /// A null <paramref name="email"/> keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string? displayName, string userKey, string? email) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email ?? Email };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// A deactivated user is an archived one: it keeps its data but takes no licence seat.
    /// </summary>
    public ServerUser Deactivate() => Archive();

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        ResetPassword(password, token, cookieSecret) with { LockSecret = null };

    public ServerUser ForgetPassword(byte[] passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Sets the new secrets and ends any pending password reset.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        ResetPassword(password, token, cookieSecret);

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
