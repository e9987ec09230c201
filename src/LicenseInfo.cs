internal record LicenseInfo(LicenseKey LicenseType, LicenseTerms LicenseCheckInfo)
{
    /// <summary>
    /// The value for a kind-zero (trial) key. It grants one seat, no more than having no licence.
    /// </summary>
    public static readonly LicenseInfo rqv = new(LicenseKey.Empty, new LicenseTerms(false, null, 1, null!));

    public LicenseRestrictions Restrictions => new(LicenseCheckInfo.SeatCount);
}
