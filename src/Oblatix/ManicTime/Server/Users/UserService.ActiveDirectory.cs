/*
 * Refreshes each stored user's display name, username and email from Windows account data, one
 * user at a time, and saves only when something differs.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
    public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken) {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(this.UpdateNamesFromActiveDirectory));
        foreach (var user in users) await this.UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken) {
        using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
        // The lookup runs only when the configured authentication type is Windows; otherwise, or
        // when the SID maps to no account, the user is left untouched.
        WindowsUser? userFromAd = this._globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? this._windowsUserFinder.FindBySecurityId(user.UserKey) : null;
        if (userFromAd == null) return;
        UserDetails? userDetails = await userFromAd.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        // Since && binds tighter than ||, this saves when a non-null name differs, the username
        // differs, or a non-null email differs; null detail values keep the stored ones.
        bool shouldSave = userDetails?.Name != null && user.DisplayName != userDetails.Name ||
        user.Username != userFromAd.Username ||
        userDetails?.Email != null && user.Email != userDetails.Email;
        if (shouldSave) await this._userDatabase.SaveAsync(user.Update(userFromAd.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
    }
}
