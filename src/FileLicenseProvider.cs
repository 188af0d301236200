/*
 * Finds, checks, stores and deletes license keys kept as one-line files on disk, on top of the
 * framework's LicenseProvider. A static CacheSettings session, set by Initialize or the
 * CurrentSession setter, is shared by every instance and read by signing, key setup and logging.
 * Load methods validate a key through ValidateKey and, when that yields a license, write the key
 * to a .lic file; the file-based Get methods read a file's first line and validate it. File I/O
 * failures are logged and swallowed only when XmlHelpers.HandleErrors is set; otherwise they
 * propagate.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class FileLicenseProvider : LicenseProvider
{
    private readonly ILogger _fileLogger;

    private const string _charLetters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Key for the DES transforms in EncryptToString and DecryptToBytes, and for PopulateKeys,
    /// which pairs it with its own IV instead of _ivbits.
    /// </summary>
    private static readonly byte[] _keybits = { 0, 0, 0, 0, 0, 0, 0, 0 };

    /// <summary>
    /// IV used only by EncryptToString and DecryptToBytes, so both sides of a round trip share it.
    /// </summary>
    private static readonly byte[] _ivbits = { 0, 0, 0, 0, 0, 0, 0, 0 };

    /// <summary>
    /// Static, so one session is shared by all instances; Initialize replaces it with a new object
    /// rather than changing the old one.
    /// </summary>
    private static CacheSettings _currentSession;

    public FileLicenseProvider(ILoggerFactory loggerFactory)
    {
        _fileLogger = loggerFactory.CreateLogger(nameof(FileLicenseProvider));
    }

    /// <summary>
    /// The new settings are loaded fully before being assigned, so if Load throws the previous
    /// session stays in place.
    /// </summary>
    public static void Initialize(string code)
    {
        var settings = new CacheSettings();
        settings.Load(code);
        _currentSession = settings;
    }

    public static CacheSettings CurrentSession
    {
        get { return _currentSession; }
        set { _currentSession = value; }
    }

    /// <summary>
    /// Rejects null settings or a null Description2 and treats null data as empty, then signs the
    /// UTF-8 bytes of data with key bytes derived from Description2 and Level2; length is passed to
    /// Sign unchanged.
    /// </summary>
    public virtual string ComputeSignature(CacheSettings settings, string data, int length)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        if (settings.Description2 == null)
            throw new InvalidOperationException("The license settings have no description.");
        if (data == null)
            data = "";

        byte[] keyBytes = GetKeyBytes(settings.Description2, settings.Level2);
        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
        return Sign(settings, keyBytes, dataBytes, length);
    }

    /// <summary>
    /// Validates in Designtime mode with the flag set to true and returns only the key ValidateKey
    /// writes back through its ref argument, ignoring the returned license; null if ValidateKey
    /// leaves it unset.
    /// </summary>
    public virtual string ResolveKey(string key)
    {
        string resolvedKey = null;
        ValidateKey(key, LicenseUsageMode.Designtime, true, ref resolvedKey);
        return resolvedKey;
    }

    public virtual void StoreLicense(Type licensedType, LicenseInfo2 license)
    {
        if (license == null)
            throw new ArgumentNullException(nameof(license));

        // The target is the licensed type's .lic file under the directory for the current context,
        // the same path DeleteLicense(Type) removes.
        string path = GetLicenseFileNameFor(LicenseManager.CurrentContext, licensedType);
        WriteLicenseFile(path, license.LicenseKey);
    }

    /// <summary>
    /// Only keys that validate are written; an invalid key returns null and leaves any existing
    /// file untouched.
    /// </summary>
    public virtual LicenseInfo2 LoadLicense(Type licensedType, string licenseKey)
    {
        LicenseInfo2 license = ReadLicense(licenseKey);
        if (license != null)
            StoreLicense(licensedType, license);
        return license;
    }

    public virtual void StoreLicense(string fileName, LicenseInfo2 license)
    {
        if (license == null)
            throw new ArgumentNullException(nameof(license));

        // Unlike the Type overload, the caller's file name is joined directly onto the context's
        // license directory, so it picks the name and extension.
        string directoryPath = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directoryPath, fileName);
        WriteLicenseFile(path, license.LicenseKey);
    }

    public virtual LicenseInfo2 LoadLicense(string fileName, string licenseKey)
    {
        LicenseInfo2 license = ReadLicense(licenseKey);
        if (license != null)
            StoreLicense(fileName, license);
        return license;
    }

    public virtual void DeleteLicense(Type licensedType)
    {
        string path = GetLicenseFileNameFor(LicenseManager.CurrentContext, licensedType);
        XmlHelpers.DeleteFile(path);
    }

    public virtual void DeleteLicense(string fileName)
    {
        string directoryPath = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directoryPath, fileName);
        XmlHelpers.DeleteFile(path);
    }

    public LicenseInfo2 ReadLicense(string licenseKey)
    {
        string resolvedKey = null;
        // Uses the current context's usage mode and discards the resolved key.
        return ValidateKey(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref resolvedKey);
    }

    public LicenseInfo2 ActivateLicense(string code, string licenseKey)
    {
        // Replaces the shared session before validating, so later calls on every instance see the
        // new settings even when the key fails.
        Initialize(code);
        return ReadLicense(licenseKey);
    }

    public virtual LicenseInfo2 GetLicense(string fileName)
    {
        string directoryPath = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directoryPath, fileName);
        string licenseKey = ReadLicenseFile(path);
        return ReadLicense(licenseKey);
    }

    public LicenseInfo2 ActivateFromFile(string code, string fileName)
    {
        Initialize(code);
        return GetLicense(fileName);
    }

    /// <summary>
    /// At runtime the key saved in the context is tried first, and any exception from that is
    /// swallowed so the file fallback still runs; in design mode, or if that gives nothing, the
    /// type's .lic file is read and validated. It throws only when both fail and allowExceptions is
    /// true; otherwise it returns null.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type licensedType, object instance, bool allowExceptions)
    {
        LicenseInfo2 license = null;
        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string savedLicenseKey = context.GetSavedLicenseKey(licensedType, null);
                license = ValidateKey(savedLicenseKey, context, licensedType);
            }
            catch
            {
            }
        }
        if (license == null)
        {
            string text = ReadLicenseFile(GetLicenseFileNameFor(context, licensedType));
            license = ValidateKey(text, context, licensedType);
        }
        if (license == null && allowExceptions)
        {
            throw new LicenseException(licensedType, instance, "A valid license could not be granted.");
        }
        return license;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseInfo2 GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        // A null assembly returns null without reading a saved key.
        if (assembly == null)
        {
            return null;
        }
        string key = XmlHelpers.GetSavedLicenseKey(assembly, type);
        return ValidateKey(key, context, type);
    }

    /// <summary>
    /// Encrypts with DES under the static key and IV, using the library's default mode and padding,
    /// then turns the cipher bytes into text in the given mode.
    /// </summary>
    protected internal virtual string EncryptToString(byte[] bytes, CacheMode mode)
    {
        byte[] encrypted;
        using (DES des = DES.Create())
        {
            des.IV = _ivbits;
            des.Key = _keybits;
            encrypted = des.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
        }
        return XmlHelpers.EncodeBytes(encrypted, mode);
    }

    /// <summary>
    /// Inverse of EncryptToString: the same mode must be passed, or decoding or the padding check
    /// in TransformFinalBlock fails.
    /// </summary>
    protected internal virtual byte[] DecryptToBytes(string text, CacheMode mode)
    {
        byte[] data = XmlHelpers.DecodeString(text, mode);
        using (DES des = DES.Create())
        {
            des.IV = _ivbits;
            des.Key = _keybits;
            return des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Copies a 7-byte array into a new array of GetByteLength(8) bytes with the tail left zero;
    /// any other length returns the same array unchanged.
    /// </summary>
    private static byte[] ZeroPad(byte[] a)
    {
        if (a.Length == 7)
        {
            byte[] array = new byte[XmlHelpers.GetByteLength(8)];
            Array.Copy(a, 0, array, 0, a.Length);
            return array;
        }
        return a;
    }

    /// <summary>
    /// Encrypts the derived key bytes with DES under the static key and an IV built from their
    /// first 7 bytes, keeps the first Level2 bytes of the cipher text, and stores both the key
    /// bytes and those bytes, protected with KeyProvider2, in Key2 and Iv2, changing the settings
    /// passed in.
    /// </summary>
    internal static void PopulateKeys(CacheSettings settings)
    {
        byte[] keyBytes = ZeroPad(GetKeyBytes(settings.Description2, settings.Level2));
        using (DES des = DES.Create())
        {
            byte[] iv = new byte[XmlHelpers.GetByteLength(8)];
            // Copying 7 bytes needs keyBytes to hold at least 7; a shorter key makes Array.Copy
            // throw.
            Array.Copy(keyBytes, 0, iv, 0, 7);
            des.IV = iv;
            des.Key = _keybits;
            byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);

            byte[] keyPadded = new byte[XmlHelpers.GetByteLength(settings.Level2)];
            // Level2 must not exceed the cipher text length, or Array.Copy throws.
            Array.Copy(encrypted, 0, keyPadded, 0, settings.Level2);
            keyPadded = ZeroPad(keyPadded);

            settings.Key2 = XmlHelpers.Protect(settings.KeyProvider2, keyBytes);
            settings.Iv2 = XmlHelpers.Protect(settings.KeyProvider2, keyPadded);
        }
    }

    /// <summary>
    /// Returns only the first line of the file, or null when the file is missing or empty or a read
    /// error is handled.
    /// </summary>
    protected virtual string ReadLicenseFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // FileShare.Read lets other readers open the file at the same time.
                Stream underlyingStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader streamReader = new StreamReader(underlyingStream);

                string result = streamReader.ReadLine();
                streamReader.Close();
                return result;
            }
        }
        catch (Exception exception)
        {
            if (!XmlHelpers.HandleErrors)
            {
                throw;
            }

            // The exception message fills {0} and the path {1}.
            var message = string.Format(CultureInfo.InvariantCulture, LicenseMessages.ReadFailedFormat, exception.Message, path);
            LogMessage(LicenseMessages.ReadFailedTitle, message);
        }

        return null;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the file with the key plus a newline, so
    /// ReadLicenseFile gets it back as the first line.
    /// </summary>
    protected virtual void WriteLicenseFile(string a, string b)
    {
        try
        {
            string directoryName = Path.GetDirectoryName(a);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            Stream underlyingStream = new FileStream(a, FileMode.Create, FileAccess.Write, FileShare.None);
            using (StreamWriter streamWriter = new StreamWriter(underlyingStream))
            {
                streamWriter.WriteLine(b);
            }
        }
        catch (Exception exception)
        {
            if (!XmlHelpers.HandleErrors)
            {
                throw;
            }

            string message = string.Format(CultureInfo.InvariantCulture, LicenseMessages.WriteFailedFormat, exception.Message, a);
            this.LogMessage(LicenseMessages.WriteFailedTitle, message);
        }
    }

    protected virtual string GetLicenseDirectory(LicenseContext context, Type licensedType)
    {
        return XmlHelpers.GetLicenseDirectory(context, licensedType);
    }

    protected virtual string GetLicenseFileNameFor(LicenseContext context, Type licensedType)
    {
        string directoryPath = GetLicenseDirectory(context, licensedType);
        // Joins with a literal backslash; a null licensedType throws here when FullName is read.
        return string.Format(CultureInfo.InvariantCulture, "{0}\\{1}.lic", directoryPath, licensedType.FullName);
    }

    protected virtual void LogMessage(string messageName, string message)
    {
        // messageName is used as a format string whose {0} is the session title, or
        // DefaultLogTitle when no session is set.
        string title = _currentSession != null ? _currentSession.Title2 : LicenseMessages.DefaultLogTitle;
        XmlHelpers.WriteLog(string.Format(messageName, title), message);
    }
}
