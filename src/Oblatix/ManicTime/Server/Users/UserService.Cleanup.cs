/*
 * Two maintenance passes over the user store: one strips references held by users marked deleted,
 * and the other clears password resets older than a day. Each pass loads users, filters them in
 * memory and handles the matches one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
            
            // The flag asks the query to also return users marked deleted, which the Deleted
            // filter below depends on.
            ServerUser[] list = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            IEnumerable<ServerUser> deletedUsers = list.Where(a => a.Deleted);
            
            foreach (ServerUser user in deletedUsers)
            {
                await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            
            ServerUser[] list = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            IEnumerable<ServerUser> passwordResetUsers = list.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate != null)
                .Where(a =>
                {
                    // The filter is lazy and runs during the loop, so the clock is read once per
                    // user. Only resets more than a full day old match: 25 hours gives TotalDays
                    // 1.04 and is cleared, while exactly 24 hours is kept.
                    DateTime utcNow = _timeProvider.GetUtcDateTimeNow();
                    TimeSpan result = utcNow.Subtract(a.PasswordResetDate!.Value);
                    return result.TotalDays > 1;
                });

            foreach (ServerUser user in passwordResetUsers)
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
