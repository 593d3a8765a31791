namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Its users are authorized for its operations.
/// </summary>
public record ServerRole(int Id, string Name, Operation[] Operations, int[] UserIds);
