/// <summary>
/// Terms for a key: active flag, optional expiry date, optional seat count, plan name.
/// </summary>
internal record LicenseTerms(bool IsActive, System.Nullable<System.DateOnly> ExpiryDate, System.Nullable<int> SeatCount, string PlanName);
