using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.App.Configs.Storage;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }
        
       
    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewClientSetup);
            
        // Prepare is called with true here and with false in CheckUser, where the saved password
        // is read from its result.
        var settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        DeploymentContentHelper.Prepare(settings, true);

        return settings;
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string password)
    {
        // A domain equal to this computer's name, compared case-insensitively, selects the local
        // account store; any other value is treated as a domain name.
        ContextType contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        try
        {
            using var context = new PrincipalContext(contextType, domain);

            return context.ValidateCredentials(username, password);
        }
        catch (Exception e)
        {
            // Lookup or connection failures are logged and reported as a failed check rather than
            // thrown.
            _logger.LogError(e, "Error checking Windows user {user}", username);
            return false;
        }
    }
        
    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword,
        bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewClientSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
            {
                // Keys are matched on the lowercased name, so 'Alice' and 'alice' find the same
                // ManicTime user.
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                if (users.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }
                
                // A user whose LockSecret is null counts as unlocked, and if every match is locked
                // the result is ValidLocked. SingleOrDefault throws when two unlocked users match,
                // and the outer catch turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);

                return user != null
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.ValidLocked;
            }

            var userData = clientUsername.Split('\\');

            if (userData.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // Unless a new password is being supplied, the check discards clientPassword and uses
            // the password already saved in the deployment content.
            if (!updateClientPassword)
            {
                DeploymentFileDto dto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentContentHelper.Prepare(dto, false);
                clientPassword = dto?.Server?.Password;
            }

            return CheckWindowsUser(userData[0], userData[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            this._logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewClientSetup);

        // The JSON content type together with the attachment header makes a browser save the
        // response as ManicTimeTrackerSettings.json.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition",
            "attachment; filename=ManicTimeTrackerSettings.json");

        // When nothing is stored, an empty DTO is used, and a missing Server section is created so
        // the URL can be set.
        DeploymentFileDto fileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        var server = fileDto.Server ?? (fileDto.Server = new ClientSettingsServerDto());

        if (server.Url == null)
        {
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        // Every downloaded file carries _override set to forbid.
        fileDto._override = "forbid";

        // The file is written indented with camelCase names, and null properties are left out.
        return Json(fileDto,
            new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
    }
}
