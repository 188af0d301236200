/// <summary>
/// Obsahuje podrobnosti licence
/// </summary>
internal record LicenseDetails(bool IsEnabled, DateOnly? ExpiryDate, int? SeatCount, string? ProductName);
