/// <summary>
/// Trial is kind zero, the empty key. Partial is a key made of a licence name and a licence code.
/// </summary>
internal enum LicenseKeyKind
{
    Trial = 0,
    Partial
}
