namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What the current user may do to a user: nothing to a deleted user; to oneself only the edits;
/// e-mail and authentication edits of user 1 only by user 1, authentication edits only with
/// ManicTime authentication; to others also delete, and deactivate an active user or activate an
/// archived one while the user count is below the licence limit.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        operations.UnionWith([ServerUserOperation.EditGeneral, ServerUserOperation.EditSettings,
            ServerUserOperation.EditTimelines, ServerUserOperation.EditExceptions]);
        if (user.UserId != 1 || currentUserId == 1)
        {
            operations.Add(ServerUserOperation.EditEmail);
            if (authenticationType == UserType.ManicTime)
                operations.Add(ServerUserOperation.EditAuthentication);
        }

        if (user.UserId == currentUserId)
            return operations;

        operations.Add(ServerUserOperation.Delete);
        if (user.ActivationState == UserIsActivatedLicensingState.Yes)
            operations.Add(ServerUserOperation.Deactivate);
        else if (isUserCountBelowLimit)
            operations.Add(ServerUserOperation.Activate);
        return operations;
    }
}
