/// <summary>
/// Holds a license key as a kind plus a trimmed prefix and suffix, built by Create or Parse and
/// turned back into text by Format. Parse returns null for blank input and a kind-zero key for one
/// fixed constant string. Any other input is split on a separator, and its prefix and suffix are
/// taken from fixed positions. Format joins the parts only for the kind that Create uses.
/// </summary>
internal record LicenseKey(LicenseKeyKind Kind, string Prefix, string Suffix)
{
    /// <summary>
    /// Trimming here covers keys from Create, Parse and the positional constructor alike; a null
    /// part stays null.
    /// </summary>
    public string Prefix { get; } = (Prefix != null) ? Prefix.Trim() : null;

    public string Suffix { get; } = (Suffix != null) ? Suffix.Trim() : null;

    public static LicenseKey Create(string prefix, string suffix)
    {
        return new LicenseKey((LicenseKeyKind)IntConstants.ywt(2), prefix, suffix);
    }

    public string Format()
    {
        // A kind-zero key, such as Empty, formats as a fixed constant instead of its parts, which
        // are null.
        if (((int)this.Kind == 0 ? 0 : 1) == 0)
        {
            return StringConstantTable.ywn(26026);
        }

        if ((int)this.Kind == IntConstants.ywt(2))
        {
            if ((!string.IsNullOrEmpty(this.Prefix) ? 0 : 1) == 0)
            {
                if ((!string.IsNullOrEmpty(this.Suffix) ? 0 : 1) == 0)
                {
                    return this.Prefix + StringConstantTable.ywn(26036) + this.Suffix;
                }
            }
        }

        // Other kinds, or a missing or empty part, give an empty string rather than null.
        return string.Empty;
    }

    public static LicenseKey Parse(string value)
    {
        int isBlank;
        if (string.IsNullOrWhiteSpace(value))
        {
            // The flag is inverted: zero means the input is null, empty or whitespace.
            isBlank = 0;
        }
        else
        {
            isBlank = 1;
        }

        if (isBlank == 0)
        {
            return null;
        }

        int isEmptyKey;
        if (value == StringConstantTable.ywn(25176))
        {
            isEmptyKey = 0;
        }
        else
        {
            isEmptyKey = 1;
        }

        if (isEmptyKey == 0)
        {
            return new LicenseKey((LicenseKeyKind)IntConstants.ywt(0), null, null);
        }

        string[] parts = value.Split(StringConstantTable.ywn(25196), (System.StringSplitOptions)IntConstants.ywt(0));
        // The Split result has no length check before the fixed positions are read.
        return new LicenseKey((LicenseKeyKind)IntConstants.ywt(2), parts[IntConstants.ywt(0)], parts[IntConstants.ywt(2)]);
    }

    /// <summary>
    /// Records compare by value, so a key that Parse builds from the constant string equals Empty.
    /// </summary>
    public static readonly LicenseKey Empty = new LicenseKey((LicenseKeyKind)IntConstants.ywt(0), null, null);
}
