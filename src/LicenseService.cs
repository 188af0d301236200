using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Služba pro získání stavu licence
/// </summary>
internal class LicenseService(GlobalAppSettings globalAppSettings, LicenseDataService licenseDataService)
{
    #region Instance members

    public LicenseInfo? GetLicense()
    {
        var settings = this.globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensingDto = settings?.Licensing;

        byo.xky(licensingDto);

        // Nemám licenci
        var licenseKey = LicenseKey.Parse(licensingDto?.License);
        // Null means nothing usable is stored, which differs from a stored Empty key.
        if (licenseKey is null)
            return null;

        // Bez licenčního klíče
        if (licenseKey.LicenseType == LicenseType.None)
            return LicenseInfo.WithoutKeyCompatibleWithServerVersion;

        // Podrobnosti licence pro zákazníka
        var licenseDetails = this.licenseDataService.GetLicenseInfo(licenseKey.CustomerName, licenseKey.CustomerEmail);
        // A parsed key whose customer has no license details yields no license info at all.
        if (licenseDetails is null)
            return null;

        // The returned info keeps the parsed key together with the details looked up for that
        // customer.
        return new LicenseInfo(licenseKey, licenseDetails);
    }

    /// <summary>
    /// The options of the stored licence while it has not expired; a trial has no user maximum.
    /// </summary>
    public LicenseOptionsMessage? TryReadLastKnownLicenseOptionsMessage()
    {
        var license = GetLicense();
        return license == null || license.Status.IsExpired
            ? null
            : new LicenseOptionsMessage(new LicenseOptions(license.TrialLicenseKeyData.SeatCount));
    }

    private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

    private readonly LicenseDataService licenseDataService = licenseDataService;

    #endregion
}
