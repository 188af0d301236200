using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// One user's own work time; the work-time values themselves are kept as they are stored.
/// </summary>
public class CustomWorkTimeSettings
{
    public int UserId { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> WorkTime { get; set; } = new Dictionary<string, JToken>();
}
