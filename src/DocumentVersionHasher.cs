/*
 * Builds and caches a key string from ManicTime document metadata. It takes the earliest
 * UpdatedUtcTime, reduces it to its UTC calendar day, and signs that day number with HMAC-SHA256
 * keyed by the secret read at construction. The first call does the work, and every later call
 * returns the stored result, including null.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal class DocumentVersionHasher
{
	private readonly DocumentDatabase _db;

	private string? _value;
	/// <summary>
	/// This flag separates "not computed yet" from "computed as null", so an empty metadata set is
	/// also cached.
	/// </summary>
	private bool _valueExists;

	private readonly string _secret;

	public DocumentVersionHasher(DocumentDatabase db)
	{
		_db = db;
		_secret = GetSecret();
	}

	private static string GetSecret()
	{
		return "HMAC_SECRET_PLACEHOLDER";
	}

	public async Task<string?> ComputeVersionAsync()
	{
		if (_valueExists)
		{
			return _value;
		}

		var metadatas = await _db.GetMetadataAsync("ManicTime", DocumentQuery.All).ToArrayAsync().ConfigureAwait(false);
		// The earliest update time counts; an empty metadata set gives null.
		var firstModified = metadatas.MinBy(md => md.UpdatedUtcTime);

		if (firstModified == null)
		{
			_value = null;
		}
		else
		{
			var day = DateOnly.FromDateTime(firstModified.UpdatedUtcTime);
			// DayNumber is a day count, so all update times on one day give the same four bytes,
			// in the machine's byte order.
			var content = BitConverter.GetBytes(day.DayNumber);
			_value = GetApiKeyFromBytes(content);
		}

		_valueExists = true;
		return _value;
	}

	private string GetApiKeyFromBytes(byte[] content)
	{
		using var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_secret));
		var hash = hmacsha256.ComputeHash(content);
		// The result is Base64(day bytes) + "_" + Base64(32-byte hash), so the signed input
		// travels with its signature.
		return Convert.ToBase64String(content) + "_" + Convert.ToBase64String(hash);
	}
}
