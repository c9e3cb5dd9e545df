/*
 * Names numeric value codes, each fixed by an explicit assignment. Some members carry a
 * System.ComponentModel Description attribute with a Hebrew label, which is read by reflection on
 * that member's field. The final members are aliases that equal earlier codes, so one number can
 * have two names and Enum.GetValues lists that number twice.
 */
using System.ComponentModel;

namespace Solvelin.CSL
{
    /// <summary>
    /// Field codes with explicit values. The numbering has gaps: 8, 50 to 59 and 185 to 199 are
    /// unused. Code must not assume every integer in range is a member, and Enum.IsDefined returns
    /// false for those numbers.
    /// </summary>
    public enum BrValKind
    {
        /// <summary>
        /// As the zero value, BVK_NONE is what a field, an array slot or default(BrValKind) holds
        /// until it is set.
        /// </summary>
        BVK_NONE = 0,
        BVK_SURB = 1,
        BVK_SURR = 2,
        BVK_SURF = 3,
        BVK_SURB2 = 4,
        BVK_SURR2 = 5,
        BVK_STREN = 6,
        BVK_STREN2 = 7,
        /// <summary>
        /// With 8 skipped, (BrValKind)8 is still a legal value, but it has no name and its ToString
        /// gives "8".
        /// </summary>
        BVK_EXVAL = 9,
        BVK_FVOL = 10,
        BVK_FRATE = 11,
        BVK_FRCHG = 12,
        BVK_FRCHGP = 13,
        BVK_FYIELD = 14,
        BVK_FYCHG = 15,
        BVK_FYCHGP = 16,
        /// <summary>
        /// The label sits on this field, so a reflection lookup must start from the name BVK_BRATE.
        /// Value 17 also has the alias BShag, which has no Description, and ToString of 17 may
        /// return either name.
        /// </summary>
        [Description("שער בסיס")]
        BVK_BRATE = 17,
        BVK_KRATE = 18,
        BVK_KRATE2 = 19,
        BVK_MAXR = 20,
        BVK_MINR = 21,
        [Description("שער גבוה")]
        BVK_HI_RATE = 22,
        [Description("שער נמוך")]
        BVK_LO_RATE = 23,
        [Description("שער מכירה")]
        BVK_ASK = 24,
        [Description("שער קניה")]
        BVK_BID = 25,
        [Description("שער אחרון")]
        BVK_LRATE = 26,
        BVK_L1RATE = 27,
        BVK_L2RATE = 28,
        [Description("תמורה")]
        BVK_VEXVAL = 29,
        [Description("מחזור")]
        BVK_VVOL = 30,
        [Description("מס עסקאות")]
        BVK_VDEALS = 31,
        BVK_VFRATE = 32,
        BVK_XCODE = 33,
        [Description("מצב מסחר")]
        BVK_RCODE = 34,
        BVK_TCODE = 35,
        BVK_PEXEC = 36,
        BVK_MARKEND = 37,
        BVK_CONST = 38,
        BVK_IGN = 39,
        BVK_UTIME = 40,
        BVK_TRANS = 41,
        BVK_BRANCH = 42,
        BVK_TYPE = 43,
        BVK_GSEC = 44,
        BVK_NAME = 45,
        BVK_MTCODE = 46,
        /// <summary>
        /// Codes of the TBuf providers: the day's base price from two sources, and a
        /// value that is never negative.
        /// </summary>
        BaseNy = 47,
        BaseNk = 48,
        MYSP = 49,
        /// <summary>
        /// Numbering jumps from 49 to 60 here. A new code placed in this gap must not reuse an
        /// existing value.
        /// </summary>
        BVK_SECREF1 = 60,
        /// <summary>
        /// SECREF1 to SECREF6 are consecutive, 60 to 65, so BVK_SECREF1 + (n - 1) reaches the n-th
        /// one; for example, n = 4 gives 63.
        /// </summary>
        BVK_SECREF2 = 61,
        BVK_SECREF3 = 62,
        BVK_SECREF4 = 63,
        BVK_SECREF5 = 64,
        BVK_SECREF6 = 65,
        BVK_UPCHG = 66,
        BVK_DOWNCHG = 67,
        BVK_MAXVAL = 68,
        BVK_POSSTREN = 69,
        BVK_NEGSTREN = 70,
        BVK_DEALS = 71,
        BVK_UPS = 72,
        BVK_DOWNS = 73,
        BVK_NOCHG = 74,
        BVK_SECNO = 75,
        BVK_SEXVAL = 76,
        BVK_SUPR = 77,
        BVK_SUPB = 78,
        BVK_DEMR = 79,
        BVK_DEMB = 80,
        /// <summary>
        /// Each MESG code equals 80 plus its number, from MESG1 = 81 to MESG20 = 100; for example,
        /// MESG12 is 92.
        /// </summary>
        BVK_MESG1 = 81,
        BVK_MESG2 = 82,
        BVK_MESG3 = 83,
        BVK_MESG4 = 84,
        BVK_MESG5 = 85,
        BVK_MESG6 = 86,
        BVK_MESG7 = 87,
        BVK_MESG8 = 88,
        BVK_MESG9 = 89,
        BVK_MESG10 = 90,
        BVK_MESG11 = 91,
        BVK_MESG12 = 92,
        BVK_MESG13 = 93,
        BVK_MESG14 = 94,
        BVK_MESG15 = 95,
        BVK_MESG16 = 96,
        BVK_MESG17 = 97,
        BVK_MESG18 = 98,
        BVK_MESG19 = 99,
        BVK_MESG20 = 100,
        BVK_OPOS = 101,
        BVK_OPCHGP = 102,
        [Description("שער פתיחה")]
        BVK_ORATE = 103,
        BVK_IDXTIME = 104,
        BVK_IDXVAL = 105,
        BVK_PFRATE = 106,
        BVK_PVFRATE = 107,
        BVK_SUBTYPE = 108,
        BVK_BYIELD = 109,
        BVK_IVOL = 110,
        BVK_SURB3 = 111,
        BVK_SURR3 = 112,
        BVK_LASK = 113,
        BVK_LBID = 114,
        BVK_TCODE2_JUMBO = 115,
        BVK_QSTAGE = 116,
        BVK_QFLAG1 = 117,
        BVK_QFLAG2 = 118,
        BVK_QCODE = 119,
        BVK_QTRNOW = 120,
        BVK_QTCODE = 121,
        BVK_QHTCODE = 122,
        BVK_TMESG = 123,
        BVK_MINOPEN = 124,
        BVK_MAXOPEN = 125,
        BVK_MINTRAN = 126,
        BVK_MAXTRAN = 127,
        /// <summary>
        /// Price levels are not contiguous: BVK_BID is 25, but BVK_BID2 and BVK_BID3 are 128 and
        /// 129, so level n cannot be reached by adding to BVK_BID.
        /// </summary>
        [Description("שער קניה2")]
        BVK_BID2 = 128,
        [Description("שער קניה3")]
        BVK_BID3 = 129,
        [Description("שער מכירה2")]
        BVK_ASK2 = 130,
        [Description("שער מכירה3")]
        BVK_ASK3 = 131,
        /// <summary>
        /// Volume codes run in order: bid levels 1 to 3 are 132 to 134 and ask levels 1 to 3 are
        /// 135 to 137, so BVK_BID1V + (n - 1) gives bid level n.
        /// </summary>
        [Description("כמות קניה1")]
        BVK_BID1V = 132,
        [Description("כמות קניה2")]
        BVK_BID2V = 133,
        [Description("כמות קניה3")]
        BVK_BID3V = 134,
        [Description("כמות מכירה1")]
        BVK_ASK1V = 135,
        [Description("כמות מכירה2")]
        BVK_ASK2V = 136,
        [Description("כמות מכירה3")]
        BVK_ASK3V = 137,
        BVK_ATR_BUYV = 138,
        BVK_ATR_SELLV = 139,
        BVK_DVOL = 140,
        BVK_DTIME = 141,
        BVK_STOPTIME = 142,
        BVK_STOPINFO = 143,
        BVK_COUNTER = 144,
        BVK_OVOL = 145,
        BVK_TICKER = 146,
        /// <summary>
        /// The b and a groups both list periods 1, 2, 3, 6 and 12 in that order, so each a code is
        /// its b code plus 5; for example, IR6Mb is 150 and IR6Ma is 155. The VL groups use the
        /// same layout starting from 157.
        /// </summary>
        BVK_IR1Mb = 147,
        BVK_IR2Mb = 148,
        BVK_IR3Mb = 149,
        BVK_IR6Mb = 150,
        BVK_IR12Mb = 151,
        BVK_IR1Ma = 152,
        BVK_IR2Ma = 153,
        BVK_IR3Ma = 154,
        BVK_IR6Ma = 155,
        BVK_IR12Ma = 156,
        BVK_VL1Mb = 157,
        BVK_VL2Mb = 158,
        BVK_VL3Mb = 159,
        BVK_VL6Mb = 160,
        BVK_VL12Mb = 161,
        BVK_VL1Ma = 162,
        BVK_VL2Ma = 163,
        BVK_VL3Ma = 164,
        BVK_VL6Ma = 165,
        BVK_VL12Ma = 166,
        BVK_RDATE = 167,
        BVK_EXPDATE = 168,
        BVK_RANGE = 169,
        BVK_CODE1 = 170,
        BVK_CODE2 = 171,
        BVK_CODE3 = 172,
        BVK_CODE4 = 173,
        BVK_CODE5 = 174,
        BVK_CODE6 = 175,
        BVK_CODE7 = 176,
        BVK_CODE8 = 177,
        BVK_CODE9 = 178,
        BVK_TO = 179,
        BVK_FROM = 180,
        BVK_STRIKE = 181,
        BVK_BASEVOL_MULT = 182,
        BVK_BASECODE = 183,
        BVK_ATR_SURPV = 184,
        /// <summary>
        /// This is the largest code, so an array indexed by code needs 201 slots.
        /// </summary>
        BVK_LINE_SOURCE = 200,
        /// <summary>
        /// The names the TBuf providers give the codes they read: the same codes.
        /// </summary>
        Invalid = BVK_NONE,
        /// <summary>
        /// Because an alias equals its BVK_ member, a switch cannot list both names; the compiler
        /// rejects the second one as a duplicate case label.
        /// </summary>
        BShag = BVK_BRATE,
        TrHighPrice = BVK_HI_RATE,
        TrLowPrice = BVK_LO_RATE,
        AskHoga1Price = BVK_ASK,
        BidHoga1Price = BVK_BID,
        BasValOrdPrcec = BVK_LRATE,
        UpdTime = BVK_UTIME,
        TrOpenPrice = BVK_ORATE,
        TrFilQty = BVK_DVOL,
    }
}
