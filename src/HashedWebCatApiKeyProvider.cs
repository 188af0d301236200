/*
 * Picks a WebCat API key from the license. A missing or expired license gives null, and any
 * license type other than None gives a digest of the license key. Type None falls back to
 * DocumentVersionHasher's cached day-based value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
	private readonly LicenseService _licenseService;
	private readonly DocumentVersionHasher _documentVersionHasher;
	private readonly HashAlgorithm _hashAlgorithm = MD5.Create();


	public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
	{
		_licenseService = serviceProvider.GetRequiredService<LicenseService>();
		_documentVersionHasher = serviceProvider.GetRequiredService<DocumentVersionHasher>();
	}


	public async Task<string?> GetApiKeyAsync()
	{
		var license = _licenseService.GetLicense();

		if (license == null || license.Status.IsExpired)
		{
			return null;
		}

		if (license.Details.Type != LicenseType.None)
		{
			// MD5 digests are 16 bytes, so every license key maps to a fixed 24-character Base64
			// string.
			return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(license.Details.Key)));
		}

		return await _documentVersionHasher.ComputeVersionAsync();
	}
}
