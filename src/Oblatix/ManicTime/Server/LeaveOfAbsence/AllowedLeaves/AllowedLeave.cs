namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The days of annual leave a user is allowed in a year.
/// </summary>
public record AllowedLeave(int Id, int OwnerId, int Year, decimal Days);
