namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name, TeamMember[] Members, int[] Administrators)
{
    /// <summary>
    /// Also drops the user from Administrators. An id not in the team leaves the contents
    /// unchanged.
    /// </summary>
    public Team RemoveMember(int userId) =>
        this with { Members = Members.Where(a => a.UserId != userId).ToArray(), Administrators = Administrators.Where(a => a != userId).ToArray() };
}
