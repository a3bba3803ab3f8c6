/*
 * Values match the Windows service start types, from boot start to disabled.
 */
namespace Windows.Shared.Service
{
    public enum ServiceBootFlag
    {
        Start = 0,
        SystemStart = 1,
        AutoStart = 2,
        DemandStart = 3,
        Disabled = 4,
    }
}
