/*
 * Adds user maintenance to UserService: it records a mail delivery error on a user row, purges a
 * user and the rows that reference them from the master database in one SQL batch, removes custom
 * work time rows, builds user sources, and works out which operations the current user may perform
 * on each listed user. Each database method here opens its own context from
 * ManicTimeMasterDatabase and disposes it on return. CheckAllowedOperationsAsync gets its answer
 * by running GetAllowedOperationsAsync over a one-user list and testing the flags of the matching
 * entry.
 */
namespace Oblatix.ManicTime.Server.Users
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Mail;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Oblatix.ManicTime.Shared.Users;
    using Oblatix.ManicTime.Shared.Database;
    using Oblatix.ManicTime.Shared.Logging;

    public partial class UserService : IUserService
    {
        /// <summary>
        /// Sets the mail error flag and stores the description with the server's local time and
        /// offset. Nothing here clears the flag, and an unknown userId matches no row and changes
        /// nothing.
        /// </summary>
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            const string commandText = """
                update users with (updlock)
                set
                    has_mail_error = 1,
                    last_mail_error_description = @mailError,
                    last_mail_error_occurred_at = @now
                where id = @userId
                """;

            await using var dbContext = ManicTimeMasterDatabase.CreateContext();
            await dbContext.Connection.ExecuteAsync(commandText, new { userId, mailError, now = DateTimeOffset.Now });
        }

        /// <summary>
        /// Deletes the user and every row tied to them in one batch, after writing an audit row to
        /// user_deleted_by with user_id NULL, the user's id as deleted_by, and their full and
        /// Windows user names.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // Each child table is emptied before the table it joins through, e.g. data_tag_alias
            // before data_tag, user_data_timestamps and user_artificial_data_source before
            // data_component, and users last. Reversing an order would delete the parent rows the
            // later joins use to find children, leaving those children behind.
            const string commandText = """
                insert into user_deleted_by (user_id, deleted_on, deleted_by, full_name, windows_user_name)
                values (NULL, GETDATE(), @userId, @fullName, @username);

                delete dti
                from data_timeline_item dti
                inner join data_timeline dt on dti.data_timeline_id = dt.id
                where dt.user_id = @userId;

                update t
                set parent_id = null
                from data_template t
                where t.user_id = @userId;

                delete t
                from data_template t
                where t.user_id = @userId;

                delete dta
                from data_tag_alias dta
                inner join data_tag dt on dta.tag_id = dt.id
                where dt.user_id = @userId;

                delete dt
                from data_tag dt
                where dt.user_id = @userId;

                delete dut
                from data_user_tag dut
                where dut.user_id = @userId;

                delete dti
                from data_timeline_item dti
                inner join data_timeline dt on dti.data_timeline_id = dt.id
                where dt.user_id = @userId;

                delete dt
                from data_timeline dt
                where dt.user_id = @userId;

                delete dc
                from data_client dc
                where dc.user_id = @userId;

                delete udt
                from user_data_timestamps udt
                inner join data_component dc on udt.data_component_id = dc.id
                where dc.user_id = @userId;

                delete ads
                from user_artificial_data_source ads
                inner join data_component dc on ads.data_component_id = dc.id
                where dc.user_id = @userId;

                delete dc
                from data_component dc
                where dc.user_id = @userId;

                delete udt
                from user_data_timestamps udt
                inner join data_half dh on udt.data_half_id = dh.id
                where dh.data_component_id is null and dh.user_id = @userId;

                delete dh
                from data_half dh
                where dh.data_component_id is null and dh.user_id = @userId;

                delete dae
                from data_article_event dae
                inner join data_article da on dae.data_article_id = da.id
                where da.user_id = @userId;

                delete dad
                from data_article_document dad
                inner join data_article da on dad.data_article_id = da.id
                where da.user_id = @userId;

                delete da
                from data_article da
                where da.user_id = @userId;

                delete axu
                from assembly_x_user axu
                inner join user_component_report ucr on axu.user_component_report_id = ucr.id
                where ucr.user_id = @userId;

                delete ucr
                from user_component_report ucr
                where ucr.user_id = @userId;

                delete ucgs
                from user_component_generated_stat ucgs
                inner join work_history_day whd on ucgs.work_history_day_id = whd.id
                where whd.user_id = @userId;

                delete ucs
                from user_component_stat ucs
                inner join work_history_day whd on ucs.work_history_day_id = whd.id
                where whd.user_id = @userId;

                delete whd
                from work_history_day whd
                where whd.user_id = @userId;

                delete upr
                from user_password_reset upr
                where upr.user_id = @userId;

                delete ds
                from device_session ds
                where ds.user_id = @userId;

                update d
                set site_admin_id = null
                from device d
                where d.site_admin_id = @userId;

                delete dt
                from dispatch_tasks dt
                where dt.user_id = @userId;

                delete axu
                from assembly_x_user axu
                where axu.user_id = @userId;

                delete u
                from users u
                where u.id = @userId;
                """;

            await using var dbContext = ManicTimeMasterDatabase.CreateContext();
            // The anonymous object supplies the @userId, @fullName and @username values for the
            // whole batch.
            await dbContext.Connection.ExecuteAsync(commandText, new
                    {
                        user.UserId,
                        user.FullName,
                        user.Username,
                    });
        }

        /// <summary>
        /// Removes every custom_work_time row of the user; a user with none is not an error.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            const string commandText = """
                delete cwt
                from custom_work_time cwt
                    where cwt.user_id = @userId
                """;

            await using var dbContext = ManicTimeMasterDatabase.CreateContext();
            await dbContext.Connection.ExecuteAsync(commandText, new { userId });
        }

        /// <summary>
        /// Only wraps the arguments in a new ManicTimeUser, with no database access. Omitted
        /// optional values stay null.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string? displayName = null,
            string? password = null,
            string? token = null,
            string? cookieSecret = null,
            string? lockSecret = null,
            string? passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// A user without an Id is returned unchanged with no other calls. Otherwise the user's
        /// references are removed first and the category automatic assignment service is then told
        /// about the removed id. The same object is returned either way.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            if (serverUser.Id is null)
            {
                return serverUser;
            }

            await RemoveAllUserReferences(serverUser, cancellationToken);
            await _categoryAutomaticAssignmentService.OnUserRemovedAsync(serverUser.Id.Value, cancellationToken);
            return serverUser;
        }

        /// <summary>
        /// Returns one entry per user the current user may act on, keyed by user id. Each set holds
        /// combined flag values, not single flags. Deleted users, and a current user with no other
        /// member in their group, get no entry.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var allowedOperationsForUsers = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();

            var onlyExistingUsers = users.Where(user => !user.Deleted).ToList();

            // The key joins Spid, ImportPassword and Source, so users imported together share a
            // group. Only Windows-sourced groups are kept.
            var existingUsersByGroup = onlyExistingUsers
                .GroupBy(user => $"{user.Spid}:{user.ImportPassword}:{user.Source}")
                .Where(group => group.All(user => user.Source is ImportSource.Windows))
                .ToDictionary(group => group.Key, group => group.ToArray());

            // Every user here except the current one gets the full set below.
            var singleUsers = onlyExistingUsers
                .Where(user => user.Id != currentUserId)
                .Where(user =>
                    user.AdsPath is null ||
                    user.Source is not ImportSource.Windows ||
                    existingUsersByGroup.ContainsKey($"{user.Spid}:{user.ImportPassword}:{user.Source}"));

            // For each kept group that has a member other than the current user, this yields the
            // current user's own record. OfType drops the nulls from groups that do not contain
            // the current user. It is lazy and is enumerated again by each later use.
            IEnumerable<ServerUser> groupUsers = existingUsersByGroup
                .Where(pair => pair.Value.Any(user => user.Id != currentUserId))
                .Select(pair => pair.Value.FirstOrDefault(user => user.Id == currentUserId))
                .OfType<ServerUser>();

            ServerUserOperation editUserOperation = ServerUserOperation.EditGeneral |
                                                    ServerUserOperation.EditEmail |
                                                    ServerUserOperation.EditAuthentication |
                                                    ServerUserOperation.EditSettings |
                                                    ServerUserOperation.EditTimelines |
                                                    ServerUserOperation.EditExceptions;

            foreach (var singleUser in singleUsers)
            {
                // Three entries: the full edit combination, Deactivate if the user is activated
                // (otherwise Activate), and Delete.
                allowedOperationsForUsers[singleUser.Id!.Value] = new HashSet<ServerUserOperation>
                    {
                        editUserOperation,
                        singleUser.ActivationState is UserIsActivatedLicensingState.Yes
                            ? ServerUserOperation.Deactivate
                            : ServerUserOperation.Activate,
                        ServerUserOperation.Delete,
                    }
                    .AssertNotNull();
            }

            // When the current user is not id 1 but shares a group with user 1, email and
            // authentication editing are dropped from the group edit set. This runs after the
            // single-user loop, so users outside the group keep the full set.
            if (currentUserId != 1 && groupUsers.Any(user => existingUsersByGroup[$"{user.Spid}:{user.ImportPassword}:{user.Source}"].Any(member => member.Id == 1)))
            {
                editUserOperation = ServerUserOperation.EditGeneral |
                                    ServerUserOperation.EditExceptions |
                                    ServerUserOperation.EditSettings |
                                    ServerUserOperation.EditTimelines;
            }

            foreach (var groupUser in groupUsers)
            {
                // Activate or Deactivate follows the current user's activation state and is
                // applied to the group as a whole.
                var operations = editUserOperation |
                                 (groupUser.ActivationState is UserIsActivatedLicensingState.Yes
                                     ? ServerUserOperation.Deactivate
                                     : ServerUserOperation.Activate);
                var currentUserOperations = operations;

                // The first member whose id is not 1 gets edit plus activation. Each later member
                // gets only Delete, and id 1 does not move the switch. For example, in group [1,
                // 5, 7] with current user 7, both 1 and 5 get edit plus activation, and 7 gets
                // Delete until its entry is reset below.
                foreach(var groupMember in existingUsersByGroup[$"{groupUser.Spid}:{groupUser.ImportPassword}:{groupUser.Source}"])
                {
                    allowedOperationsForUsers[groupMember.Id!.Value] = new HashSet<ServerUserOperation> { operations };

                    if (groupMember.Id is null || groupMember.Id == 1)
                    {
                        continue;
                    }

                    operations = ServerUserOperation.Delete;
                }

                if (groupUser.Deleted || groupUser.Id is null || groupUser.AdsPath is null)
                {
                    // When this branch is taken, the current user keeps whatever the member loop
                    // assigned.
                    _logger.LogError($"Processing users group ({groupUser.Id}/{groupUser.UserId}) with AdsPath {groupUser.AdsPath} " +
                        $"with exactly one user marked as deleted/null id but there also isn't a user with " +
                        $"id = {currentUserId}.");
                    continue;
                }

                // The current user's entry replaces whatever the member loop gave it with the
                // group's edit and activation set.
                allowedOperationsForUsers[groupUser.Id.Value] = new HashSet<ServerUserOperation> { currentUserOperations };
            }

            return allowedOperationsForUsers;
        }

        /// <summary>
        /// A missing Id is logged, but the method still goes on to the lookup.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            if (user.Id is null)
            {
                _logger.LogError("Trying to check allowed operations for user without id.");
            }

            // With a single user passed in, a user checked against their own id has no group
            // partner and is left out of the single users, so the result is false.
            var allOperations = await GetAllowedOperationsAsync([user], currentUserId, cancellationToken: cancellationToken);
            if (!allOperations.TryGetValue(user.Id.AssertNotNull(), out var allowedOperations))
            {
                return false;
            }

            // HasFlag needs every bit of the requested value, so asking for EditEmail succeeds
            // against the full edit set but fails for a Delete-only entry.
            return allowedOperations.Any(operations => operations.HasFlag(serverUserOperation));
        }
    }
}
