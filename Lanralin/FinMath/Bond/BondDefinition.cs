using System;
using System.Collections.Generic;
using System.Reflection;

using FensaVio;

namespace Lanralin.FinMath.Bond {
	/// <summary>The BondRec type<para/>
    /// A record of any type of a tradeable with embedded rules<para/>
    /// like variable coupons, linked to CPI bonds, etc.</summary>
    public class BondRec {
		#region Sub declarations - enums
		public enum BondType { None = 0, Goverment, Concern, Convert, };
		public enum BondXDateKind { None = 0, Days, DayOfMonth, xfirstWednesday, xdateSpecDays = Days };
		public enum CouponComputationKind { DivEqualCoupon = 0, PowPerDay, PowEqualCoupon, DivPerDay, none = DivEqualCoupon };
		public enum VariableCouponType { None = 0, Calced, Const_Flow, NotVariable = None }
		#endregion
		#region Fields
		public BondType BondKind;
		public bool IsPrivate;
		public int Code;
		public string Name;
		public double FirstCoupon;
		public double PrincipalPercentPerYear;	// How much of the bond's principal is paid every year in equal portions
											    //	until its final year
		public double Principal_PercentFinalYear; // How much of the bond's principal is paid in its final year
		public string LinkAsset;					// The bond is linked to an asset: cpi, base, tradeable...
		public double LinkagePercent;				// % of linkage. zero means none linkage
		public double CouponPerYear;				// 0 if variable interest
		public VariableCouponType IsVariableCoupon;
		public double BiasToVariableInterest;
		public double MinVariableCoupon;
		public string SeriesName;					// Symbol to distinguish bonds
		public int Sector;
		public double Tax;							// How tax percent will be payed from coupon
		public double ParValue;
		public string FixedFlow;					// Redemption, coupon, inflation fixed values
		public string MaalotRating;					// Finance rating in Israel: IlAA, 1, 3, 4...
		public string PrivateRating;
		public bool NegInflation;					// CPI could be negative if true
		public CouponComputationKind CouponKind;	// How coupon paymewnt is defined
		public double DisagioRate;					// Percent of loss. Or bond will be redeemed by DisagioRate.
		#endregion
		public string GetLinkAsset() {
			if (LinkAsset == "nominal")
				return string.Empty;
			return LinkAsset;
		}
		public bool IsCalcedAsVariable() {
			return IsVariableCoupon == VariableCouponType.Calced;
		}
    #region Field Properties
	// by def MoveXForward == true;
	public bool MoveXForward = true;

    // Variable coupons:
    public BondXDateKind XDateKind = BondXDateKind.Days;
    public CouponDate RedemptionDate = new CouponDate();
    public List<CouponDate> NextCouponDates = new List<CouponDate>(); // actually Coupon dates (include non payment)
    public CouponDate StartPrincipalDate = new CouponDate();

	/// <summary>base value of linkage to CPI or foreign currency</summary>
	public double LinkAssetBaseValue = double.NaN;
	/// <summary>date to ralate LinkAssetBaseValue to</summary>
	public DateTime LinkAssetBaseDate = DateTime.MinValue;
	/// <summary>value of linkage on the last coupon date</summary>
	public double LinkedAssetKnownValue = double.NaN;
	/// <summary>date LinkedAssetKnownValue is related to</summary>
	public DateTime linkedAssetKnownDate = DateTime.MinValue;

		/// <summary>
		/// EarlyRedemptionDate must be set to date to be used with early redemption,
		/// and DisagioRate - to the multiple to multiply ParValue by to recieve the amount
		/// to substitute RedemptionDate with.
		/// </summary>
		public CouponDate EarlyRedemptionDate = new CouponDate();
		/// <summary>
		/// ForcedEarlyRedemptionDate must be set to date and put Name field
		/// with a description to be written on maalot protocol.
		/// </summary>
		public CouponDate ForcedEarlyRedemptionDate = new CouponDate();
		public bool IsEarlyRedemption {
			get {
				return EarlyRedemptionDate.Date != DateTime.MinValue;
			}
		}
#endregion
		
    public CouponDate BondIssueDate = new CouponDate();
	public int XDays = int.MinValue; // Days to deduce from coupon dates
	public string VariableCouponLinkAsset = "";
	public double BaseVariableCoupon = Double.NaN;

	public double NextVariableCoupon = Double.NaN;
	public double NextExpectedVariableCoupon = Double.NaN;

	public CouponDate FirstPaymentDateAfterIssue = new CouponDate();
	public string Remark = String.Empty;
	public string BizHolidaysName = "ISR_BIZ";
	public string TradeHolidaysName = "ISR_TRADE";
	public BizDays BizHolidays = new BizDays();
	public BizDays TradeHolidays = new BizDays();
	public double CapitalGainTax = 20.0; // 20.0% in IL, used with Capital Gain Percent, only for default tax only
	public double FlowMult = 1.0;
	public List<DBBondFlowRec> DbConstFlow { get; set; } = new List<DBBondFlowRec>();
	#region Con's
    public BondRec() {
	}
	/// <summary>
	/// Copies every instance field by reflection, so a new field of a type not handled below makes
	/// this constructor throw CoupException.
	/// </summary>
	public BondRec(BondRec b0) {
		// deep copy
		FieldInfo[] fis = typeof(BondRec).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		foreach (FieldInfo fi in fis) {
			// Value-type fields, enums and DateTime included, are copied by value.
			if (fi.FieldType.IsValueType == true) {
				object val = fi.GetValue(b0);
				fi.SetValue(this, val);
			} else if (fi.FieldType == typeof(CouponDate)) {
				CouponDate cpDate = fi.GetValue(b0) as CouponDate;
				fi.SetValue(this, new CouponDate(cpDate));
			} else if (fi.FieldType == typeof(List<CouponDate>)) {
				List<CouponDate> cpDates = fi.GetValue(b0) as List<CouponDate>;
				List<CouponDate> newDates = new List<CouponDate>();
				for (int i = 0; i < cpDates.Count; i++)
					newDates.Add(new CouponDate(cpDates[i]));
				fi.SetValue(this, newDates);
			} else if (fi.FieldType == typeof(string)) {
				string val = fi.GetValue(b0) as string;
				fi.SetValue(this, val);
			} else if (fi.FieldType == typeof(BizDays)) {
				// BizDays calendars are shared by reference, not cloned, so both bonds see the
				// same holiday calendar.
				BizDays cpal = fi.GetValue(b0) as BizDays;
				fi.SetValue(this, cpal);
			} else if (fi.FieldType == typeof(List<DBBondFlowRec>)) {
				var newCflow = new List<DBBondFlowRec>();
				// A null DbConstFlow in the source becomes an empty list in the copy.
				if (b0.DbConstFlow != null)
					newCflow.AddRange(b0.DbConstFlow);
				fi.SetValue(this, newCflow);
			} else {
				throw new CoupException("BondRec copy con - unknown type");
			}
		}
	}
	#endregion
	#region Set's groups
	public void SetHolidays(BizDays bizHolidays, BizDays tradeHolidays) {
		BizHolidays = bizHolidays;
		TradeHolidays = tradeHolidays;
	}
	public void SetSimpleBond(double yearlyCoup, int payNum, DateTime redemption, DateTime issueDate, DateTime firstPayDate) {
		// Holidays added for move forward betwen dates
		// Holidays must be inited first
		BizDays cpHolidays = BizHolidays;
		if (BizHolidays == null) {
			BizHolidays = new BizDays();
		}
		CouponPerYear = yearlyCoup;
		RedemptionDate = new CouponDate(cpHolidays, redemption, false);  // ref date, not coupon date
		BondIssueDate = new CouponDate(cpHolidays, issueDate, false);
		FirstPaymentDateAfterIssue = new CouponDate(cpHolidays, firstPayDate, false);
		// Only 1 to 4 payments per year are accepted; this check runs after the dates above have
		// already been set.
		if (payNum < 1 || payNum > 4)
			throw new CoupException("Fail to set Simple bond rec");
		if (payNum > 1) {
			NextCouponDates = new List<CouponDate>();
			// Example: payNum 4 gives 3-month steps, and the loop adds 3 dates at +3, +6 and +9
			// months from the redemption date.
			int months = 12 / payNum;
			for (int i = 0; i < payNum - 1; i++) {
				CouponDate cd = new CouponDate(RedemptionDate);
				cd.AddMonths(months * (i + 1));
				NextCouponDates.Add(cd);
			}
		}
		IsVariableCoupon = VariableCouponType.None;
	}
	public void SetVarBond(double nextCoup, double nextExpectedCoup
		, int payNum, DateTime redemption, DateTime issueDate, DateTime firstPayDate)
	{
		// CouponPerYear is set to NaN because the coupon of a variable bond comes from
		// NextVariableCoupon instead.
		SetSimpleBond(double.NaN, payNum, redemption, issueDate, firstPayDate);
		NextVariableCoupon = nextCoup;
		NextExpectedVariableCoupon = nextExpectedCoup;
		IsVariableCoupon = VariableCouponType.Calced;
	}
	public void SetVarBondBase(double baseInterest, double biasToBase, double minVarCoup) {
		BaseVariableCoupon = baseInterest;
		BiasToVariableInterest = biasToBase;
		MinVariableCoupon = minVarCoup;
	}
	public void SetLinked(string linkedAsset, double linkedBaseValue, double linkedKnownValue, DateTime linkedKnownDate) {
		LinkAsset = linkedAsset;
		LinkAssetBaseValue = linkedBaseValue; // Index base (месячный суррогат)
		LinkedAssetKnownValue = linkedKnownValue; // Index change
		linkedAssetKnownDate = linkedKnownDate;
	}
	public void SetXDate(BondXDateKind kind, int day, bool moveXForward) {
		XDateKind = kind;
		XDays = day;
		MoveXForward = moveXForward;
	}
	public void SetTax(double coupTax, double gainTax) {
		Tax = coupTax;
		CapitalGainTax = gainTax;
	}
	#endregion
    }
	/// <summary>
	/// Bond that can be converted: indexed, or other assets could be used.
	/// </summary>
	public class ConvertBondRec : BondRec {
	public long convert_base_code_1;
	public long convert_base_code_2;
	public double convert_rel_1;
	public double convert_rel_2;
	// Convert will be caclulated till convert_last_date
	public CouponDate convert_last_date = new CouponDate();
	public ConvertBondRec() : base() {
	}
		public ConvertBondRec(BondRec b0) : base(b0) {}
	}
}
