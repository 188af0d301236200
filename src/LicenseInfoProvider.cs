/*
 * Turns a license key into LicenseDetails for one machine. It activates the key through
 * FileLicenseProvider, checks that the first three characters of the license name match a prefix
 * derived from the machine name, and decodes the expiry date and an optional seat count from the
 * rest. The current date is read from the app settings snapshot, and any failed step returns null.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseInfoProvider : LicenseDataService
{
    private readonly FileLicenseProvider _licenseProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly string _licenseFileName = "License.lic";

    public LicenseInfoProvider(FileLicenseProvider licenseProvider, GlobalAppSettings globalAppSettings)
    {
        _licenseProvider = licenseProvider;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// An expired license still returns details with the expired flag set, rather than null.
    /// </summary>
    public LicenseDetails GetLicenseInfo(string machineName, string licenseKey)
    {
        var todayDate = _globalAppSettings.GetSnapshot().Get<DateOnly>("CurrentDate");
        // Passes the file name as the code argument, which replaces the provider's shared session
        // before the key is read.
        var license = _licenseProvider.ActivateLicense(_licenseFileName, licenseKey);
        if (license == null)
            return null;

        var licenseData = new LicenseData(license.LicenseName);

        // The machine prefix is left-padded with '0' to three characters, e.g. "7" becomes "007",
        // to compare with the three-character key.
        var valid = licenseData.Key == XmlHelpers.GetKeyPrefix(machineName).PadLeft(3, '0');
        if (!valid)
            return null;

        var expired = licenseData.ExpiryDate < todayDate;
        return new LicenseDetails(expired, licenseData.ExpiryDate, licenseData.Count, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    /// <summary>
    /// Splits a license name: characters 0–2 are the key, 3–5 give a day count after the base date
    /// in the constructor, and 6–9 give the seat count only when the name is exactly 10 characters
    /// long; names shorter than 6 throw.
    /// </summary>
    private class LicenseData
    {
        private readonly string _codeString;
        private readonly DateOnly _licenseExpirationDate;
        private readonly int? _seatCount;

        public string Key => _codeString;

        public DateOnly ExpiryDate => _licenseExpirationDate;

        public int? Count => _seatCount;

        public LicenseData(string input)
        {
            _codeString = input.Substring(0, 3);
            _licenseExpirationDate = new DateOnly(2000, 1, 1).AddDays(ParseExpirationDate(input.Substring(3, 3)));
            _seatCount = input.Length != 10 ? null : ParseSeatCount(input.Substring(6, 4));
        }

        /// <summary>
        /// Reads three decoded values as base-32 digits, most significant first: values 1, 2, 3
        /// give 1*1024 + 2*32 + 3 = 1091 days.
        /// </summary>
        private static int ParseExpirationDate(string expirationDateString)
        {
            var licenseCode = Base32Decoder.Decode(expirationDateString);
            return licenseCode[0] * 32 * 32 + licenseCode[1] * 32 + licenseCode[2];
        }

        /// <summary>
        /// Same scheme with four digits: values 1, 0, 0, 0 give 1*32768 = 32768 seats.
        /// </summary>
        private static int ParseSeatCount(string seatCountString)
        {
            var licenseCode = Base32Decoder.Decode(seatCountString);
            return licenseCode[0] * 32 * 32 * 32 + licenseCode[1] * 32 * 32 + licenseCode[2] * 32 + licenseCode[3];
        }
    }
}
