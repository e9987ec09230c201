/// <summary>
/// A null MaximumNumberOfUsers sets no number; callers then apply their own limit.
/// </summary>
internal record LicenseRestrictions(int? MaximumNumberOfUsers);
