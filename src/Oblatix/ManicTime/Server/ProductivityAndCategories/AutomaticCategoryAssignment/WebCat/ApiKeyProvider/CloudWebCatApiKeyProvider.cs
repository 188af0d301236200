/*
 * Serves the WebCat API key from the app setting automaticCategoryAssignment.apiKey. A settings
 * change only marks the cached key stale, and the next GetApiKeyAsync rereads the snapshot, logs
 * if the value differs, and caches it. Both paths lock _syncRoot, so a change cannot be lost
 * between reading the setting and clearing the flag.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
	private readonly GlobalAppSettings _appSettings;
	private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
	private readonly IDisposable _appSettingsSubscription;
	private string? _apiKey;

	private readonly object _syncRoot = new();
	/// <summary>
	/// Starts true so that the first call reads the setting.
	/// </summary>
	private bool _refreshApiKey = true;


	public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
	{
		_appSettings = appSettings;
		_logger = logger;
		_appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
	}


	public Task<string?> GetApiKeyAsync()
	{
		lock (_syncRoot)
		{
			if (_refreshApiKey)
			{
				var newApiKey = _appSettings.GetSnapshot().Get<string?>("automaticCategoryAssignment.apiKey");

				if (newApiKey != _apiKey)
				{
					// Because _apiKey starts null, the first call logs unless the setting is null.
					_logger.LogInformation(string.IsNullOrEmpty(newApiKey) ? "WebCat API key is not set" : "WebCat API key has been set");
				}

				_apiKey = newApiKey;
				_refreshApiKey = false;
			}

			return Task.FromResult(_apiKey);
		}
	}


	public void Dispose()
	{
		_appSettingsSubscription.Dispose();
	}


	private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
	{
		lock (_syncRoot)
		{
			_refreshApiKey = true;
		}
	}
}
