namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// <paramref name="Existed"/> is false when the user was created by this call.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);
