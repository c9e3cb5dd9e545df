/*
 * Builds the derivative details screen in code. InitializeComponent makes each panel with AddPanel
 * and fills it row by row through AddRow, which passes the work to LTRTDetailsLayout after turning
 * a pair index into a right offset. The three views share the same bounds below the radio and
 * expiration panels, so the panels' visibility decides which view is seen.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// The screen of the derivatives' details (no designer file of it came): the radio buttons of
	/// the views, the expiration, and the three views in one place, one of them shown: the recent
	/// data (rates, book, deals), the calculated data of a call or put (rates, deals, B&S and the
	/// margin scenarios) and that of a future. The labels that get no field and that nothing reads
	/// (rtLabel1-12, 18, 56, 67, 94 and their captions and panels) are not made.
	/// </summary>
	public partial class LTRTDetailsOptions
	{
		const int ScreenWidth = 740;
		const int ViewTop = 50;
		const int ViewHeight = 222;
		/// <summary>
		/// The width of one caption, its value and a 10-pixel gap: 96 + 64 + 10 = 170, so pair 2
		/// starts 340 pixels from the right edge.
		/// </summary>
		const int Pair = LTRTDetailsLayout.CaptionWidth + LTRTDetailsLayout.ValueWidth + 10;

		static LTLabel Caption(string text)
		{
			return LTRTDetailsLayout.Caption(text);
		}

		static void AddRow(LTPanel panel, int row, int pair, LTLabel caption, params LTLabel[] values)
		{
			LTRTDetailsLayout.AddRow(panel, row, pair * Pair, caption, values);
		}

		static void AddPanel(LTPanel parent, LTPanel panel, string name, int x, int y, int width, int height)
		{
			LTRTDetailsLayout.AddPanel(parent, panel, name, x, y, width, height);
		}

		static RadioButton Radio(Control parent, string text, int right, int width)
		{
			var radio = new RadioButton { Text = text, RightToLeft = RightToLeft.Yes };
			// The right offset is measured from the parent's right edge: right 4 and width 140 on
			// the 740-wide panel put the button at x = 596.
			radio.Bounds = new Rectangle(parent.Width - right - width, 1, width, 18);
			parent.Controls.Add(radio);
			return radio;
		}

		/// <summary>
		/// A table of margin scenarios, three a row, from <paramref name="first"/> on.
		/// </summary>
		static void AddScenarios(LTPanel table, int first, LTLabel[] captions, LTRTLabel[] values)
		{
			// Three scenarios a row: index 7 of the table that starts at 13 is captioned 20 and
			// sits in row 2, pair 1. The captions array must be at least as long as the values
			// array.
			for (int i = 0; i < values.Length; i++)
			{
				captions[i].Text = "תרחיש " + (first + i);
				AddRow(table, i / 3, i % 3, captions[i], values[i]);
			}
		}

		static LTLabel NewLabel()
		{
			// Empty text, because AddScenarios sets each caption's text.
			return Caption("");
		}

		static LTRTLabel RT()
		{
			return new LTRTLabel();
		}

		private void InitializeComponent()
		{
			Name = "LTRTDetailsOptions";
			Size = new Size(ScreenWidth, ViewTop + ViewHeight);

			AddPanel(LTPanel, panelRadioButtons = new LTPanel(), "panelRadioButtons", 0, 0, ScreenWidth, 24);
			recentRadioButton = Radio(panelRadioButtons, "נתונים אחרונים", 4, 140);
			calcDataRadioButton = Radio(panelRadioButtons, "נתונים מחושבים", 150, 140);

			AddPanel(LTPanel, expiredPanel = new LTPanel(), "expiredPanel", 0, 26, ScreenWidth, 22);
			AddRow(expiredPanel, 0, 0, label1 = Caption("תאריך פקיעה"), expiredDateRTLable = RT());
			AddRow(expiredPanel, 0, 1, label69 = Caption("ימים לפקיעה"), expiredDaysRTLable = RT());
			AddRow(expiredPanel, 0, 2, timeLable = Caption("שעת עדכון"), updateTimeRTLable = RT());

			// the recent data
			AddPanel(LTPanel, recentOptionPanel = new LTPanel(), "recentOptionPanel", 0, ViewTop, ScreenWidth, ViewHeight);
			AddPanel(recentOptionPanel, acePanel1 = new LTPanel(), "acePanel1", ScreenWidth - 364, 0, 364, 150);
			AddRow(acePanel1, 0, 0, label90 = Caption("פתיחה"), openRTLable = RT(), openPercentRTLable = RT());
			AddRow(acePanel1, 1, 0, label91 = Caption("גבוה"), highRTLable = RT(), highPercentRTLable = RT());
			AddRow(acePanel1, 2, 0, label103 = Caption("נמוך"), lowRTLable = RT(), lowPercentRTLable = RT());
			AddRow(acePanel1, 3, 0, label104 = Caption("לפני קודם"), last2RTLable = RT(), last2PercentRTLable = RT());
			AddRow(acePanel1, 4, 0, label105 = Caption("קודם"), last1RTLable = RT(), last1PercentRTLable = RT());
			AddRow(acePanel1, 5, 0, label106 = Caption("אחרון"), lastRTLable = RT(), lastPercentRTLable = RT(), quantityRTLable = RT(), timeRTLable = RT());
			AddRow(acePanel1, 6, 0, label108 = Caption("ממוצע"), avgRTLable = RT(), avgPercentRTLable = RT());
			AddRow(acePanel1, 7, 0, label109 = Caption("ג'מבו"), jamboRTLable = RT());

			AddPanel(recentOptionPanel, calcDataGroupBox = new LTPanel(), "calcDataGroupBox", ScreenWidth - 364, 154, 364, 60);
			AddRow(calcDataGroupBox, 0, 0, phaseLable = Caption("שלב מסחר"), phaseRTLable = RT());
			AddRow(calcDataGroupBox, 0, 1, baseLable = Caption("שער בסיס"), baseRTLable = RT());
			AddRow(calcDataGroupBox, 1, 0, label63 = Caption("פוזיציה פתוחה"), openPositionRTLable = RT());
			AddRow(calcDataGroupBox, 1, 1, label60 = Caption("שינוי בפוזיציה %"), diffPercentBeforeYesterdayRTLable = RT());
			AddRow(calcDataGroupBox, 2, 0, label65 = Caption("מינ' ברציף"), minMoveRTLable = RT());
			AddRow(calcDataGroupBox, 2, 1, label71 = Caption("מקס' ברציף"), exMoveRTLable = RT());

			AddPanel(recentOptionPanel, recentBookPanel = new LTPanel(), "recentBookPanel", 0, 0, 364, 78);
			AddRow(recentBookPanel, 0, 0, null, quantityBuyLable = Caption("כמות קנייה"), label88 = Caption("קנייה"), label89 = Caption("מכירה"), quantitySellLable = Caption("כמות מכירה"));
			AddRow(recentBookPanel, 1, 0, label85 = Caption("1"), buyQuantity1RTLable = RT(), buyRate1RTLable = RT(), sellRate1RTLable = RT(), sellQuantity1RTLable = RT());
			AddRow(recentBookPanel, 2, 0, label86 = Caption("2"), buyQuantity2RTLable = RT(), buyRate2RTLable = RT(), sellRate2RTLable = RT(), sellQuantity2RTLable = RT());
			AddRow(recentBookPanel, 3, 0, label87 = Caption("3"), buyQuantity3RTLable = RT(), buyRate3RTLable = RT(), sellRate3RTLable = RT(), sellQuantity3RTLable = RT());

			AddPanel(recentOptionPanel, dealsPanel = new LTPanel(), "dealsPanel", 0, 82, 364, 42);
			AddRow(dealsPanel, 0, 0, label53 = Caption("מחזור"), volumeRTLable = RT());
			AddRow(dealsPanel, 0, 1, label55 = Caption("מחזור כספי"), exValRTLable = RT());
			AddRow(dealsPanel, 1, 0, label133 = Caption("עסקאות"), dealsRTLable = RT());
			AddRow(dealsPanel, 1, 1, label73 = Caption("הפסקת מסחר"), stateRTLable = RT());

			// no label of these has a field: they stay empty and hidden
			foreach (var box in new[] { groupBox4 = new LTPanel(), groupBox7 = new LTPanel(), groupBox8 = new LTPanel() })
			{
				box.Visible = false;
				recentOptionPanel.Controls.Add(box);
			}

			// the calculated data of a call or a put
			AddPanel(LTPanel, calculatedDataPutCallPanel = new LTPanel(), "calculatedDataPutCallPanel", 0, ViewTop, ScreenWidth, ViewHeight);
			AddPanel(calculatedDataPutCallPanel, groupBox1 = new LTPanel(), "groupBox1", ScreenWidth - 170, 0, 170, 78);
			AddRow(groupBox1, 0, 0, label16 = Caption("שער בסיס"), baseRateRTLable = RT());
			AddRow(groupBox1, 1, 0, label17 = Caption("שער אחרון"), lastRateRTLable = RT());
			AddRow(groupBox1, 2, 0, label18 = Caption("קנייה"), buyRateRTLable = RT());
			AddRow(groupBox1, 3, 0, label19 = Caption("מכירה"), sellRateRTLable = RT());

			AddPanel(calculatedDataPutCallPanel, groupBox2 = new LTPanel(), "groupBox2", ScreenWidth - 170, 82, 170, 60);
			AddRow(groupBox2, 0, 0, label3 = Caption("מחזור"), volumePutCallRTLable = RT());
			AddRow(groupBox2, 1, 0, label4 = Caption("עסקאות"), dealsPutCallRTLable = RT());
			AddRow(groupBox2, 2, 0, label5 = Caption("מחזור כספי"), returnPutCallRTLable = RT());

			AddRow(calculatedDataPutCallPanel, 0, 1, label57 = Caption("שווי B&S"), bAndSValueRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 0, 2, label58 = Caption("פער מ-B&S"), diffRateBSRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 1, 1, label59 = Caption("סטיית תקן"), standardDevRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 1, 2, label67 = Caption("שוויון C/P"), cpRateRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 2, 1, label66 = Caption("בטחונות"), collateralsRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 2, 2, omegaLable = Caption("אומגה"), omegaRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 3, 1, label68 = Caption("דלתא"), deltaRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 3, 2, label43 = Caption("גמא"), gamaRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 4, 1, label64 = Caption("תטא"), tetaRTLable = RT());
			AddRow(calculatedDataPutCallPanel, 4, 2, label44 = Caption("וגה"), vegaRTLable = RT());

			AddPanel(calculatedDataPutCallPanel, scenarioGroupBox = new LTPanel(), "scenarioGroupBox", 0, 98, ScreenWidth - 180, 120);
			scenario1_12RadioBtn = Radio(scenarioGroupBox, "1-12", 4, 76);
			scenario13_24RadioBtn = Radio(scenarioGroupBox, "13-24", 84, 76);
			scenario25_36RadioBtn = Radio(scenarioGroupBox, "25-36", 164, 76);
			scenario37_44RadioBtn = Radio(scenarioGroupBox, "37-44", 244, 76);
			AddRow(scenarioGroupBox, 1, 0, label25 = Caption("בטחונות מקסימליים"), maxCollateralsRTLable = RT());
			AddRow(scenarioGroupBox, 1, 1, label47 = Caption("שווי שוק"), marketValueRTLable = RT());
			AddPanel(scenarioGroupBox, scenario1_12TableLayout = new LTPanel(), "scenario1_12TableLayout", 0, 40, ScreenWidth - 180, 78);
			AddScenarios(scenario1_12TableLayout, 1,
				new[] { label6 = NewLabel(), label8 = NewLabel(), label9 = NewLabel(), label10 = NewLabel(), label11 = NewLabel(), label12 = NewLabel(),
					label13 = NewLabel(), label20 = NewLabel(), label21 = NewLabel(), label22 = NewLabel(), label23 = NewLabel(), label24 = NewLabel() },
				new[] { scenario1RTLable = RT(), scenario2RTLable = RT(), scenario3RTLable = RT(), scenario4RTLable = RT(), scenario5RTLable = RT(), scenario6RTLable = RT(),
					scenario7RTLable = RT(), scenario8RTLable = RT(), scenario9RTLable = RT(), scenario10RTLable = RT(), scenario11RTLable = RT(), scenario12RTLable = RT() });
			AddPanel(scenarioGroupBox, scenario13_24TableLayout = new LTPanel(), "scenario13_24TableLayout", 0, 40, ScreenWidth - 180, 78);
			AddScenarios(scenario13_24TableLayout, 13,
				new[] { label26 = NewLabel(), label27 = NewLabel(), label28 = NewLabel(), label29 = NewLabel(), label30 = NewLabel(), label31 = NewLabel(),
					label32 = NewLabel(), label33 = NewLabel(), label34 = NewLabel(), label35 = NewLabel(), label36 = NewLabel(), label37 = NewLabel() },
				new[] { scenario13RTLable = RT(), scenario14RTLable = RT(), scenario15RTLable = RT(), scenario16RTLable = RT(), scenario17RTLable = RT(), scenario18RTLable = RT(),
					scenario19RTLable = RT(), scenario20RTLable = RT(), scenario21RTLable = RT(), scenario22RTLable = RT(), scenario23RTLable = RT(), scenario24RTLable = RT() });
			AddPanel(scenarioGroupBox, scenario25_36TableLayout = new LTPanel(), "scenario25_36TableLayout", 0, 40, ScreenWidth - 180, 78);
			AddScenarios(scenario25_36TableLayout, 25,
				new[] { label61 = NewLabel(), label92 = NewLabel(), label93 = NewLabel(), label94 = NewLabel(), label95 = NewLabel(), label96 = NewLabel(),
					label97 = NewLabel(), label98 = NewLabel(), label99 = NewLabel(), label100 = NewLabel(), label101 = NewLabel(), label102 = NewLabel() },
				new[] { scenario25RTLable = RT(), scenario26RTLable = RT(), scenario27RTLable = RT(), scenario28RTLable = RT(), scenario29RTLable = RT(), scenario30RTLable = RT(),
					scenario31RTLable = RT(), scenario32RTLable = RT(), scenario33RTLable = RT(), scenario34RTLable = RT(), scenario35RTLable = RT(), scenario36RTLable = RT() });
			AddPanel(scenarioGroupBox, scenario37_44TableLayout = new LTPanel(), "scenario37_44TableLayout", 0, 40, ScreenWidth - 180, 78);
			AddScenarios(scenario37_44TableLayout, 37,
				new[] { label38 = NewLabel(), label39 = NewLabel(), label40 = NewLabel(), label41 = NewLabel(), label42 = NewLabel(), label45 = NewLabel(),
					label46 = NewLabel(), label48 = NewLabel() },
				new[] { scenario37RTLable = RT(), scenario38RTLable = RT(), scenario39RTLable = RT(), scenario40RTLable = RT(), scenario41RTLable = RT(), scenario42RTLable = RT(),
					scenario43RTLable = RT(), scenario44RTLable = RT() });

			// the calculated data of a future
			AddPanel(LTPanel, futureCalcDataPanel = new LTPanel(), "futureCalcDataPanel", 0, ViewTop, ScreenWidth, ViewHeight);
			AddPanel(futureCalcDataPanel, groupBox6 = new LTPanel(), "groupBox6", ScreenWidth - 344, 0, 344, 96);
			AddRow(groupBox6, 0, 0, label2 = Caption("שער בסיס"), fBaseRateRTLabel = RT());
			AddRow(groupBox6, 0, 1, label7 = Caption("פתיחה"), fOpenRateRTLabel = RT());
			AddRow(groupBox6, 1, 0, label14 = Caption("גבוה"), fHighRateRTLabel = RT());
			AddRow(groupBox6, 1, 1, label15 = Caption("נמוך"), fLowRateRTLabel = RT());
			AddRow(groupBox6, 2, 0, label113 = Caption("לפני קודם"), fLast2RateRTLabel = RT());
			AddRow(groupBox6, 2, 1, label126 = Caption("קודם"), fLast1RateRTLabel = RT());
			AddRow(groupBox6, 3, 0, label127 = Caption("אחרון"), fLastRateRTLabel = RT());
			AddRow(groupBox6, 3, 1, label128 = Caption("קנייה"), fBuyRateRTLabel = RT());
			AddRow(groupBox6, 4, 0, label134 = Caption("מכירה"), fSellRateRTLabel = RT());

			AddPanel(futureCalcDataPanel, groupBox3 = new LTPanel(), "groupBox3", ScreenWidth - 344, 100, 344, 42);
			AddRow(groupBox3, 0, 0, label62 = Caption("מחזור"), fVolumeRTLabel = RT());
			AddRow(groupBox3, 0, 1, label70 = Caption("עסקאות"), fDealsRTLabel = RT());
			AddRow(groupBox3, 1, 0, label72 = Caption("מחזור כספי"), fReturnRTLabel = RT());

			AddPanel(futureCalcDataPanel, groupBox5 = new LTPanel(), "groupBox5", 0, 0, 344, 60);
			AddRow(groupBox5, 0, 0, label49 = Caption("שער מחושב"), fCalcRateRTLabel = RT());
			AddRow(groupBox5, 0, 1, label50 = Caption("פער מהמחושב"), fDiffBSRateRTLabel = RT());
			AddRow(groupBox5, 1, 0, label51 = Caption("פער %"), fPrecentageRTLabel = RT());
			AddRow(groupBox5, 1, 1, label52 = Caption("ריבית גלומה"), fIntrestRTLabel = RT());
			AddRow(groupBox5, 2, 0, label54 = Caption("מדד צפוי"), fExpectedIndexRTLabel = RT());
			AddRow(groupBox5, 2, 1, label56 = Caption("עלייה נדרשת"), fNeededIncreaseRTLabel = RT());
		}
	}
}
