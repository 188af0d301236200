namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public enum ClientValidStatus
{
    Invalid,
    Valid,
    ValidLocked
}
