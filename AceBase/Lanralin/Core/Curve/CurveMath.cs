using System;

using Lanralin.Core;

namespace Lanralin.Core.Curve
{
    /// <summary>
    /// מנוע חישוביו עבור עקומת המדידה
    /// </summary>
    public enum CurveMathKind
    {
        /// <summary>
        /// Values are explicit from zero; keep them stable if they are stored.
        /// </summary>
        TradeCurve = 0,
        HistoricalCurve
    }

	/// <summary>
	/// סוג המדידה של העקום
	/// </summary>
	public enum CurveYieldKind
	{
		/// <summary>
		/// None is the default of an unset field and has no display text.
		/// </summary>
		None = 0,

		[Solvelin.Ace.GlobalizedDescription("תשואה ברוטו")]
		Gross,

		[Solvelin.Ace.GlobalizedDescription("תשואה נטו")]
		Net
	}

	/// <summary>
	/// סוג השקלול המשמש בעת חישוב העקום
	/// </summary>
	public enum CurveVolumeKind
	{
		/// <summary>
		/// None means no volume weighting; the other members choose the trading period used as the
		/// weight.
		/// </summary>
		[Solvelin.Ace.GlobalizedDescription("ללא שקלול")] None = 0,

        [Solvelin.Ace.GlobalizedDescription("מחזור היום")] Today,

        [Solvelin.Ace.GlobalizedDescription("מחזור אתמול")] Yesterday,

        [Solvelin.Ace.GlobalizedDescription("מחזור שבוע")] Week,

        [Solvelin.Ace.GlobalizedDescription("מחזור חודש")] Month,
    }

    /// <summary>
    /// Per-curve calculation settings; as a struct it is copied on assignment, so edits to a copy
    /// do not reach the original.
    /// </summary>
    public struct YieldCurveParam
    {
        public CurveVolumeKind Volume;
        public CurveYieldKind Yield;
        /// <summary>
        /// Lowest days to expiry for a point to be used, in days as a double.
        /// </summary>
        public double MinExpDays;
        public bool IgnoreInDisplay;
        public bool IgnoreInCalc;
    }

    /// <summary>
    /// Interface to Curve math Engine
    /// </summary>
    public interface ICurveMath
    {
        /// <summary>
        /// Curve data has been changed
        /// </summary>
        event EventHandler DataChanged;

		/// <summary>
		/// תעודת זיהות הפורמולה הנוכחית
		/// </summary>
		CurveFormulaInfo CurveFormula { get; }

        /// <summary>
        /// Yield kind suffix used for CalcedYield field 
        /// </summary>
        CurveYieldKind YieldKind { get; set; }

        /// <summary>
        /// Get the current curve param
        /// </summary>
        /// <returns></returns>
        string GetCurveString();

        /// <summary>
        /// Kind of Curve Math
        /// </summary>
        CurveMathKind Kind { get; }

		/// <summary>
		/// Caption for Curve Math - for Context use
		/// </summary>
		string Caption { get; set; }
    }
}
