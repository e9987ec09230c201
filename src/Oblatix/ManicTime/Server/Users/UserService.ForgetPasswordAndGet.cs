/*
 * Adds password reset, allowed-operation lookup and user lookup to UserService.
 * ForgetPasswordAsync and GetAsync both find one user by user type and key through _userDatabase;
 * ForgetPasswordAsync then stores a reset secret and date on an unlocked user and saves it.
 * ResolveUsersAllowedOperationsAsync combines the authentication type from a settings snapshot
 * with the license user-count state to build each user's allowed operations, keyed by user id.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Diagnostics.Logging;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ipc;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.ForgetPasswordAsync");

            // Both the secret and the date are required; an empty secret counts as missing.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            // Find a user by user type and key.
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
            // SingleOrDefault gives null when no user matches and throws if more than one matches.
            var userEntity = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            // A locked user gets the same null as an unknown one, so callers cannot tell the two
            // apart.
            if (userEntity == null || !string.IsNullOrEmpty(userEntity.LockSecret))
            {
                return null;
            }

            // Only the ToSHA512 form of the reset secret is passed to the entity.
            var user = userEntity.ForgetPassword(manicTimeUser.PasswordResetSecret.ToSHA512(), manicTimeUser.PasswordResetDate!.Value);

            return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> ResolveUsersAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

            // The license check runs once per call and is shared by every user in the batch.
            var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLimit));
            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, usersOperationBuilder.ForUser);
        }

        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.GetAsync");

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

            return (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
    }
}
