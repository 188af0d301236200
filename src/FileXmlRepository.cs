using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.GenericExtensions;

using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

/// <summary>
/// Stores data-protection key elements as compressed files named "&lt;friendlyName&gt;.xml" under
/// the data folder's data-protection path.
/// </summary>
class FileXmlRepository:IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot appSettingsSnapshot;
    private readonly ILogger logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot appSettingsSnapshot, ILoggerFactory loggerFactory)
    {
        this.appSettingsSnapshot=appSettingsSnapshot;
        this.logger=loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }


    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dataProtectionDir=this.GetDirectoryInfo();

        // No folder yet means no keys; an empty result is returned rather than creating the folder
        // on read.
        if(!dataProtectionDir.Exists)
            return Array.Empty<XElement>();


        return
            dataProtectionDir
              .EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
              .Select(this.TryDeserialize)
              .Where(x => x != null).Cast<XElement>()
              .ToArray();
    }

    private XElement? TryDeserialize(FileSystemInfo fi)
    {
        return this.TryDeserialize(fi.FullName);
    }

    private XElement? TryDeserialize(string filePath)
    {
        try
        {
            return XmlByteSerializer.Decompress(File.ReadAllBytes(filePath));
        }
        catch(Exception ex)
        {
            this.logger.LogError(ex, "Exception deserializing data protection xml file '{FilePath}'", filePath);

            // A file that cannot be decrypted, decompressed or parsed is deleted after logging, so it
            // is not retried on the next read; one that cannot be read now (locked, say) is kept.
            if(ex is CryptographicException or InvalidDataException or XmlException)
                File.Delete(filePath);
        }


        return null;
    }

    public void StoreElement(XElement? element, string friendlyName)
    {
        if(element==null)
            throw new ArgumentNullException(nameof(element));


        // Only ASCII letters, digits and '-' may form the name (the key manager's names are
        // "key-<guid>"); an empty name, or one with any other character, is rejected before any
        // file is touched.
        if(String.IsNullOrEmpty(friendlyName)||!friendlyName.All(x=>x.Between('0', '9')||x.Between('a', 'z')||x.Between('A', 'Z')||x=='-'))
            throw new InvalidOperationException($"Provided friendlyName '{friendlyName}' is not valid.");


        var dataProtectionDir=this.GetDirectoryInfo();

        // The folder is created on the first write, since reads never create it.
        if(!dataProtectionDir.Exists)
            dataProtectionDir.Create();


        var fileName=Path.Combine(dataProtectionDir.FullName, friendlyName+".xml");

        this.logger.LogInformation("Storing data protection key: {FriendlyName} ({FullName})", friendlyName, fileName);

        // A key stored under an existing name overwrites that file.
        File.WriteAllBytes(fileName, XmlByteSerializer.Compress(element));
    }

    private DirectoryInfo GetDirectoryInfo()
    {
        return new DirectoryInfo(Path.Combine(this.appSettingsSnapshot.DataDir(), DataProtectionSettings.Path));
    }
}
