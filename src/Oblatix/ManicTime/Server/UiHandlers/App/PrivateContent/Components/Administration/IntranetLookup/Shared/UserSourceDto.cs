namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.IntranetLookup.Shared;

public class UserSourceDto
{
    public string? Username { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public bool IsAutomaticLogon { get; set; }
    public bool IsAdUser { get; set; }
}
