/*
 * Renders a numeric report value in an SaGrid, usually showing a value derived from the stored
 * one. Calc fills CalculatedValue from Value: fields flagged IsRelField are copied as they are,
 * and other fields go through Amort. Amort picks a target quarter from the grid's AmortMethod,
 * builds a multiplier from quarterly CPI and exchange-rate data in GetAmortMultiplier, and scales
 * the value by it. Paint chooses the raw or calculated value and a value or percent formatter from
 * the grid's modes, then formats and colours the result by sign. The formatters and field metadata
 * come from sibling cells in the same row named ValFormatter, PercFormatter and FieldProperties.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Solvelin.Ace;

using Lanralin.Core;
using DVT = System.Windows.Forms.DataVisualization.Charting;
using FensaVio;





namespace Solvelin.Ace.UI {
	public class SaValueCell : DataGridViewTextBoxCell {
		/// <summary>
		/// Stays null until Calc assigns it, and Amort's early returns leave it unset; a null value
		/// paints as an empty cell.
		/// </summary>
		private object m_CalculatedValue;

		public SaValueCell() : base() {}

		protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts) {

			SaGrid saGrid = (SaGrid)DataGridView;
			Formatter formatter = ValFormatter;
			object cellValue;


			// Only the combination of Original display, Gross amortisation and Accumulated periods
			// paints the raw Value. Every other combination paints CalculatedValue, with the
			// percent formatter for either percent display mode.
			if (saGrid.DisplayMode == DisplayMode.Original && saGrid.AmortMethod == AmortMethod.Gross && saGrid.PeriodMode == PeriodKind.Accumulated) {
				cellValue = value;
				formatter = ValFormatter;
			} else if (saGrid.DisplayMode == DisplayMode.InternalPercent || saGrid.DisplayMode == DisplayMode.RelativePercent) {
				cellValue = m_CalculatedValue;
                formatter = PercFormatter;
            } else {
				cellValue = m_CalculatedValue;
				formatter = ValFormatter;
			}

			string stance = "";
			formattedValue = GetFormattedValue(formatter, cellValue, cellBounds.Width, out stance);

			// Only finite, non-zero doubles produce a stance, so zeros and text keep the colour
			// the style already has. The change applies to the cellStyle passed in for this paint
			// call.
			if (stance == "Up") {
				cellStyle.ForeColor = saGrid.UpColor;
			} else if (stance == "Down") {
				cellStyle.ForeColor = saGrid.DownColor;
			}


			base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
		}

		/// <summary>
		/// Converts the value to the formatter's data type and, where possible, normalises it to
		/// double so the sign can be read. For example, the string "-5" with an Int32 formatter
		/// becomes the int -5, is widened to -5.0, and returns with stance "Down". If conversion
		/// throws, the original value is formatted unchanged and gets no stance.
		/// </summary>
		private string GetFormattedValue(Lanralin.Core.Formatter formatter, object val, int width, out string stance) {
			stance = String.Empty;

			if (val == null || val == DBNull.Value || String.IsNullOrEmpty(val.ToString())) {
				return String.Empty;
			}

			Type valType = formatter.GetDataType();
			bool adjDir = false;

			object cellValue = val;

			// Formatters whose type is String skip conversion entirely, so text values are never
			// coloured.
			if (valType != typeof(String)) {
				try {
					cellValue = Convert.ChangeType(val, valType);
					double num;
					if (cellValue is double) {
						num = (Double)cellValue;
					} else if (cellValue is Int32) {
						num = (Int32)cellValue;
						cellValue = num;
					} else if (double.TryParse(cellValue.ToString(), out num)) {
						cellValue = num;
					}
				} catch {
					cellValue = val;
				}

				if (cellValue is double) {
					double num = (Double)cellValue;
					// The type handed to the formatter is switched to double so it matches the
					// value after normalisation.
					valType = typeof(double);
					if (double.IsNaN(num) || double.IsInfinity(num)) {
						return String.Empty;
					}
					adjDir = true;
					if (num != 0) {
						stance = (num > 0) ? "Up" : "Down";
					}
				}
			}

			string valStr = formatter.ToString(cellValue, valType, width);

			// Fix for value appearance in arabic layout in grid;
			if (adjDir) {
				valStr = "\u200E" + valStr;
			}

			return valStr;
		}

		/// <summary>
		/// Calc does nothing for null or DBNull, which leaves any earlier CalculatedValue in place.
		/// Relative fields are copied without adjustment.
		/// </summary>
		public void Calc() {
			if (Value == null || Value == DBNull.Value) {
				return;
			}

			if (this.FieldProperties.IsRelField) {
				this.CalculatedValue = this.Value;
				return;
			}
            Amort();
		
		}

        private void Amort()
        {
            DateTime cpiDate = SADataProvider.Instance.GetCpiDate(CompanyId);
            DateTime balDate = SADataProvider.Instance.GetBalDate(CompanyId);
            Currency rc = SADataProvider.Instance.GetReportCurrency(CompanyId);


            int balQuarter = SaConvert.ToQuarter(balDate);
            int cpiQuarter = SaConvert.ToQuarter(cpiDate);

            int q;
            // Chooses the quarter the value is restated to. Cpi, Dollar, CADDollar and Company use
            // the grid's LastQuarter, the nominal methods use the balance quarter, and Gross uses
            // the CPI quarter.
            switch (AmortMethod)
            {
                case AmortMethod.Cpi:
                case AmortMethod.Dollar:
                case AmortMethod.CADDollar:
                case AmortMethod.Company:
                    q = LastQuarter;
                    break;
                case AmortMethod.NominalShekel:
                case AmortMethod.NominalDollar:
                    q = balQuarter;
                    break;
                case AmortMethod.Gross:
                    q = cpiQuarter;
                    break;
                default:
                    throw new Exception("");
            }

            bool transToDollar = DisplayMode == DisplayMode.Dollars;
            string dbfield = this.FieldProperties.DBField;

            // A zero quarter ends the calculation unless dollar display is on, in which case the
            // conversion still runs.
            if (q == 0 && !transToDollar)
            {
                return;
            }



            if (!FieldProperties.IsValField || Value == null)
            {
                return;
            }

            Currency statementCurrency = SADataProvider.Instance.GetReportCurrency(CompanyId);

            // Each quarter is capped at SysLastQuarter before being converted to a date; for
            // example, a balance quarter later than SysLastQuarter is treated as SysLastQuarter.
            DateTime fr_date = SaConvert.ToDate(Math.Min(SADataProvider.Instance.SysLastQuarter, balQuarter));
            DateTime toDate = SaConvert.ToDate(Math.Min(SADataProvider.Instance.SysLastQuarter, cpiQuarter));
            DateTime lastDate = SaConvert.ToDate(Math.Min(SADataProvider.Instance.SysLastQuarter, LastQuarter));
            DateTime cpiDateFixed = SaConvert.ToDate(Math.Min(SADataProvider.Instance.SysLastQuarter, q));

            bool ignoreConvertToNis = false;
            // For these four price fields, USD and CAD records keep their amount instead of being
            // multiplied by the exchange rate.
            if (dbfield == "StkOnly_market_val" || dbfield == "Na_market_val" || dbfield == "Main_correct_rate" || dbfield == "Main_rate") // only for prices
                ignoreConvertToNis = true;

            // By position, cpiDateFixed is passed as the toDate parameter and toDate, the
            // CPI-quarter date, is passed as cpi_date.
            double amortMul = GetAmortMultiplier(rc, statementCurrency, fr_date, cpiDateFixed, lastDate, toDate, transToDollar, ignoreConvertToNis);
            double valueDecimal = GetDoubleValue();

            if (!double.IsNaN(valueDecimal))
            {
                // Earnings-per-share fields keep their fraction. All other fields are cast to
                // long, which truncates toward zero, so 1234.9 becomes 1234 and -2.7 becomes -2.
                if (dbfield == "Eps" || dbfield == "Eps_no_extra")
                {
                    this.CalculatedValue = valueDecimal * amortMul;
                }
                else
                {
                    this.CalculatedValue = ((long)(valueDecimal * amortMul));
                }
            }
        }
		/// <summary>
		/// Works in two stages. The first stage, skipped for Gross, adjusts for the record
		/// currency. NIS and SLD amounts are rescaled by the index at fr_date over the index at
		/// cpi_date when those dates differ, and USD and CAD amounts are multiplied by their rate
		/// at fr_date. The second stage applies the chosen method, and every branch finishes in the
		/// NominalShekel case. Example: an NIS record under Cpi with cpi_date equal to fr_date and
		/// CPI 100 at fr_date and 110 at toDate gives 1.1; with dollar display and a dollar rate of
		/// 4 at last_date, the result is 0.275.
		/// </summary>
		private double GetAmortMultiplier(Currency reccordCurrency, Currency compCurrency, DateTime fr_date, DateTime toDate, DateTime last_date, DateTime cpi_date, bool transToDollar, bool ignoreConvertToNis) {
			double amortMul = 1;

            if (this.AmortMethod != AmortMethod.Gross)
            {
                if (reccordCurrency == Currency.NIS || reccordCurrency == Currency.SLD)
                {
                    if (cpi_date != fr_date)
                    {
                        double dtFrome;
                        if (reccordCurrency == Currency.NIS)
                            dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).Cpi;
                        else
                            dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).DollarRate;

                        double dtTo;
                        if (reccordCurrency == Currency.NIS)
                            dtTo = SADataProvider.Instance.GetQuarterLinkAssets(cpi_date).Cpi;
                        else
                            dtTo = SADataProvider.Instance.GetQuarterLinkAssets(cpi_date).DollarRate;

                        amortMul *= dtFrome / dtTo;
                    }
                }
                else if (reccordCurrency == Currency.USD || reccordCurrency == Currency.CAD)
                {
                    if (!ignoreConvertToNis)
                    {
                        double currRate;
                        if (reccordCurrency == Currency.USD)
                            currRate = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).DollarRate;
                        else
                            currRate = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).CADRate;

                        amortMul *= currRate;
                    }

                }
                else
                {
                    // Any other record currency yields a zero multiplier, so the calculated value
                    // becomes 0.
                    return 0;
                }
            }

			// rates are adjusted according to currency of the selected display value.
			AmortMethod amort_method = this.AmortMethod;

			// Company is resolved to the method that matches the company's reporting currency; SLD
			// is treated like USD.
			if (this.AmortMethod == AmortMethod.Company) {
				switch (compCurrency) {
					case Currency.USD:
				    case Currency.SLD:	
                        amort_method = AmortMethod.Dollar;
						break;
					case Currency.CAD:
						amort_method = AmortMethod.CADDollar;
						break;
					case Currency.NIS:
						amort_method = AmortMethod.Cpi;
						break;

					default:
						throw new ArgumentException(String.Format("error: SaValueCell.GetAmortMultiplier() - bad Currency value: {0}", compCurrency));
				}
			}

			switch (amort_method) {
				case AmortMethod.NominalDollar: {
                        double dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).DollarRate;
                        amortMul /= dtFrome;
					}
					// Each goto sends control to the NominalShekel case, so every branch ends with
					// the shared dollar-display step and return.
					goto case AmortMethod.NominalShekel;

				case AmortMethod.Cpi: {
						double dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).Cpi;
						double dtTo = SADataProvider.Instance.GetQuarterLinkAssets(toDate).Cpi;
						amortMul *= dtTo / dtFrome;
					}
					goto case AmortMethod.NominalShekel;

				case AmortMethod.Dollar: {
						double dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).DollarRate;
						double dtTo = SADataProvider.Instance.GetQuarterLinkAssets(toDate).DollarRate;
						amortMul *= dtTo / dtFrome;
					}
					goto case AmortMethod.NominalShekel;

				case AmortMethod.CADDollar: {
						double dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(fr_date).CADRate;
						double dtTo = SADataProvider.Instance.GetQuarterLinkAssets(toDate).CADRate;
						amortMul *= dtTo / dtFrome;
					}
					goto case AmortMethod.NominalShekel;

				// Company never reaches this point because it was remapped above, so only unlisted
				// enum values throw here.
				default:
					throw new Exception("error: SaValueCell.GetAmortMul() - Invalid AmortMethod value.");

				case AmortMethod.NominalShekel:
				case AmortMethod.Gross:
					// NominalDollar is excluded because it was already divided by the dollar rate
					// at fr_date.
					if (transToDollar && amort_method != AmortMethod.NominalDollar) {
						double dtFrome = SADataProvider.Instance.GetQuarterLinkAssets(last_date).DollarRate;
						amortMul /= dtFrome;
					}

					return amortMul;
			}
		}

		internal object CalculatedValue {
			get { return m_CalculatedValue; }
			set { m_CalculatedValue = value; }
		}

		/// <summary>
		/// An explicit cast, so a sibling cell holding a different type throws
		/// InvalidCastException; FieldProperties uses as and yields null instead.
		/// </summary>
		internal Lanralin.Core.Formatter ValFormatter {
			get { return (Lanralin.Core.Formatter)OwningRow.Cells["ValFormatter"].Value; }
		}

        internal Lanralin.Core.Formatter PercFormatter
        {
            get { return (Lanralin.Core.Formatter)OwningRow.Cells["PercFormatter"].Value; }
        }

		private DPField FieldProperties {
			get { return OwningRow.Cells["FieldProperties"].Value as DPField; }
		}

		private ReportKind ReportKind {
			get { return ((SaGrid)DataGridView).ReportKind; }
		}

		private DisplayMode DisplayMode {
			get { return ((SaGrid)DataGridView).DisplayMode; }
		}

        private AmortMethod AmortMethod
        {
            get { return ((SaGrid)DataGridView).AmortMethod; }
        }

		private int LastQuarter {
			get { return ((SaGrid)DataGridView).LastQuarter; }
		}

		private int CompanyId {
			get { return ((SaGrid)DataGridView).CompanyId; }
		}

        private double GetDoubleValue()
        {
            return FensaVio.Misc.ConvertToDouble(this.Value);
        }


    }
}
