namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A leave of one user, of one leave type, from <paramref name="From"/> to <paramref name="To"/> inclusive.
/// </summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To);
