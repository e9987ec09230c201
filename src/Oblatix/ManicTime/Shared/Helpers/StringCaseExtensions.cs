namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// Changes only the first character, so ToPascalCase undoes ToCamelCase: "RelatedActivityId" and
/// "relatedActivityId" turn into each other.
/// </summary>
public static class StringCaseExtensions
{
    public static string ToCamelCase(this string value)
    {
        return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }

    public static string ToPascalCase(this string value)
    {
        return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
