using Lanralin.Core;
using System;
using System.Windows.Forms;

namespace Solvelin.Ace.UI;

public partial class LTRTDetailsOptions : LTRTDetailsBase
{
	public override ViewMode SelectedViewMode
	{
		get
		{
			return base.SelectedViewMode;
		}
		set
		{
			base.SelectedViewMode = value;
			if (base.SelectedViewMode == ViewMode.Recent)
			{
				recentRadioButton.Checked = true;
			}
			else if (base.SelectedViewMode == ViewMode.OptionCalcData)
			{
				calcDataRadioButton.Checked = true;
			}
			DisplayViewPanel();
		}
	}

	public event MinimizeClickHandler MinimizeClick;

	public override void InitializeRTLables()
	{
		if (expiredDateRTLable.Field != null)
		{
			return;
		}
		expiredDateRTLable.Field = CoreClient.GetFieldInfo("expiration_date", "");
		expiredDaysRTLable.Field = CoreClient.GetFieldInfo("DaysTillExp", "");
		minMoveRTLable.Field = CoreClient.GetFieldInfo("min_size_rezef", "");
		exMoveRTLable.Field = CoreClient.GetFieldInfo("max_size_rezef", "");
		openPositionRTLable.Field = CoreClient.GetFieldInfo("open_pos", "");
		diffPercentBeforeYesterdayRTLable.Field = CoreClient.GetFieldInfo("open_pos_pcg", "");
		updateTimeRTLable.Field = CoreClient.GetFieldInfo("UpdateTime", "");
		phaseRTLable.Field = CoreClient.GetFieldInfo("trade_status_stage", "");
		stateRTLable.Field = CoreClient.GetFieldInfo("trade_status_break", "");
		baseRTLable.Field = CoreClient.GetFieldInfo("Base", "");
		openRTLable.Field = CoreClient.GetFieldInfo("Open", "");
		volumeRTLable.Field = CoreClient.GetFieldInfo("Volume", "");
		exValRTLable.Field = CoreClient.GetFieldInfo("Value", "");
		dealsRTLable.Field = CoreClient.GetFieldInfo("TradesCount", "");
		highRTLable.Field = CoreClient.GetFieldInfo("High", "");
		lowRTLable.Field = CoreClient.GetFieldInfo("Low", "");
		last2RTLable.Field = CoreClient.GetFieldInfo("PrevPrevTrade", "");
		last1RTLable.Field = CoreClient.GetFieldInfo("PrevTrade", "");
		avgRTLable.Field = CoreClient.GetFieldInfo("average_rate", "");
		lastRTLable.Field = CoreClient.GetFieldInfo("LastTrade", "");
		jamboRTLable.Field = CoreClient.GetFieldInfo("jumbo", "");
		timeRTLable.Field = CoreClient.GetFieldInfo("LastTradeTime", "");
		openPercentRTLable.Field = CoreClient.GetFieldInfo("open_pcg", "");
		highPercentRTLable.Field = CoreClient.GetFieldInfo("high_pcg", "");
		lowPercentRTLable.Field = CoreClient.GetFieldInfo("low_pcg", "");
		last2PercentRTLable.Field = CoreClient.GetFieldInfo("last2_pcg", "");
		last1PercentRTLable.Field = CoreClient.GetFieldInfo("last1_pcg", "");
		avgPercentRTLable.Field = CoreClient.GetFieldInfo("average_rate_pcg", "");
		lastPercentRTLable.Field = CoreClient.GetFieldInfo("PercentChange", "");
		quantityRTLable.Field = CoreClient.GetFieldInfo("last_trans_size", "");
		buyRate1RTLable.Field = CoreClient.GetFieldInfo("Bid", "");
		buyRate2RTLable.Field = CoreClient.GetFieldInfo("Bid2", "");
		buyRate3RTLable.Field = CoreClient.GetFieldInfo("Bid3", "");
		sellRate1RTLable.Field = CoreClient.GetFieldInfo("Ask", "");
		sellRate2RTLable.Field = CoreClient.GetFieldInfo("Ask2", "");
		sellRate3RTLable.Field = CoreClient.GetFieldInfo("Ask3", "");
		sellQuantity1RTLable.Field = CoreClient.GetFieldInfo("AskQ", "");
		sellQuantity2RTLable.Field = CoreClient.GetFieldInfo("AskQ2", "");
		sellQuantity3RTLable.Field = CoreClient.GetFieldInfo("AskQ3", "");
		buyQuantity1RTLable.Field = CoreClient.GetFieldInfo("BidQ", "");
		buyQuantity2RTLable.Field = CoreClient.GetFieldInfo("BidQ2", "");
		buyQuantity3RTLable.Field = CoreClient.GetFieldInfo("BidQ3", "");
		volumeRTLable.Field = CoreClient.GetFieldInfo("Volume", "");
		exValRTLable.Field = CoreClient.GetFieldInfo("Value", "");
		dealsRTLable.Field = CoreClient.GetFieldInfo("TradesCount", "");
		baseRateRTLable.Field = CoreClient.GetFieldInfo("Base", "");
		lastRateRTLable.Field = CoreClient.GetFieldInfo("LastTrade", "");
		buyRateRTLable.Field = CoreClient.GetFieldInfo("Bid", "");
		sellRateRTLable.Field = CoreClient.GetFieldInfo("Ask", "");
		baseRateRTLable.Field = CoreClient.GetFieldInfo("Base", "");
		volumePutCallRTLable.Field = CoreClient.GetFieldInfo("Volume", "");
		dealsPutCallRTLable.Field = CoreClient.GetFieldInfo("TradesCount", "");
		returnPutCallRTLable.Field = CoreClient.GetFieldInfo("Value", "");
		bAndSValueRTLable.Field = CoreClient.GetFieldInfo("bs_price", "");
		diffRateBSRTLable.Field = CoreClient.GetFieldInfo("bs_price_diff", "");
		standardDevRTLable.Field = CoreClient.GetFieldInfo("iv", "");
		cpRateRTLable.Field = CoreClient.GetFieldInfo("cp_parity", "");
		collateralsRTLable.Field = CoreClient.GetFieldInfo("margin_max", "");
		omegaRTLable.Field = CoreClient.GetFieldInfo("Omega", "");
		deltaRTLable.Field = CoreClient.GetFieldInfo("Delta", "");
		gamaRTLable.Field = CoreClient.GetFieldInfo("Gamma", "");
		tetaRTLable.Field = CoreClient.GetFieldInfo("Theta", "");
		vegaRTLable.Field = CoreClient.GetFieldInfo("Vega", "");
		marketValueRTLable.Field = CoreClient.GetFieldInfo("last_known", "");
		maxCollateralsRTLable.Field = CoreClient.GetFieldInfo("margin_max", "");
		scenario1RTLable.Field = CoreClient.GetFieldInfo("Margin1", "");
		scenario2RTLable.Field = CoreClient.GetFieldInfo("Margin2", "");
		scenario3RTLable.Field = CoreClient.GetFieldInfo("Margin3", "");
		scenario4RTLable.Field = CoreClient.GetFieldInfo("Margin4", "");
		scenario5RTLable.Field = CoreClient.GetFieldInfo("Margin5", "");
		scenario6RTLable.Field = CoreClient.GetFieldInfo("Margin6", "");
		scenario7RTLable.Field = CoreClient.GetFieldInfo("Margin7", "");
		scenario8RTLable.Field = CoreClient.GetFieldInfo("Margin8", "");
		scenario9RTLable.Field = CoreClient.GetFieldInfo("Margin9", "");
		scenario10RTLable.Field = CoreClient.GetFieldInfo("Margin10", "");
		scenario11RTLable.Field = CoreClient.GetFieldInfo("Margin11", "");
		scenario12RTLable.Field = CoreClient.GetFieldInfo("Margin12", "");
		scenario13RTLable.Field = CoreClient.GetFieldInfo("Margin13", "");
		scenario14RTLable.Field = CoreClient.GetFieldInfo("Margin14", "");
		scenario15RTLable.Field = CoreClient.GetFieldInfo("Margin15", "");
		scenario16RTLable.Field = CoreClient.GetFieldInfo("Margin16", "");
		scenario17RTLable.Field = CoreClient.GetFieldInfo("Margin17", "");
		scenario18RTLable.Field = CoreClient.GetFieldInfo("Margin18", "");
		scenario19RTLable.Field = CoreClient.GetFieldInfo("Margin19", "");
		scenario20RTLable.Field = CoreClient.GetFieldInfo("Margin20", "");
		scenario21RTLable.Field = CoreClient.GetFieldInfo("Margin21", "");
		scenario22RTLable.Field = CoreClient.GetFieldInfo("Margin22", "");
		scenario23RTLable.Field = CoreClient.GetFieldInfo("Margin23", "");
		scenario24RTLable.Field = CoreClient.GetFieldInfo("Margin24", "");
		scenario25RTLable.Field = CoreClient.GetFieldInfo("Margin25", "");
		scenario26RTLable.Field = CoreClient.GetFieldInfo("Margin26", "");
		scenario27RTLable.Field = CoreClient.GetFieldInfo("Margin27", "");
		scenario28RTLable.Field = CoreClient.GetFieldInfo("Margin28", "");
		scenario29RTLable.Field = CoreClient.GetFieldInfo("Margin29", "");
		scenario30RTLable.Field = CoreClient.GetFieldInfo("Margin30", "");
		scenario31RTLable.Field = CoreClient.GetFieldInfo("Margin31", "");
		scenario32RTLable.Field = CoreClient.GetFieldInfo("Margin32", "");
		scenario33RTLable.Field = CoreClient.GetFieldInfo("Margin33", "");
		scenario34RTLable.Field = CoreClient.GetFieldInfo("Margin34", "");
		scenario35RTLable.Field = CoreClient.GetFieldInfo("Margin35", "");
		scenario36RTLable.Field = CoreClient.GetFieldInfo("Margin36", "");
		scenario37RTLable.Field = CoreClient.GetFieldInfo("Margin37", "");
		scenario38RTLable.Field = CoreClient.GetFieldInfo("Margin38", "");
		scenario39RTLable.Field = CoreClient.GetFieldInfo("Margin39", "");
		scenario40RTLable.Field = CoreClient.GetFieldInfo("Margin40", "");
		scenario41RTLable.Field = CoreClient.GetFieldInfo("Margin41", "");
		scenario42RTLable.Field = CoreClient.GetFieldInfo("Margin42", "");
		scenario43RTLable.Field = CoreClient.GetFieldInfo("Margin43", "");
		scenario44RTLable.Field = CoreClient.GetFieldInfo("Margin44", "");
		fHighRateRTLabel.Field = CoreClient.GetFieldInfo("High", "");
		fLowRateRTLabel.Field = CoreClient.GetFieldInfo("Low", "");
		fOpenRateRTLabel.Field = CoreClient.GetFieldInfo("Open", "");
		fLast2RateRTLabel.Field = CoreClient.GetFieldInfo("PrevPrevTrade", "");
		fLast1RateRTLabel.Field = CoreClient.GetFieldInfo("PrevTrade", "");
		fLastRateRTLabel.Field = CoreClient.GetFieldInfo("LastTrade", "");
		fBaseRateRTLabel.Field = CoreClient.GetFieldInfo("Base", "");
		fBuyRateRTLabel.Field = CoreClient.GetFieldInfo("Bid", "");
		fSellRateRTLabel.Field = CoreClient.GetFieldInfo("Ask", "");
		fVolumeRTLabel.Field = CoreClient.GetFieldInfo("Volume", "");
		fDealsRTLabel.Field = CoreClient.GetFieldInfo("TradesCount", "");
		fReturnRTLabel.Field = CoreClient.GetFieldInfo("Value", "");
		fCalcRateRTLabel.Field = CoreClient.GetFieldInfo("bs_price", "");
		fDiffBSRateRTLabel.Field = CoreClient.GetFieldInfo("bs_price_diff", "");
		fPrecentageRTLabel.Field = CoreClient.GetFieldInfo("bs_price_gap_pcg", "");
		fIntrestRTLabel.Field = CoreClient.GetFieldInfo("implied_interest", "");
		fExpectedIndexRTLabel.Field = CoreClient.GetFieldInfo("implied_underlying", "");
		fNeededIncreaseRTLabel.Field = CoreClient.GetFieldInfo("Delta", "");
	}

	private void SetOptionType(ItemInfo currentItem)
	{
		if (isCallField == null)
		{
			isCallField = CoreClient.GetFieldInfo("IsCall", "");
		}
		if (currentItem.ItemType == ItemType.FuturesContract)
		{
			optionType = OptionType.Future;
		}
		else if ((string)CoreClient.GetData(currentItem, isCallField) == "True")
		{
			optionType = OptionType.Call;
		}
		else
		{
			optionType = OptionType.Put;
		}
	}

	private void SetDisplay()
	{
		if (calcDataRadioButton.Checked)
		{
			if (optionType == OptionType.Future)
			{
				((Control)futureCalcDataPanel).Visible = true;
				((Control)calculatedDataPutCallPanel).Visible = false;
			}
			else
			{
				((Control)futureCalcDataPanel).Visible = false;
				((Control)calculatedDataPutCallPanel).Visible = true;
			}
		}
	}

	protected override void OnClusterChanged()
	{
		base.OnClusterChanged();
		if (m_Item == null)
		{
			return;
		}
		if (m_Item.ItemType == ItemType.StockOption || m_Item.ItemType == ItemType.FuturesContract)
		{
			SetOptionType(m_Item);
			SetDisplay();
		}
	}

	private void calcDataRadioButton_CheckedChanged(object sender, EventArgs e)
	{
		if (calcDataRadioButton.Checked)
		{
			SelectedViewMode = ViewMode.OptionCalcData;
		}
	}

	private void recentRadioButton_CheckedChanged(object sender, EventArgs e)
	{
		if (recentRadioButton.Checked)
		{
			SelectedViewMode = ViewMode.Recent;
		}
	}

	private void DisplayViewPanel()
	{
		CleanView();
		switch (SelectedViewMode)
		{
		case ViewMode.Recent:
			((Control)recentOptionPanel).Visible = true;
			break;
		case ViewMode.OptionCalcData:
			if (optionType == OptionType.Call || optionType == OptionType.Put)
			{
				((Control)calculatedDataPutCallPanel).Visible = true;
			}
			else if (optionType == OptionType.Future)
			{
				((Control)futureCalcDataPanel).Visible = true;
			}
			break;
		default:
			((Control)recentOptionPanel).Visible = true;
			break;
		}
	}

	private void CleanView()
	{
		((Control)recentOptionPanel).Visible = false;
		((Control)futureCalcDataPanel).Visible = false;
		((Control)calculatedDataPutCallPanel).Visible = false;
	}

	private void scenario37to44RadioBtn_CheckedChanged(object sender, EventArgs e)
	{
		if (scenario37_44RadioBtn.Checked)
		{
			((Control)scenario37_44TableLayout).Visible = true;
			((Control)scenario25_36TableLayout).Visible = false;
			((Control)scenario1_12TableLayout).Visible = false;
			((Control)scenario13_24TableLayout).Visible = false;
		}
	}

	private void scenario25to36RadioBtn_CheckedChanged(object sender, EventArgs e)
	{
		if (scenario25_36RadioBtn.Checked)
		{
			((Control)scenario25_36TableLayout).Visible = true;
			((Control)scenario37_44TableLayout).Visible = false;
			((Control)scenario1_12TableLayout).Visible = false;
			((Control)scenario13_24TableLayout).Visible = false;
		}
	}

	private void scenario1To12RadioBtn_CheckedChanged(object sender, EventArgs e)
	{
		if (scenario1_12RadioBtn.Checked)
		{
			((Control)scenario1_12TableLayout).Visible = true;
			((Control)scenario37_44TableLayout).Visible = false;
			((Control)scenario25_36TableLayout).Visible = false;
			((Control)scenario13_24TableLayout).Visible = false;
		}
	}

	private void scenario13To24RadioBtn_CheckedChanged(object sender, EventArgs e)
	{
		if (scenario13_24RadioBtn.Checked)
		{
			((Control)scenario13_24TableLayout).Visible = true;
			((Control)scenario37_44TableLayout).Visible = false;
			((Control)scenario25_36TableLayout).Visible = false;
			((Control)scenario1_12TableLayout).Visible = false;
		}
	}

	private void LTRTDetailsOptions_DragOver(object sender, DragEventArgs e)
	{
		if (Parent is AceRTControlBase aceRTControlBase)
		{
			DragEventsDispatcher.DispatchDragOver(this, aceRTControlBase, e);
		}
	}

	private void LTRTDetailsOptions_DragLeave(object sender, EventArgs e)
	{
		if (Parent is AceRTControlBase aceRTControlBase)
		{
			DragEventsDispatcher.DispatchDragLeave(this, aceRTControlBase, e);
		}
	}

	private void LTRTDetailsOptions_DragEnter(object sender, DragEventArgs e)
	{
		if (Parent is AceRTControlBase aceRTControlBase)
		{
			DragEventsDispatcher.DispatchDragEnter(this, aceRTControlBase, e);
		}
	}

	private void LTRTDetailsOptions_DragDrop(object sender, DragEventArgs e)
	{
		if (Parent is AceRTControlBase aceRTControlBase)
		{
			DragEventsDispatcher.DispatchDragDrop(this, aceRTControlBase, e);
		}
	}
}
