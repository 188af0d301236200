using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Stores the licence key in the global client settings, encrypted; byo.xky undoes that on read.
/// A trial is stored as LicenseKey.Empty's text, a licence as "name|key".
/// </summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public async Task WriteLicenseAsync(LicenseKey key, CancellationToken cancellationToken)
    {
        var value = key.LicenseType == LicenseType.None ? key.ToString() : $"{key.CustomerName}|{key.CustomerEmail}";
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var settings = updater.Get<GlobalClientSettingsDto?>(ClientSettingsReader.Key) ?? new GlobalClientSettingsDto();
        settings.Licensing = new LicensingDto { License = TripleDesCipher.Encrypt(value) };
        updater.Set(ClientSettingsReader.Key, settings);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

internal static class byo
{
    internal static void xky(LicensingDto? licensing)
    {
        if (licensing?.License != null)
        {
            licensing.License = TripleDesCipher.Decrypt(licensing.License);
        }
    }
}
