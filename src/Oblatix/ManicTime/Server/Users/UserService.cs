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
            // LicenseResolver is taken from the service provider rather than as a constructor
            // parameter. Construction throws if it is not registered.
            _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        }
        
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
        
        #region CRUD

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // Dependent data is removed before the user row. Assignments that reference this user
            // as a member are deleted first.
            await _userDatabase.DeleteUserProductivityStateAssignmentsForAllMembersAsync(userId, cancellationToken).ConfigureAwait(false);
            await _userDatabase.DeleteUserProductivityAssignmentsForAllMembersAsync(userId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase.UnassignRoleAsync(userId, cancellationToken).ConfigureAwait(false);
            await _teamDatabase.UnassignAllUserTeamsAsync(userId, cancellationToken).ConfigureAwait(false);
            await _leaveService.DeleteUserLeavesAsync(userId, cancellationToken).ConfigureAwait(false);
            await _leaveTypeDatabase.UnassignAllRolesAsync(userId, cancellationToken).ConfigureAwait(false);
            await _userDatabase.DeleteUserAssignedProductivityStatesRulesAsync(userId, cancellationToken).ConfigureAwait(false);
            await _userDatabase.DeleteUserAssignedProductivityRulesAsync(userId, cancellationToken).ConfigureAwait(false);
            await _userDatabase.DeleteUserProductivityStateAssignmentForMemberAsync(userId, cancellationToken).ConfigureAwait(false);
            await _timelineService.RemoveUserClientTimelineAsync(userId, cancellationToken).ConfigureAwait(false);
            await _notificationService.DeleteNotificationsForUserAsync(userId, cancellationToken).ConfigureAwait(false);
            await _tagCombinationListDatabase.DropTableForUserAsync(userId, cancellationToken).ConfigureAwait(false);
            await _annualLeaveDatabase.DeleteAllUserAnnualLeaveSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
            // The user row may already be gone. The cleanup above and below still runs, so calling
            // this again for a missing id is harmless.
            var user = await _userDatabase.GetAsync(userId, cancellationToken).ConfigureAwait(false);
            if (user != null) await _userDatabase.DeleteUserAsync(user, cancellationToken).ConfigureAwait(false);
            // This runs only after the user's role was unassigned and the row deleted, so roles
            // this user alone belonged to are removed as well.
            await _serverRoleDatabase.DeleteRolesLeftWithoutMembersAsync(cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.ClearCachedDataAsync(cancellationToken).ConfigureAwait(false);
            // The sweep covers every deleted user, not only this one.
            await RemoveAllDeletedUserReferencesAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region  AD

        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            foreach (var user in users)
            {
                // Each user gets whatever full name the finder returns and a UTC stamp of this
                // refresh. Each user is saved on its own, so a failure part-way keeps the earlier
                // updates.
                var fullName = _windowsUserFinder.TryGetUserFullName(user);
                user.FullName = fullName;
                user.ADLastUpdate = _timeProvider.GetUtcNow();

                await _userDatabase.AddOrUpdateUserAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            // This matches exactly one backslash with non-empty text on both sides. For example,
            // "machine1\john" gives group 1 "machine1" and group 2 "john". Names with zero or
            // several backslashes are skipped.
            var regex = new System.Text.RegularExpressions.Regex("^([^\\\\]+)\\\\([^\\\\]+)$");

            // Users are grouped by the part after the backslash, and only groups with more than
            // one member count as duplicates. "machine1\john" and "machine2\john" form one group
            // under "john".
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

            if (!duplicateUsernames.Any()) return;

            _logger.LogDebug("Found {count} non unique usernames in Windows domain:", duplicateUsernames.Length);

            // We need to rename the duplicate usernames in reverse order
            foreach (var duplicateUsername in duplicateUsernames.OrderByDescending(i => i.Username))
            {
                _logger.LogDebug("  for username {Username}: {FullUsernames}", duplicateUsername.Username, string.Join(", ", duplicateUsername.FullUsernames));

                // Each full name is mapped back to its user, ignoring case. Names without a
                // matching user are dropped.
                var usersInThisGroup = duplicateUsername.FullUsernames
                    .Select(n => users.FirstOrDefault(u => u.UserName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    .Where(i => i != null)
                    .ToArray();

                // First try using suffix in the format [pc name]\[old username]
                // machine1\john
                // machine2\john

                bool allUsersNowUnique;

                foreach (var user in usersInThisGroup)
                {
                    // Note: It's a little bit fuzzy whether we should support accounts in format alpha\username or beta.local\username,
                    // but that is a very rare situation considering we don't want to allow trusting other domains
                    // (and in some cases can't actually trust those accounts due to lack of permissions for loopback).
                    var match = regex.Match(user.UserName);
                    if (match.Success)
                    {
                        // The machine or domain part is prefixed onto the short name.
                        // "machine1\john" becomes "machine1\machine1_john", which differs from
                        // "machine2\machine2_john".
                        var newUsername = $"{match.Groups[1].Value}\\{match.Groups[1].Value}_{duplicateUsername.Username}";

                        // A name that already has this form is left as it is, so a repeated run
                        // does not keep growing the prefix.
                        if (string.Equals(user.UserName, newUsername, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogWarning("{pcName}_{username} is already {username}!", match.Groups[1].Value, duplicateUsername.Username, duplicateUsername.Username);
                            continue;
                        }

                        _logger.LogDebug("Renaming {oldUsername} to {newUsername}", user.UserName, newUsername);
                        user.UserName = newUsername;

                        // Saves here ignore cancellation, so a group is never left half renamed.
                        await _userDatabase.AddOrUpdateUserAsync(user, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.LogWarning("Can't rename username because it's unexpected format {Username}", user.UserName);
                    }
                }

                // If the attempt to assign unique names succeeded for all of them then we are done
                users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                foreach (var username in duplicateUsernames.OrderByDescending(i => i.Username))
                {
                    // Check if all usernames are now unique
                    allUsersNowUnique = usersInThisGroup
                        .Select(user => users.FirstOrDefault(u => u.UserName.Equals(user.UserName, StringComparison.Ordinal)))
                        .Where(dbUser => dbUser != null)
                        .ToArray()
                        .Length == usersInThisGroup.Length;
                    if (allUsersNowUnique == false)
                    {
                        // If usernames are not unique, we need to delete the other usernames starting from second one and exclude them from this run

                        var primaryUser = usersInThisGroup.FirstOrDefault();

                        // If the names are not unique, the first user in the group is kept. Every
                        // other Windows user in the group loses its productivity assignments and
                        // is then deleted.
                        foreach (var user in usersInThisGroup
                                     .Where(u => u != primaryUser)
                                     .Where(u => u.UserType == UserType.Windows))
                        {
                            _logger.LogWarning("User is a duplicate of user '{primaryUserName}' and is being deleted: {duplicateUserName}", primaryUser?.UserName, user.UserName);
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
        /// Sources are handled one at a time, each under its own name lock. The results come back
        /// in input order, and one failing source stops the whole batch.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            // A null sequence is rejected at once rather than failing inside the loop.
            if (userSources == null) throw new ArgumentNullException(nameof(userSources));

            var result = new List<ServerUser>();

            foreach (var userSource in userSources)
            {
                var qr = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);

                result.Add(qr.ServerUser);
            }

            return result.ToArray();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // Creation is serialized per user name. Two concurrent calls for the same name take
            // turns, so the second one finds the row the first created instead of inserting a
            // duplicate. Calls for different names still run in parallel.
            using (await _getOrCreateUserLock.LockAsync(userSource.UserName, cancellationToken))
            {
                return await GetOrCreateUserAsyncLockedInternal(userSource, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This looks up by name only and never creates a user, archives one or takes the lock.
        /// </summary>
        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var user = await _userDatabase.GetAsync(userSource.UserName, cancellationToken);
            return user;
        }

        private async Task<GetOrCreateUserResult> GetOrCreateUserAsyncLockedInternal(IUserSource userSource, CancellationToken cancellationToken)
        {
            var clientUser = await _userDatabase.GetUserByInstallationGuid(userSource.InstallationGuid, cancellationToken);
            var user = await _userDatabase.GetAsync(userSource.UserName, cancellationToken).ConfigureAwait(false);

            // The installation GUID already belongs to a user with a different name, so the client
            // has come back under a new identity. The old row must give up its UniqueId so that
            // the new identity can be looked up or created below.
            if (clientUser != null && userSource.UserName != clientUser.UserName)
            {
                _logger.LogWarning($"Client Unc path changed: from {clientUser.UserName} to {userSource.UserName}");
                
                // With a non-blank new name, the old user is archived and stops being matched by
                // GUID. With a blank name, the old user stays active and only loses its
                // installation id.
                if (!string.IsNullOrWhiteSpace(userSource.UserName))
                {
                    clientUser.IsArchived = true;
                    clientUser.ArchivedAt = DateTime.UtcNow;
                    clientUser.UniqueId = null;

                    await _userDatabase.AddOrUpdateUserAsync(clientUser, cancellationToken);


                    _logger.LogWarning($"Client {clientUser.UserName} is archived as new UNC {userSource.UserName} arrived with same installation GUID.");
                }
                else
                {
                    _logger.LogDebug("Unset installation id for client with user: {UserName}", clientUser.UserName);
                    
                    clientUser.UserInstallationId = null;
                    clientUser.UniqueId = null;

                    await _userDatabase.AddOrUpdateUserAsync(clientUser, cancellationToken);
                }

                
                // Dropping the GUID match sends the call on to the lookup by user name, or to
                // creating a new user.
                clientUser = null;
            }

            if (clientUser != null)
            {
                var c = new GetOrCreateUserSearchContext
                    { Result = clientUser, SearchedBy = GetOrCreateUserResultType.FoundByGuid, SearchedField = userSource.InstallationGuid };
                await OnUserResultAsync(c);
                return new GetOrCreateUserResult(){ServerUser = c.Result!, ResultType = c.SearchedBy};
            }
            
            if (user != null)
            {
                // An existing installation id is never overwritten. Only an empty or whitespace id
                // takes the incoming GUID.
                if (string.IsNullOrWhiteSpace(user.UserInstallationId) == true)
                {
                    user.UserInstallationId = userSource.InstallationGuid;
                }
                
                var c = new GetOrCreateUserSearchContext
                    { Result = user, SearchedBy = GetOrCreateUserResultType.FoundByUserName, SearchedField = userSource.UserName };

                await OnUserResultAsync(c);
                return new GetOrCreateUserResult(){ServerUser = c.Result!, ResultType = c.SearchedBy};
            }
            
            // Once neither the GUID nor the name matches, creation is the only path left, and it
            // is refused when automatic creation is off.
            if (!_multitenancySettings.AllowAutomaticUserCreation)
                throw new UserNotFoundException();

            var newUser = await CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);

            var newContext = new GetOrCreateUserSearchContext
            {
                Result = newUser, SearchedBy = GetOrCreateUserResultType.Created
            };
            
            await OnUserResultAsync(newContext);
            return new GetOrCreateUserResult(){ServerUser = newContext.Result!, ResultType = newContext.SearchedBy};
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            // Only Windows users need a valid licence. Client users are still created when no
            // valid licence is installed.
            var licenseValidationResult = _licenseReader.IsValidLicenseInstalled();

            var userType = manicTimeUser.GetUserType();
            
            if (!licenseValidationResult && userType == UserType.Windows)
            {
                _logger.LogInformation("Trying to create Windows user {userName} in invalid license mode, so we ignore this operation.", manicTimeUser.UserName);
                // The exception is thrown before anything is written, so a refused Windows user
                // leaves no row behind.
                throw new UnauthorizedAccessException(
                    "Trying to create Windows user in invalid license mode");
            }
            var user = await _userDatabase.AddOrUpdateUserAsync(new ServerUser
            {
                UserName = manicTimeUser.UserName,
                ComputerName = manicTimeUser.ComputerName,
                ClientVersion = manicTimeUser.ClientVersion,
                CreatedAt = _timeProvider.GetUtcNow(),
                UserInstallationId = manicTimeUser.InstallationGuid,
                UserType = userType
            }, cancellationToken).ConfigureAwait(false);

            // New-user settings are applied to the returned object after the database write. Any
            // user type other than Windows or Client gets no configured settings. A missing
            // NewUserSettings section passes null.
            switch (userType)
            {
                case UserType.Windows:
                    
                    user = UpdateUserSettingsFromConfiguration(user, _globalAppSettings.NewUserSettings?.Windows);
                    break;
                case UserType.Client:
                    user = UpdateUserSettingsFromConfiguration(user, _globalAppSettings.NewUserSettings?.Client);
                    break;
            }

            _logger.LogInformation("Created new user {user} with userType {userType}", manicTimeUser.UserName, user.UserType);

            return user;
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // Unlocking can create the user when it is unknown and automatic creation is allowed.
            // A null lock time means unlocked.
            var userId = await GetOrCreateUserAsync(user, cancellationToken);
            return await _userDatabase.UpdateUserLockedAsync(userId.ServerUser.Id, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // Locking can also create the user. The stored lock time is the current UTC time as a
            // DateTime.
            var serverUser = await GetOrCreateUserAsync(user, cancellationToken);
            return await _userDatabase.UpdateUserLockedAsync(serverUser.ServerUser.Id, _timeProvider.GetUtcNow().DateTime, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null team id is passed through as given to the database.
        /// </summary>
        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            return await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken).ConfigureAwait(false);
        }
    }
}
