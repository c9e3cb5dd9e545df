/*
 * Transaction kinds stored in a 16-bit short, numbered 0 to 19 with no gaps.
 */
namespace Solvelin.CSL
{
    public enum TbcTransKind : short
    {
        CBT_NONE = 0,
        CBT_TSEQ_START = 1,
        CBT_TSEQ = 2,
        CBT_TSEQ_END = 3,
        CBT_TVSE_MESG = 4,
        CBT_TVSE_SEC_RESET = 5,
        CBT_TVSE_DATA = 6,
        CBT_TVSE_BMESG = 7,
        CBT_TVSE_BMESG_INIT = 8,
        CBT_SPC_DATA = 9,
        CBT_SPC_SEC_RESET = 10,
        CBT_TVSE_ASYNC = 11,
        /// <summary>
        /// TSEQ_NEW and TSEQ_NEW_END sit at 12 and 13, apart from the TSEQ group at 1 to 3, so a
        /// range check on 1 to 3 does not include them.
        /// </summary>
        CBT_TSEQ_NEW = 12,
        CBT_TSEQ_NEW_END = 13,
        CBT_REUTERS_DATA = 14,
        CBT_REUTERS_PAGE = 15,
        CBT_PSYM = 16,
        CBT_MESGPTR = 17,
        CBT_IMESG = 18,
        CBT_MTS = 19,
    }
}
