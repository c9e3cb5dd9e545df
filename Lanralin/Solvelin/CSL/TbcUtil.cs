/*
 * Holds one mutable public static count, MAX_BURSA_REC_VALS, set to 22.
 */
namespace Solvelin.CSL
{
    using Lanralin;

    public class TbcUtil
    {
        public TbcUtil
        ()
        {
        }

        public static int
        MAX_BURSA_REC_VALS = 22;

    }///class
}///namespace
