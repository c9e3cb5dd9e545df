/*
 * Single-method callback contract that passes the implementer a file name as a string.
 */
namespace Lanralin
{
    public interface IDailyCopierOwner
    {
        void CoreDailyFileChanged(string fname);
    }
}
