/*
 * Deletes every stored trace of one server user and then the user record itself, as a fixed
 * sequence of awaited steps. The first block runs inside a user context scope built for that user.
 * It covers timelines, server roles, leaves, notifications and allowed-leave entries, plus
 * tenant-wide data when multitenancy is on. After that scope, it removes the user from teams and
 * deletes custom work time, screenshots, user-scoped app settings and, on a single-tenant server,
 * the user's assignments.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Server.AnnualLeave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveSettings;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.ProductivityAndCategories.SharedCategories;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.SupportDiagnostics;
using Oblatix.ManicTime.Shared.SharedCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Tracking.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Dependencies;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllUserReferences");
            {
                // The scope is disposed at the end of the enclosing brace block, so only the calls
                // up to the multitenancy branch run under this user's context.
                using var scope = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId)));

                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                {
                    var allowedLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    // Every allowed-leave record is loaded and filtered in memory. ToArray takes a
                    // snapshot, so the deletes below do not change the sequence being enumerated.
                    // The deletes are not given the caller's token.
                    var allowedLeavesToDelete = allowedLeaves.Where(a => a.OwnerId == user.UserId).ToArray();
                    foreach (var allowedLeave in allowedLeavesToDelete)
                        await _annualLeaveDatabase.DeleteAsync(allowedLeave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                // With multitenancy on, leave types, tag combination lists and all assignments are
                // removed for the whole tenant, not filtered by user. Otherwise the later branch
                // removes only this user's assignments, so exactly one assignment branch runs.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Only teams that list the user are rewritten, each saved separately with the value
            // returned by RemoveMember.
            foreach (var team in teams)
                if (team.Members.Any(member => member.UserId == user.UserId))
                    await _teamDatabase.SaveAsync(
                        team.RemoveMember(user.UserId),
                        cancellationToken).ConfigureAwait(false);

            await DeleteCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            // The screenshot service takes the user id as a string.
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            {
                // The updater is limited to the "User" scope keyed by this user's id, so deleting
                // every root key clears only this user's settings.
                using var appSettings = await _globalAppSettings.GetUpdaterAsync(
                        new[] { new SettingsScope("User", user.UserId.ToString()) },
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                foreach (var key in appSettings.GetAllRootKeys())
                    appSettings.Delete(key);

                // This runs after the key deletions and before the commit, so its changes are
                // committed together with them.
                appSettings.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

                await appSettings.CommitAsync(
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }

            if (!_multitenancySettings.Enabled)
            {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                // The HasValue check keeps assignments that have no user.
                assignmentUpdater.DeleteRange(assignment => assignment.UserId.HasValue && assignment.UserId == user.UserId);
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The user record is deleted last. If any earlier step throws, the record stays and
            // the method can be run again.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
