/*
 * A stored annual leave, identified by Id and owned by one user.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId);
