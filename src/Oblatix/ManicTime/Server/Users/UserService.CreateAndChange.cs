/*
 * Creates, deactivates and edits server users, and decides whether an operation on a user is
 * allowed. Each write path loads or builds a ServerUser, takes the changed user returned by calls
 * such as Archive, Deactivate or Update, and saves it through _userDatabase. Creation and
 * authorization both call IsUserCountBelowLicenseLimitAsync, so the licensed user count affects
 * whether a new user stays active and which operations are allowed.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
   public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken = default)
   {
      using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");
      // The cast throws InvalidCastException for any other IUserSource implementation, and it
      // happens before validation runs.
      var user = (ManicTimeUser) manicTimeUser;
      
      // An empty lock secret, an empty username or an email that fails ValidateEmail rejects the
      // request before anything is hashed or saved.
      if(string.IsNullOrEmpty(user.LockSecret) ||
         string.IsNullOrEmpty(user.Username) ||
         user.ValidateEmail() == false)
         throw new ArgumentException("CreateUser arguments are invalid or missing.");

      var hash = SecretHasher.Hash(user.LockSecret);
      var valid = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
      var newUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName,
         null, null, null, null, hash, 1, null);
      // At or over the license limit the user is not rejected: it is still saved, but in archived
      // form.
      if (valid == false)
         newUser = newUser.Archive();
      return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
   }

   public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser,
      CancellationToken cancellationToken = default)
   {
      var existing = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
      // SingleOrDefault throws if the type and key match more than one user, while no match
      // returns null to the caller instead of an error.
      var user = existing.SingleOrDefault();
      if (user == null)
         return null;
      var deactivatedUser = user.Deactivate();
      return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
   }

   public async Task ChangeUserEmailAsync(int userId, string email,
      CancellationToken cancellationToken = default)
   {
      using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");

      var resultExisting = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

      var existingUser = resultExisting.SingleOrDefault();
      if (existingUser == null)
         throw new NotFoundException($"User with id {userId} could not be found.");

      // ManicTime users get the email as both the first and third Update argument, with the fourth
      // null. Windows users keep their existing username, display name and key and get the email
      // as the fourth argument. Any other user type throws.
      var updatedUser = existingUser.UserType switch
      {
         "ManicTime" => existingUser.Update(email, existingUser.Name, email, null),
         "Windows" => existingUser.Update(existingUser.Username, existingUser.DisplayName, existingUser.UserKey, email),
         _ => throw new UserNotFoundException(),
      };

      // When a password exists, the email change also hard-resets it with two freshly generated,
      // hashed tokens.
      if(updatedUser.Password != null)
         updatedUser = updatedUser.ResetPasswordHard(updatedUser.Password,
            SecretHasher.Hash(_tokenGenerator.Generate()), SecretHasher.Hash(_tokenGenerator.Generate()));

      // The save uses CancellationToken.None, so cancelling the caller's token after the lookup
      // does not stop the write.
      await _userDatabase.SaveAsync(updatedUser, CancellationToken.None).ConfigureAwait(false);
      _logger.LogInformation($"User updated: {updatedUser.UserId},{updatedUser.UserKey},{updatedUser.Username}");
   }

   public async Task<bool> AuthorizeUserOperationAsync(ServerUser user, ServerUserOperation serverUserOperation,
      int currentUserId, CancellationToken cancellationToken = default)
   {
      var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
      var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
      // The allowed set depends on the authentication type, the acting user and the license state,
      // and the method only checks whether the requested operation is in it.
      var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType,
         currentUserId, isUserCountBelowLimit));
      return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
   }
}
