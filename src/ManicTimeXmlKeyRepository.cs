/*
 * Stores data protection key XML elements as separate .xml files in a "DataProtectionKeys" folder
 * under the app's data directory. StoreElement writes one file per friendly name and creates the
 * folder on first use. GetAllElements reads every top-level .xml file in that folder and leaves
 * out any it cannot load. Both methods get the folder path from DataProtectionKeysDir on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System.Xml;
using System.Xml.Linq;

internal class ManicTimeXmlKeyRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appsettings;
    private readonly ILogger _logger;

    public ManicTimeXmlKeyRepository(IGlobalAppSettingsSnapshot appsettings,
        ILoggerFactory loggerFactory)
    {
        _appsettings = appsettings;
        // Log entries are written under the ManicTimeAuthenticationModule category, not under this
        // repository's type.
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dir = DataProtectionKeysDir();
        // A missing folder means no key has been stored yet, so the result is empty rather than an
        // error.
        if (!dir.Exists)
        {
            return Array.Empty<XElement>();
        }

        // ReSharper disable once ConvertClosureToMethodGroup
        return dir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
            .Select((x) => TryReadXElement(x.FullName))
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // The friendly name may contain only ASCII letters, digits and hyphens. It therefore
        // cannot hold dots or path separators, and the file stays inside the keys folder:
        // "key-1a2b" is accepted, while "../x" or an empty name throws.
        if (string.IsNullOrEmpty(friendlyName) ||
            !friendlyName.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                                   c == '-'))
        {
            // ReSharper disable once LocalizableElement
            throw new InvalidOperationException($"The friendly name '{friendlyName}' is not valid.");
        }

        var dir = DataProtectionKeysDir();

        if (!dir.Exists)
        {
            dir.Create();
        }

        var fileName = Path.Combine(dir.FullName, friendlyName + ".xml");
        // Storing the same friendly name again overwrites the existing file.
        File.WriteAllBytes(fileName, element.Serialize());
        _logger.LogInformation("Saved " + friendlyName + " into " + fileName);
    }

    /// <summary>
    /// A file that fails to parse is deleted, so it is also skipped on later reads; one that fails
    /// to read is only skipped this time. The null result is filtered out by GetAllElements.
    /// </summary>
    private XElement? TryReadXElement(string fileName)
    {
        XElement? result;
        try
        {
            result = File.ReadAllBytes(fileName).DeserializeXElement();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to load DataProtection XElement from {Path}", fileName);
            if (ex is XmlException)
            {
                File.Delete(fileName);
            }

            result = null;          
        }

        return result;
    }

    private DirectoryInfo DataProtectionKeysDir() =>
        new DirectoryInfo(Path.Combine(_appsettings.DataDir(), "DataProtectionKeys"));
}
