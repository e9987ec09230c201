/*
 * A named role with its member user ids and its operations.
 */
namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public record ServerRole(int Id, string Name, int[] UserIds, Operation[] Operations);
