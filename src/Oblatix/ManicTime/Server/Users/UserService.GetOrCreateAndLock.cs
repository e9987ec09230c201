/*
 * Finds or creates the stored server user for a user source, holding a lock keyed by user type and
 * key so that the lookup and save for one identity run one at a time. A new record is filled from
 * the source's details, which are fetched with a ten-second limit. It is saved archived when the
 * active user count has reached the license limit. GetOrCreateUsersAsync runs this path for each
 * source in turn, and LockUserAsync stores a hash of a lock secret on an existing user.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using Profiler profiler = Profiler.Task("UserService.GetOrCreateUserAsync");
        // The lock is held until the method returns, so creation and the username update are
        // covered too.
        using var _ = await _getOrCreateUserLock
            .LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);

        ServerUser[] users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one stored user has this type and key.
        ServerUser? serverUser = users.SingleOrDefault();

        if (serverUser == null)
        {
            // This is an exact type check, so a ManicTimeUser with no stored record is rejected
            // instead of created.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            using Profiler createUserProfiler = Profiler.Task("CreateUser");
            // If no details come back, the name is saved as empty and the email as null.
            UserDetails? userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            serverUser = ServerUser.CreateNew(
                userSource.UserType,
                userSource.UserKey,
                userSource.Username ?? "",
                userDetails?.Name ?? "",
                userDetails?.Email,
                null, null, null, null, 0, null);

            // Only non-archived users are counted. For example, with a limit of 5 and 5 active
            // users, the new user is saved archived.
            bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!isUserCountBelowLicenseLimit)
            {
                serverUser = serverUser.Archive();
            }

            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

            // False marks a newly created user, and the true below marks an existing one.
            return new GetOrCreateUserResult(serverUser, false);
        }

        // Update the username if it has changed
        if (serverUser.Username != (userSource.Username ?? ""))
        {
            // Only the username is refreshed, while the stored name and key are kept.
            serverUser = await _userDatabase
                .SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey, null), cancellationToken)
                .ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(serverUser, true);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using Profiler profiler = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var serverUsers = new List<ServerUser>();

        foreach (IUserSource userSource in userSources)
        {
            GetOrCreateUserResult result =
                await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);

            // The sources are awaited one after another, so the result array keeps the input
            // order.
            serverUsers.Add(result.ServerUser);
        }

        return serverUsers.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        LicenseInfo? licenseInfo = _licenseReader.GetRestrictionsOrNull();
        ServerUser[] users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All with{IncludeArchived = false}, cancellationToken)
            .ConfigureAwait(false);
        int userCount = users.Length;
        // Without license info the limit falls back to 1. With 0 active users, 0 < 1 is true, but
        // with 1 active user, 1 < 1 is false.
        return userCount < ( licenseInfo?.Restrictions.MaximumNumberOfUsers ?? 1 );
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using Profiler profiler = Profiler.Task("UserService.LockUserAsync");

        // Any other source type makes this cast throw InvalidCastException.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
        {
            throw new ArgumentException("LockUser arguments are missing.");
        }

        ServerUser[] users = await _userDatabase
            .GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken).ConfigureAwait(false);
        ServerUser? serverUser = users.SingleOrDefault();

        if (serverUser == null)
        {
            // Unlike GetOrCreateUserAsync, this returns null instead of creating the user.
            return null;
        }

        // Only the hashed secret is handed to Lock and saved.
        ServerUser lockedServerUser = serverUser.Lock(SecretHasher.Hash(manicTimeUser.LockSecret));

        return await _userDatabase.SaveAsync(lockedServerUser, cancellationToken).ConfigureAwait(false);
    }
}
