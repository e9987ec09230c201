/*
 * Soft-deletes a user by saving a deleted copy of the user record and passing the saved copy on to
 * reference cleanup. Two private helpers remove user data from stored state: one drops custom
 * work-time entries limited to the user, and the other deletes timelines whose username text
 * equals the user id.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Settings;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(
            int userId,
            CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.Delete");
            var all = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var user = all.SingleOrDefault();
            // A missing or already deleted user returns without saving, so repeated calls for the
            // same id change nothing further.
            if (user == null || user.Deleted)
                return;
            // The record returned by the save, not the local copy, is what the cleanup receives.
            user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
        }

        private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            // Only when OpenIdConnect and multitenancy are both on is the general updater used;
            // otherwise it is the global-scope updater. It is disposed at the end of the method
            // either way.
            using var globalAppSettings = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            var worktimeCustomWorktimeSettings = globalAppSettings.GetWorkTimeCustomWorkTime();
            // An entry whose user list contains the id is removed whole, even if it also lists
            // other users.
            var worktimeCustomWorktimeSettingsToRemove = worktimeCustomWorktimeSettings.Where(x => x.LimitToUsers.Contains(userId)).ToArray();
            // Committing only when something matched avoids writing settings that did not change.
            if (worktimeCustomWorktimeSettingsToRemove.Any())
            {
                worktimeCustomWorktimeSettings.RemoveRange(worktimeCustomWorktimeSettingsToRemove);
                globalAppSettings.SetWorkTimeCustomWorkTime(worktimeCustomWorktimeSettings);
                await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // The username text is compared with the id's decimal string, so user 42 matches
            // username "42".
            foreach (var tl in timelines.Where(x => x.Username == userId.ToString()))
            {
                await this._timelineService.DeleteTimelineAsync(tl.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
