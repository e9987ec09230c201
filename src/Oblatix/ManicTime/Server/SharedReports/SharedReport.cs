namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// Record equality compares TagCombinations by array reference, not by contents.
/// </summary>
public record SharedReport(int Id, string? Hash, string? Name, string[]? TagCombinations, int BillableFilterType);
