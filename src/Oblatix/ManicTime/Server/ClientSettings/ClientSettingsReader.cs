using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// The settings that the server hands to its clients, stored under "ClientSettings".
/// </summary>
public class ClientSettingsReader(IGlobalAppSettingsSnapshot snapshot)
{
    public const string Key = "ClientSettings";

    public GlobalClientSettingsDto? DeserializeGlobal() => snapshot.Get<GlobalClientSettingsDto?>(Key);
}

public static class ClientSettingsExtensions
{
    public static ClientSettingsReader GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot);
}
