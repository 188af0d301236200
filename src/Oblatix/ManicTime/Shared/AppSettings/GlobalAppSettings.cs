/*
 * Builds the server's effective settings from the start settings overlaid by stored overrides in
 * settings.json under the data folder, and serves them as one snapshot object that each commit
 * replaces. Writes go through an updater, which holds a one-slot semaphore from creation until
 * disposal. So only one update runs at a time, and an updater that is never disposed blocks every
 * later one. Committing merges the updater's changes into the overrides, rewrites the file,
 * rebuilds the snapshot and pushes it to subscribers.
 */
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings: the settings file it starts with, overlaid by the values that updaters
/// commit, which persist in "settings.json" in the data folder.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
    private const string StoredSettingsFileName = "settings.json";
    /// <summary>
    /// The data folder, and so the location of settings.json, comes only from these values; a
    /// stored DataDir does not move the file.
    /// </summary>
    private readonly JObject _startSettings;
    private readonly JObject _storedSettings;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();
    private GlobalAppSettingsSnapshot _snapshot;

    public GlobalAppSettings(JObject startSettings)
    {
        _startSettings = startSettings;
        _storedSettings = new JObject();
        var storedSettingsPath = StoredSettingsPath;
        if (File.Exists(storedSettingsPath))
        {
            // A missing file leaves the overrides empty; content that is not a JSON object makes
            // JObject.Parse throw.
            _storedSettings = JObject.Parse(File.ReadAllText(storedSettingsPath));
        }
        _snapshot = CreateSnapshot();
    }

    public static GlobalAppSettings Load(string settingsFilePath)
    {
        return new GlobalAppSettings(JObject.Parse(File.ReadAllText(settingsFilePath)));
    }

    private string StoredSettingsPath =>
        Path.Combine(new GlobalAppSettingsSnapshot(_startSettings).DataDir(), StoredSettingsFileName);

    public IGlobalAppSettingsSnapshot GetSnapshot() => _snapshot;

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(object? scope, bool includeDefaults) => _snapshot;

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Updater(this);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterForGlobalScopeAsync(cancellationToken);

    public bool GetValueOrDefault(string key, bool defaultValue) =>
        _snapshot.Get<bool?>(key) ?? defaultValue;

    public Task<Setting> GetAsync(string key, CancellationToken cancellationToken) =>
        Task.FromResult(new Setting(_snapshot.GetToken(key)));

    public async Task SetAsync(string key, object? value, CancellationToken cancellationToken)
    {
        using var updater = await GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set(key, value);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private GlobalAppSettingsSnapshot CreateSnapshot()
    {
        // Overlay works per top-level key: start {"A":{"X":1,"Y":2}} with stored {"A":{"X":3}}
        // gives "A":{"X":3}, so Y is lost. The clones keep the snapshot apart from the mutable
        // overrides.
        var values = (JObject)_startSettings.DeepClone();
        foreach (var property in _storedSettings.Properties())
        {
            values[property.Name] = property.Value.DeepClone();
        }
        return new GlobalAppSettingsSnapshot(values);
    }

    private void Commit(JObject changes)
    {
        foreach (var property in changes.Properties())
        {
            _storedSettings[property.Name] = property.Value.DeepClone();
        }
        var storedSettingsPath = StoredSettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(storedSettingsPath)!);
        // The text goes to a temporary file that is then moved over the target with overwrite, so
        // the old file is replaced whole rather than rewritten in place.
        File.WriteAllText(storedSettingsPath + ".tmp", _storedSettings.ToString(Formatting.Indented));
        File.Move(storedSettingsPath + ".tmp", storedSettingsPath, true);
        _snapshot = CreateSnapshot();
        // Subscribers run synchronously here, while the update lock is still held.
        _changes.OnNext(_snapshot);
    }

    private sealed class Updater(GlobalAppSettings owner) : IGlobalAppSettingsUpdater
    {
        private readonly JObject _changes = new();
        private bool _disposed;

        /// <summary>
        /// An updater sees its own uncommitted writes before the snapshot's values.
        /// </summary>
        public T Get<T>(string key) => _changes.TryGetValue(key, out var token)
            ? token.ToObject<T>()!
            : owner._snapshot.Get<T>(key);

        /// <summary>
        /// null is kept as a JSON null, which overlays the start value and then reads back as
        /// default.
        /// </summary>
        public void Set(string key, object? value) =>
            _changes[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            owner.Commit(_changes);
            _changes.RemoveAll();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Stops a second Release, which would throw SemaphoreFullException on a semaphore
            // whose maximum count is 1.
            if (!_disposed)
            {
                _disposed = true;
                owner._updateLock.Release();
            }
        }
    }
}

/// <summary>
/// A stored setting: ValueJson is the raw text of a string value, or the JSON of any other value,
/// and empty when nothing is stored.
/// </summary>
public class Setting(JToken? value)
{
    public JToken? ValueData { get; } = value;

    /// <summary>
    /// Example: string "abc" gives abc unquoted, number 5 gives 5, an object gives compact JSON,
    /// and a missing or null value gives an empty string.
    /// </summary>
    public string ValueJson => ValueData == null || ValueData.Type == JTokenType.Null
        ? ""
        : ValueData.Type == JTokenType.String ? (string)ValueData! : ValueData.ToString(Formatting.None);

    public T DeserializeValueJson<T>() => JsonConvert.DeserializeObject<T>(ValueJson)!;
}
