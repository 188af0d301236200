using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    T Get<T>(string key);
    string DataDir();
    string LogsDir();
    DateOnly? MinActivityDate();
    string AuthenticationType();
    bool MultitenancyEnabled();
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T Get<T>(string key);
    void Set(string key, object? value);
    Task CommitAsync(CancellationToken cancellationToken);
}

internal class GlobalAppSettingsSnapshot(JObject values) : IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// A key names a top-level setting, or else a path into nested ones ("A.B"). "CurrentDate" is
    /// always today's date by the clock; no stored value can move it.
    /// </summary>
    public JToken? GetToken(string key) => key == "CurrentDate"
        ? new JValue(DateTime.Today.ToString("yyyy-MM-dd"))
        : values.TryGetValue(key, out var value) ? value : values.SelectToken(key);

    public T Get<T>(string key)
    {
        var token = GetToken(key);
        return token == null || token.Type == JTokenType.Null ? default! : token.ToObject<T>()!;
    }

    public string DataDir() => Path.GetFullPath(Get<string?>("DataDir") ?? "data");

    public string LogsDir() => Path.GetFullPath(Get<string?>("LogsDir") ?? "logs");

    public DateOnly? MinActivityDate() => Get<DateOnly?>("MinActivityDate");

    public string AuthenticationType() => Get<string?>("AuthenticationType") ?? "";

    public bool MultitenancyEnabled() => Get<bool>("Multitenancy.Enabled");
}
