/// <summary>
/// Obsahuje všechny identifikační informace pro držitele licence
/// </summary>
internal record LicenseKey(LicenseType LicenseType, string? CustomerName, string? CustomerEmail)
{
    #region Instance members

    /// <summary>
    /// Obsahuje první identifikátor
    /// </summary>
    public string? CustomerName { get; } = CustomerName?.Trim();

    /// <summary>
    /// Obsahuje druhý identifikátor
    /// </summary>
    public string? CustomerEmail { get; } = CustomerEmail?.Trim();

    /// <summary>
    /// Vrací zobrazitelný název držitele licence
    /// </summary>
    public string GetDisplayName()
    {
        // A key with no license type never shows customer data, even if name or e-mail were set.
        if (this.LicenseType == LicenseType.None)
            return "None";

        // Both name and e-mail must be non-empty after trimming; a machine key missing either
        // falls through to an empty display name.
        if (this.LicenseType == LicenseType.Machine
            && !string.IsNullOrEmpty(this.CustomerName)
            && !string.IsNullOrEmpty(this.CustomerEmail))
            return this.CustomerName + " - " + this.CustomerEmail;

        // An empty string, not null, so callers can concatenate or display it directly.
        return string.Empty;
    }

    #endregion

    #region Static members

    /// <summary>
    /// Neobsahuje žádné informace pro identifikaci držitele licence (používá se u nevalidních licencí)
    /// </summary>
    public static readonly LicenseKey Empty = new(LicenseType.None, null, null);

    /// <summary>
    /// Vytvoří klíč ze jména a e-mailu zákazníka
    /// </summary>
    public static LicenseKey Create(string customerName, string customerEmail)
        => new(LicenseType.Machine, customerName, customerEmail);

    /// <summary>
    /// Vytvoří Identifier z klíče
    /// </summary>
    public static LicenseKey? Parse(string? serializedValue)
    {
        // Null, empty or whitespace-only input means no stored license, returned as null rather
        // than Empty.
        if (string.IsNullOrWhiteSpace(serializedValue))
            return null;

        // Empty?
        if (serializedValue == Empty.ToString())
            return Empty;

        // Nasypu to do pole
        var items = serializedValue.Split('|', StringSplitOptions.None);

        // The value is split on '|' with empty entries kept, so "name|" yields an empty e-mail;
        // input with no separator makes items[1] throw.
        return new LicenseKey(LicenseType.Machine, items[0], items[1]);
    }

    #endregion
}
