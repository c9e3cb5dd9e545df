/*
 * Numbers consecutive rows from OS = 0, so Soltavel is 7.
 */
namespace AceCheck
{
    public enum Rows
    {
        OS = 0, Mem, Processor, DotNet, Screens, Internet, Admin, Soltavel
    }
}
