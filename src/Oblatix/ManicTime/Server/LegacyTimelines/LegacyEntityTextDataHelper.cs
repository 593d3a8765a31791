/*
 * Converts between legacy timeline text data and key/value pairs; the text data is an XML fragment
 * with one child element per field. GetValuesFromTextData reads the child elements into
 * camel-cased keys. It skips empty elements and IsOvernightActivity, and it turns
 * RelatedActivityId into an int when it parses. The GetTextDataFrom methods go the other way
 * through GetTextData. GetTextData builds a root element named from a schema prefix plus the
 * entity type, with Pascal-cased children. The prefix table decides which schema names are
 * supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

#nullable enable

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // A leading byte-order mark is removed so that parsing starts at the XML itself.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData.Substring(1);
        }

        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // IsEmpty is true only for self-closing elements such as <Notes/>; <Notes></Notes> is
            // not skipped and yields an empty string.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            object? value;
            // A RelatedActivityId that fails to parse, such as "abc", falls through and is
            // returned as a string.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId))
            {
                value = relatedActivityId;
            }
            else
            {
                value = element.Value;
            }

            yield return new KeyValuePair<string, object?>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        System.Dynamic.ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(
        string schemaName,
        string entityTypeName,
        System.Dynamic.ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? notes,
        System.Dynamic.ExpandoObject? other)
    {
        // With no other values, null is returned here only when both relatedActivityId and notes
        // are also null; otherwise building continues.
        if (other == null || !other.Any())
        {
            if (relatedActivityId == null && notes == null)
            {
                return null;
            }
        }

        // An unknown schema returns null here, so the exception in GetTextDataRootName is not
        // reached from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        // Append builds the sequence lazily, so RelatedActivityId and Notes come after all entries
        // of other.
        IEnumerable<KeyValuePair<string, object?>> additionalXmlData = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        if (relatedActivityId != null)
        {
            additionalXmlData = additionalXmlData.Append(new KeyValuePair<string, object?>("RelatedActivityId", relatedActivityId.Value));
        }

        if (notes != null)
        {
            additionalXmlData = additionalXmlData.Append(new KeyValuePair<string, object?>("Notes", notes));
        }
        
        // ToArray enumerates once for both the check and the constructor. A null value becomes an
        // empty element, which GetValuesFromTextData skips when reading it back.
        XElement[] xmlChildren = additionalXmlData.Select(kvp => new XElement(kvp.Key.ToPascalCase(), kvp.Value)).ToArray();
        if (!xmlChildren.Any())
        {
            return null;
        }
        
        // Example: the prefix "Tag" with the entity type "Group" gives the root TagGroupTextData,
        // written on one line.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), xmlChildren).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }
        
        // The concatenated string is converted implicitly to an XName, so the result must be a
        // valid XML name.
        return prefix + entityTypeName + "TextData";
    }

    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" },
    };
}
