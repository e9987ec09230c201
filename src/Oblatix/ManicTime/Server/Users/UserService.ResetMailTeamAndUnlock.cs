/*
 * Updates stored user records in four ways: a hard password reset, recording a mail error, setting
 * the primary team, and unlocking a locked account. Each method runs inside a Profiler.Task scope
 * and loads matching users through _userDatabase. It expects at most one match, gets an updated
 * user back from a ServerUser method, and writes that through SaveAsync. Plain password, token and
 * cookie secret values are never passed on as given: they go through _passwordHasher or
 * SecretHasher first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync", null);
        // All three secrets must be non-empty; otherwise ArgumentException is thrown before any
        // database access.
        if (string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // SingleOrDefault throws if the type-and-key query returns more than one user, so
        // duplicates fail rather than silently picking one.
        var user = users.SingleOrDefault();
        if (user == null)
            return null;

        var password = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretHasher.Hash(manicTimeUser.Token);
        var cookieSecret = SecretHasher.Hash(manicTimeUser.CookieSecret);

        user = user.ResetPasswordHard(password, token, cookieSecret);
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Returns the instance produced by SaveAsync, not the in-memory copy built on the line
        // before it.
        return user;
    }

    /// <summary>
    /// Unlike the other methods here, a missing user throws ArgumentException instead of returning
    /// null. The result of SaveAsync is not returned.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, CancellationToken cancellationToken, string? mailError) {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync", null);
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]),
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        var user = users.SingleOrDefault();

        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");
        if (user.UserType != "ManicTime")
            throw new InvalidOperationException("Invalid user type");
        // Only a user that still holds a lock secret can have its mail error set.
        if (string.IsNullOrEmpty(user.LockSecret))
            throw new InvalidOperationException("Invalid user active status.");

        user = user.SetMailError(mailError);

        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// A null primaryTeamId is passed through unchanged to SetPrimaryTeamId, and a user that is not
    /// found yields null.
    /// </summary>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, CancellationToken cancellationToken, int? primaryTeamId) {
        using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync", null);
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId),
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        var user = users.SingleOrDefault();
        if (user == null)
            return null;

        user = user.SetPrimaryTeamId(primaryTeamId);
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        return user;
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken) {
        using var _ = Profiler.Task("UserService.UnlockUserAsync", null);
        // The cast runs before the argument checks, so a source that is not a ManicTimeUser throws
        // InvalidCastException.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        var serverUser = users.SingleOrDefault();

        // No matching user, no stored lock secret, and a mismatched secret all return null alike.
        // The null test must come before Decode is called.
        if (serverUser == null || serverUser.LockSecret == null ||
            SecretHasher.Decode(serverUser.LockSecret) != manicTimeUser.LockSecret) {
            return null;
        } 
        
        // The secrets are transformed the same way as in ResetPasswordHardAsync before Unlock
        // stores them.
        var password = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretHasher.Hash(manicTimeUser.Token);
        var cookieSecret = SecretHasher.Hash(manicTimeUser.CookieSecret);

        var unlockedUser = serverUser.Unlock(password, token, cookieSecret);
        unlockedUser = await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        
        return unlockedUser;
    }
}
