/*
 * Converts between legacy entity text data and field key/value pairs. The text data is an XML
 * document with one child element per field. GetValuesFromTextData reads the XML into camel-cased
 * pairs. The two public builders both call GetTextData. It merges the extra values with the
 * optional related activity id and notes, Pascal-cases the keys, and wraps them in a root element
 * named from the schema's prefix and the entity type.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Only these four schemas produce text data; any other schema name makes GetTextData return
    /// null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };

    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        // A leading byte-order mark character is stripped before the text is parsed.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData[1..];
        }

        // Null or empty text yields no pairs, while malformed XML throws from XDocument.Parse.
        var textXml = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (textXml == null)
        {
            yield break;
        }

        foreach (var element in textXml.Elements())
        {
            // Self-closing elements are skipped, so <Notes/> yields no pair, while <Notes></Notes>
            // yields an empty string.
            if (element.IsEmpty)
            {
                continue;
            }

            if (element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            object value;
            // RelatedActivityId becomes an int only when it parses; for example, 42 gives the int
            // 42, while "abc" stays a string like every other field.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var intValue))
            {
                value = intValue;
            }
            else
            {
                value = element.Value;
            }

            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(
        string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        // With no extra values, text data is built only if a related activity id or notes are
        // given.
        if (other == null || !other.Any())
        {
            if (relatedActivityId == null && activityNotes == null)
            {
                return null;
            }
        }

        // Unknown schemas return null here, so GetTextDataRootName's throw is not reached from
        // this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        var data = other != null && other.Any()
            ? other.AsEnumerable()
            : Enumerable.Empty<KeyValuePair<string, object>>();

        if (relatedActivityId != null)
        {
            data = data.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
        }

        if (activityNotes != null)
        {
            data = data.Append(new KeyValuePair<string, object>("Notes", activityNotes));
        }

        // Keys become element names through ToPascalCase, and each value becomes the element
        // content.
        var elements = data.Select(a => new XElement(a.Key.ToPascalCase(), a.Value)).ToArray();

        if (!elements.Any())
        {
            return null;
        }

        var root = GetTextDataRootName(schemaName, entityTypeName);

        // DisableFormatting writes the XML on one line, with no indentation.
        return new XElement(root, elements).ToString(SaveOptions.DisableFormatting);
    }
    
    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var rootPrefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (rootPrefix == null)
        {
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
        }
        // For example, schema prefix "Application" with entity type "Activity" gives the root
        // "ApplicationActivityTextData".
        return rootPrefix + entityTypeName + "TextData";
    }
}
