/// <summary>
/// Immutable License that stores a key, a seat quantity and a name, all set once in the
/// constructor; Dispose releases nothing.
/// </summary>
internal class LicenseInfo2 : System.ComponentModel.License
{
    public LicenseInfo2(string licenseKey, int quantity, string licenseName)
    {
        LicenseKey = licenseKey;
        Quantity = quantity;
        LicenseName = licenseName;
    }

    public override string LicenseKey { get; }

    public string LicenseName { get; }
    public int Quantity { get; }

    public override void Dispose()
    {
    }
}
