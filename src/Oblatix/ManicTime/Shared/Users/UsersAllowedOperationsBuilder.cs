namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Applies one <see cref="UserAllowedOperationsBuilder"/> to each user asked about.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> ForUser(ServerUser user) => userAllowedOperationsBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => ForUser(user);
}
