/// <summary>
/// How encrypted licence bytes are written as text; Hex is the default.
/// </summary>
internal enum EncodingKind
{
    Hex,
    Base32
}
