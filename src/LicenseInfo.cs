/// <summary>
/// A stored licence key with the details read for it. The details' IsEnabled carries whether the
/// licence has expired, which Status reads as such.
/// </summary>
internal class LicenseInfo(LicenseKey licenseKey, LicenseDetails details)
{
    public static LicenseInfo WithoutKeyCompatibleWithServerVersion { get; } =
        new(LicenseKey.Empty, new LicenseDetails(false, null, null, null));

    public LicenseKey LicenseKeyData { get; } = licenseKey;

    public LicenseDetails TrialLicenseKeyData { get; } = details;

    public LicenseStatus Status => new(TrialLicenseKeyData.IsEnabled);

    public LicenseInfoDetails Details => new(LicenseKeyData.LicenseType, LicenseKeyData.CustomerEmail ?? "");
}

internal record LicenseStatus(bool IsExpired);

internal record LicenseInfoDetails(LicenseType Type, string Key);

internal record LicenseOptions(int? UserMaximum);

internal record LicenseOptionsMessage(LicenseOptions Options);

internal enum LicenseType
{
    None,
    Machine
}

/// <summary>
/// Reads a licence key for a licence name; null when the key is refused.
/// </summary>
internal interface LicenseDataService
{
    LicenseDetails GetLicenseInfo(string machineName, string licenseKey);
}
