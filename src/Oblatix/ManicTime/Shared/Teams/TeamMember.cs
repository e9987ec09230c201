namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team with the operations it holds over that team.
/// </summary>
public record TeamMember(int UserId, Operation[] Operations);
