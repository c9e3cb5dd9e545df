/*
 * Color picker kinds numbered 0 to 2; an unset field defaults to NoTop.
 */
namespace Lanralin.UI
{
    public enum ColorPickerKind
    {
        NoTop = 0,
        NoFillButton = 1,
        AutoColorButton = 2,
    }
}
