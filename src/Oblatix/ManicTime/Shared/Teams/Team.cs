namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}
