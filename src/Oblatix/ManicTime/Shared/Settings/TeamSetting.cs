namespace Oblatix.ManicTime.Shared.Settings;

/// <summary>
/// The default team that joining users are assigned to.
/// </summary>
public class TeamSetting
{
    public int PrimaryTeamId { get; set; }
    public bool AssignAdditionalTeam { get; set; }
    public int[] AdditionalTeamIds { get; set; } = [];
    public bool LockUserTeam { get; set; }
}
