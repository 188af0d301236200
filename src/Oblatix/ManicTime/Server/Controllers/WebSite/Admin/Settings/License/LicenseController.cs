/*
 * Serves the admin license settings under ui-api/license: GET returns the stored license as a view
 * model, GET check verifies a name and key pair without saving it, and POST stores either a
 * license or a trial. The data service, reader and writer are resolved in the constructor, and
 * each action first checks the caller's token for UserView permission. The read actions answer an
 * unauthorized caller with null or LicenseCheckResult.Null instead of an error, while POST calls
 * AssertAuthorized.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseDataService _licenseDataProvider;
        private readonly LicenseService _licenseReader;
        private readonly LicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws if any of the three services is not registered, so a missing
        /// registration fails when the controller is built rather than later in an action.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataService>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }


        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.UserView)) return null;
            var license = _licenseReader.GetLicense();
            if (license == null) return null;

            // A default LicenseType in the key data marks a trial; only the trial seat count is
            // then reported, and name, key, date and hash stay null.
            if (license.LicenseKeyData.LicenseType == default)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.TrialLicenseKeyData.SeatCount,
                };
            }
            // For a full license, name and key come from the customer name and email of the key
            // data, while date, quantity and hash come from the trial key data; a null ExpiryDate
            // leaves FreeUpgradeExpirationDate null.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.LicenseKeyData.CustomerName,
                LicenseKey = license.LicenseKeyData.CustomerEmail,
                FreeUpgradeExpirationDate = license.TrialLicenseKeyData.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.TrialLicenseKeyData.SeatCount,
                LicenseKeyHash = license.TrialLicenseKeyData.ProductName
            };
        }

        [Authorize]
        [HttpGet("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.UserView)) return LicenseCheckResult.Null;
            // Trimming removes whitespace pasted around the values; null inputs stay null and are
            // passed on unchanged.
            licenseName = licenseName?.Trim();
            licenseKey = licenseKey?.Trim();
            try
            {
                var verifyLicenseKeyResult = _licenseDataProvider.GetLicenseInfo(licenseName, licenseKey);
                // A null result from the data service means the name and key pair did not verify.
                if (verifyLicenseKeyResult == null)
                {
                    return LicenseCheckResult.InvalidLicenseKey;
                }
                if (verifyLicenseKeyResult.IsEnabled)
                {
                    return LicenseCheckResult.Expired;
                }

                // The DateOnly expiry becomes midnight of that day as a DateTime of Unspecified
                // kind; a missing expiry gives a null date.
                var exp = verifyLicenseKeyResult.ExpiryDate;
                return new LicenseCheckResult(null, exp?.ToDateTime(TimeOnly.MinValue),
                    verifyLicenseKeyResult.SeatCount);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // This exception is mapped to a result so the client gets an error code; any other
                // exception from the data service propagates.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.UserView);
            LicenseKey session;
            // Only "license" and "trial" change anything; a null or any other LicenseType returns
            // without writing.
            switch (viewModel.LicenseType)
            {
                case "license":
                    // Name and key are passed on untrimmed here, whereas Check trims them.
                    session = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    // A trial is stored as LicenseKey.Empty, with no name or key.
                    session = LicenseKey.Empty;
                    break;
                default:
                    return;
            }
            await _licenseWriter.WriteLicenseAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Request body for POST; LicenseType picks the branch, and the name and key are read only for
    /// "license".
    /// </summary>
    public class LicensePostViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
    }

    /// <summary>
    /// Response of GET; LicenseType is "trial" or "license", and the members a trial does not set
    /// stay null.
    /// </summary>
    public class LicenseViewModel
    {
        public string? LicenseType { get; set; }
        public string? LicenseName { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string? LicenseKeyHash { get; set; }
    }
}
