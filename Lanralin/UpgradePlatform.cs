/*
 * Platform choices where All is 0, so an unset value selects All.
 */
namespace Lanralin
{
    public enum UpgradePlatform
    {
        All = 0,
        Bit64 = 1,
        Bit32 = 2,
    }
}
