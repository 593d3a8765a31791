/*
 * A stored leave; UserId lets LeaveService delete all of one user's.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId);
