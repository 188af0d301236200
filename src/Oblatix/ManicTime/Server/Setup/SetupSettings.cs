namespace Oblatix.ManicTime.Server.Setup;

/// <summary>
/// Keys of the settings that the setup and the joining of users read and write.
/// </summary>
public static class SetupSettings
{
    public const string AssignJoinedUsersToDefaultTeamSetting = "Setup.AssignJoinedUsersToDefaultTeam";
    public const string MakeJoinedUsersAdminSetting = "Setup.MakeJoinedUsersAdmin";
    public const string InitialUsersSetupDoneSetting = "Setup.InitialUsersSetupDone";
    public const string AdministratorRoleIdSetting = "Setup.AdministratorRoleId";
    public const string UpdaterReportsDeletedSetting = "Setup.UpdaterReportsDeleted";
    public const string IsAnyAdministratorPromotedFromSetup = "Setup.IsAnyAdministratorPromotedFromSetup";
}
