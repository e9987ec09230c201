/// <summary>
/// Stand-in. The real IntConstants holds the program's own numbers and is not part of this source,
/// so every lookup answers the type's default, 0. Nothing is decoded or filled in here.
/// </summary>
internal static class IntConstants
{
    public static int Get(int id) => 0;

    public static int ywt(int id) => 0;
}
