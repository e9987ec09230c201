/*
 * Renames all but one account in each group of non-deleted users whose usernames match ignoring
 * case, and resets a password once a reset secret checks out. Both methods read and save through
 * _userDatabase. The rename pass also reads the authentication type and _windowsUserFinder to
 * choose which account keeps its name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService." + nameof(RenameDuplicateUsernames));

			var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
			// Groups are keyed case-insensitively, so "Ann" and "ann" collide, and only groups of
			// two or more are kept.
			var duplicates = allUsers.Where(u => !u.IsDeleted)
				.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.ToArray())
				.Where(kv => kv.Value.Length > 1);
			foreach (var (username, users) in duplicates)
			{
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
					? _windowsUserFinder.Find(username)
					: null;
				// Under Windows authentication the account whose WindowsSid matches the found Sid
				// keeps its name, otherwise the first in the group. SingleOrDefault throws if two
				// accounts match.
				var activeUser = windowsUser != null
					? users.SingleOrDefault(u => windowsUser.Sid?.Equals(u.WindowsSid, StringComparison.OrdinalIgnoreCase) ?? false)
					  ?? users[0]
					: users[0];
				var index = 0;
				foreach (var user in users.Where(u => u != activeUser))
				{
					// Each user keeps its own casing, so "Ann" and "ann" become "Ann_old" and
					// "ann_old1".
					var oldUsername = user.Username + "_old" + (index == 0 ? "" : index.ToString());
					await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(false);
					ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");
					++index;
				}
			}
		}

		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService." + nameof(ResetPasswordAsync));

			// All four values are required.
			if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
				string.IsNullOrEmpty(manicTimeUser.Password) ||
				string.IsNullOrEmpty(manicTimeUser.Token) ||
				string.IsNullOrEmpty(manicTimeUser.CookieSecret))
			{
				throw new ArgumentException("ResetPassword arguments are missing.");
			}
			var users = await _userDatabase.GetAsync(
				UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
				cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			// Null is returned for no match, no stored reset secret, or a mismatch between the
			// supplied string and the Base64 form of the stored secret.
			if (user == null || user.PasswordResetSecret == null || SecretHasher.ToBase64(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
				return null; // incorrect password reset secret

			// Only hashes of the password, token and cookie secret are stored.
			var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
			var hashedToken = SecretHasher.Hash(manicTimeUser.Token);
			var hashedCookieSecret = SecretHasher.Hash(manicTimeUser.CookieSecret);
			var updateUser = user.ResetPassword(hashedPassword, hashedToken, hashedCookieSecret);
			return await _userDatabase.SaveAsync(updateUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
