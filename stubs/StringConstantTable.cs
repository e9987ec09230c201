/// <summary>
/// Stand-in. The real StringConstantTable holds the program's own strings and is not part of this
/// source, so every lookup answers the type's default, null. Nothing is decoded or filled in here.
/// </summary>
internal static class StringConstantTable
{
    public static string? Get(int id) => null;

    public static string? ywn(int id) => null;
}
