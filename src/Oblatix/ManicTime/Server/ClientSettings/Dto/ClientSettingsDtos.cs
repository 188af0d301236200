using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class GlobalClientSettingsDto
{
    public LicensingDto? Licensing { get; set; }
}

public class LicensingDto
{
    public string? License { get; set; }
}

/// <summary>
/// The client deployment settings; values that no property names are kept as they are.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> OtherSettings { get; set; } = new Dictionary<string, JToken>();
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }
}
