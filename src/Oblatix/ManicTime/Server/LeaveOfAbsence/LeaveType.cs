/*
 * A leave type record; LeaveTypeDatabase stores these in its LeaveTypes table.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record LeaveType(int Id, string Name);
