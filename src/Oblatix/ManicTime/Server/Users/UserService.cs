/*
 * Maintains server user records for Windows accounts and delegates primary-team changes to the
 * user database. Active Directory refresh overwrites each given user's full name using the Windows
 * user finder, stamps the refresh time and saves the user. Duplicate handling loads all users and
 * finds Windows accounts written as prefix\name that share the same name part. It renames them to
 * a prefix-qualified form and reloads to check that each renamed user can be found. Where that
 * check fails, it deletes every group member but the first. The injected dependencies are stored
 * once in the constructor and shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ManicTimeServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.ProjectsAndTags;
using Oblatix.ManicTime.Server.Rules;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.ManicTime.Server.TimeVerification;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Backups;
using Oblatix.ManicTime.Server.UiHandlers.Controllers.Work.Dashboard;
using Oblatix.ManicTime.Server.UiHandlers.Controllers.Work.History;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Settings;
using Oblatix.ManicTime.Misc.Api;
using Oblatix.ManicTime.Server.Screenshots;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly TimeProvider _timeProvider;
        private readonly LicenseResolver _licenseReader;
        private readonly CategoryAutomaticAssignmentService _categoryAutomaticAssignmentService;

        /// <summary>
        /// Hard-coded to true, so callers checking this flag always see user editing as allowed.
        /// </summary>
        public bool CanEditUsers => true;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            CategoryAutomaticAssignmentService categoryAutomaticAssignmentService,
            TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            _categoryAutomaticAssignmentService = categoryAutomaticAssignmentService;
            // The license resolver is pulled from the service provider instead of being a
            // constructor parameter. GetRequiredService throws InvalidOperationException when no
            // LicenseResolver is registered, so construction fails rather than leaving the field
            // null.
            _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        }
        
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
        
        #region  AD

        /// <summary>
        /// Marks the method as Windows-only for the platform compatibility analyzer, so callers on
        /// other platforms get a warning.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            // Users are saved one by one, so if a later save throws, the users already handled
            // stay updated.
            foreach (var user in users)
            {
                var fullName = _windowsUserFinder.TryGetUserFullName(user);
                user.FullName = fullName;
                // Reading the time from the injected TimeProvider instead of the system clock lets
                // tests control the stamped value.
                user.ADLastUpdate = _timeProvider.GetUtcNow();

                await _userDatabase.AddOrUpdateUserAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            // This snapshot is used both to find duplicates and to map full names back to user
            // objects; it is reloaded after renaming.
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            // Matches exactly one backslash with non-empty text on both sides. For example,
            // "machine1\john" gives group 1 "machine1" and group 2 "john", while "john" or "a\b\c"
            // do not match.
            var regex = new System.Text.RegularExpressions.Regex("^([^\\\\]+)\\\\([^\\\\]+)$");

            // Groups Windows users by the part after the backslash and keeps groups with more than
            // one member. For example, machine1\john and machine2\john form one entry with
            // Username "john". GroupBy uses the default case-sensitive comparer here, so "John"
            // and "john" land in separate groups.
            var duplicateUsernames = users
                .Where(u => u.UserType == UserType.Windows)
                .Select(u => regex.Match(u.UserName))
                .Where(m => m.Success)
                .GroupBy(m => m.Groups[2].Value)
                .Select(g => new
                {
                    Username = g.Key,
                    FullUsernames = g.Select(match => match.Value)
                })
                .Where(i => i.FullUsernames.Count() > 1)
                .ToArray();

            // With no duplicates the method returns before logging or touching the database.
            if (!duplicateUsernames.Any()) return;

            _logger.LogDebug("Found {count} non unique usernames in Windows domain:", duplicateUsernames.Length);

            // We need to rename the duplicate usernames in reverse order
            foreach (var duplicateUsername in duplicateUsernames.OrderByDescending(i => i.Username))
            {
                _logger.LogDebug("  for username {Username}: {FullUsernames}", duplicateUsername.Username, string.Join(", ", duplicateUsername.FullUsernames));

                // Each full name is resolved to a stored user with a case-insensitive match,
                // taking the first hit. Names with no stored user are dropped, so the group can
                // shrink.
                var usersInThisGroup = duplicateUsername.FullUsernames
                    .Select(n => users.FirstOrDefault(u => u.UserName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    .Where(i => i != null)
                    .ToArray();

                // First try using suffix in the format [pc name]\[old username]
                // machine1\john
                // machine2\john

                bool allUsersNowUnique;

                // Each matching user in the group is renamed and saved immediately. The in-memory
                // objects are changed too, and the check below relies on that.
                foreach (var user in usersInThisGroup)
                {
                    // Note: It's a little bit fuzzy whether we should support accounts in format alpha\username or beta.local\username,
                    // but that is a very rare situation considering we don't want to allow trusting other domains
                    // (and in some cases can't actually trust those accounts due to lack of permissions for loopback).
                    var match = regex.Match(user.UserName);
                    if (match.Success)
                    {
                        // Builds prefix\prefix_name. For example, machine1\john becomes
                        // machine1\machine1_john and machine2\john becomes machine2\machine2_john,
                        // which no longer share a name part.
                        var newUsername = $"{match.Groups[1].Value}\\{match.Groups[1].Value}_{duplicateUsername.Username}";

                        // The comparison ignores letter case. When the name already has the target
                        // form, nothing is saved for this user.
                        if (string.Equals(user.UserName, newUsername, StringComparison.OrdinalIgnoreCase))
                        {
                            // The message template has three placeholders; the last two both
                            // receive the shared username.
                            _logger.LogWarning("{pcName}_{username} is already {username}!", match.Groups[1].Value, duplicateUsername.Username, duplicateUsername.Username);
                            continue;
                        }

                        _logger.LogDebug("Renaming {oldUsername} to {newUsername}", user.UserName, newUsername);
                        user.UserName = newUsername;

                        // Saved with CancellationToken.None, so cancelling the operation does not
                        // interrupt a rename save, unlike the other database calls here.
                        await _userDatabase.AddOrUpdateUserAsync(user, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        // Names that no longer fit prefix\name are left unchanged and only logged.
                        _logger.LogWarning("Can't rename username because it's unexpected format {Username}", user.UserName);
                    }
                }

                // If the attempt to assign unique names succeeded for all of them then we are done
                users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                // Each pass checks the current group against the freshly reloaded users.
                foreach (var username in duplicateUsernames.OrderByDescending(i => i.Username))
                {
                    // Check if all usernames are now unique
                    allUsersNowUnique = usersInThisGroup
                        .Select(user => users.FirstOrDefault(u => u.UserName.Equals(user.UserName, StringComparison.Ordinal)))
                        .Where(dbUser => dbUser != null)
                        .ToArray()
                        .Length == usersInThisGroup.Length;
                    // When the check fails, the first user of the group is kept and the other
                    // Windows members are removed.
                    if (allUsersNowUnique == false)
                    {
                        // If usernames are not unique, we need to delete the other usernames starting from second one and exclude them from this run

                        var primaryUser = usersInThisGroup.FirstOrDefault();

                        // Users are compared by reference, and the extra UserType filter limits
                        // deletion to Windows accounts.
                        foreach (var user in usersInThisGroup
                                     .Where(u => u != primaryUser)
                                     .Where(u => u.UserType == UserType.Windows))
                        {
                            _logger.LogWarning("User is a duplicate of user '{primaryUserName}' and is being deleted: {duplicateUserName}", primaryUser?.UserName, user.UserName);
                            // The user's productivity state assignments and productivity
                            // assignments are cleared in the database before the user record
                            // itself is deleted.
                            await _userDatabase.DeleteUserProductivityStateAssignmentsForAllMembersAsync(user.Id, cancellationToken).ConfigureAwait(false);
                            await _userDatabase.DeleteUserProductivityAssignmentsForAllMembersAsync(user.Id, cancellationToken).ConfigureAwait(false);
                            await _userDatabase.DeleteUserProductivityStateAssignmentForMemberAsync(user.Id, cancellationToken).ConfigureAwait(false);

                            await _userDatabase.DeleteAsync(user.Id, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Passes straight through to the user database and returns whatever user, or null, the
        /// database returns.
        /// </summary>
        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            return await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken).ConfigureAwait(false);
        }
    }
}
