/*
 * Each operation is its own bit, from 1 through 256, so combined values stay distinguishable.
 */
namespace Oblatix.ManicTime.Shared.Users;

[Flags]
public enum ServerUserOperation
{
    EditGeneral = 1,
    EditEmail = 1 << 1,
    EditAuthentication = 1 << 2,
    EditSettings = 1 << 3,
    EditTimelines = 1 << 4,
    EditExceptions = 1 << 5,
    Deactivate = 1 << 6,
    Activate = 1 << 7,
    Delete = 1 << 8,
}
