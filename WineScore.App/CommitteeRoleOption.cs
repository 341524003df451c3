/*
 * Pairs each CommitteeRole with its display label; All is the list the label converter looks
 * labels up in.
 */
using WineScore.Data.Entities;

namespace WineScore.App;

public record CommitteeRoleOption(CommitteeRole Value, string Label)
{
    public static readonly IReadOnlyList<CommitteeRoleOption> All =
    [
        new(CommitteeRole.Member, "Člen"),
        new(CommitteeRole.Chairperson, "Předseda")
    ];
}
