/*
 * Builds a WinForms details view made of many designer-created panels, plain labels and LTRTLabel
 * fields, with a pair of view radio buttons and four scenario radio buttons that each come with
 * their own table panel. The constructor first calls InitializeComponent to create those controls.
 * It then subscribes CheckedChanged handlers to the six radio buttons and handlers to the
 * control's four drag events. Next it checks the first scenario button and the recent button,
 * raises three data panels in z-order and fixes the LTPanel member to the top-right corner with
 * scrolling enabled. Finally it gives the main panels a single-line border.
 */
using Lanralin.Core;
using Janus.Windows.GridEX;
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Solvelin.Ace.UI
{
    [MziControlAttribute("פרטים לנגזרים", "הצגת פרטים לנייר מסוג נגזרים ", "__DetailsIcon.png", MziControlUsage.PublicDeployment)]
    public partial class LTRTDetailsOptions : LTRTDetailsBase
    {
        /// <summary>
        /// Frames the row of radio buttons and is one of the panels that the constructor gives a
        /// FixedSingle border.
        /// </summary>
        private LTPanel panelRadioButtons;
        private LTPanel borderPanel;
        /// <summary>
        /// The pair calcDataRadioButton and recentRadioButton each has its own CheckedChanged
        /// handler. The constructor checks recentRadioButton, so that button's state is the
        /// starting one.
        /// </summary>
        private RadioButton calcDataRadioButton;
        private RadioButton recentRadioButton;
        private FieldInfo isCallField;
        private OptionType optionType;
        /// <summary>
        /// Holds the updateTime, expiredDate and expiredDays labels declared just below. It gets a
        /// FixedSingle border in the constructor.
        /// </summary>
        private LTPanel expiredPanel;
        private LTLabel label1;
        private LTRTLabel expiredDaysRTLable;
        private LTLabel timeLable;
        private LTRTLabel expiredDateRTLable;
        private LTRTLabel updateTimeRTLable;
        private LTLabel label69;
        private LTLabel label75;
        /// <summary>
        /// Top of the first group of three data panels that the constructor raises with
        /// BringToFront. It goes first, so it ends up beneath the other two wherever they overlap.
        /// </summary>
        private LTPanel calculatedDataPutCallPanel;
        private LTPanel groupBox2;
        private LTRTLabel volumePutCallRTLable;
        private LTRTLabel dealsPutCallRTLable;
        private LTLabel label5;
        private LTRTLabel returnPutCallRTLable;
        private LTLabel label4;
        private LTLabel label3;
        private LTPanel groupBox1;
        private LTRTLabel sellRateRTLable;
        private LTRTLabel lastRateRTLable;
        private LTLabel label19;
        private LTLabel label18;
        private LTRTLabel baseRateRTLable;
        private LTLabel label17;
        private LTLabel label16;
        private LTRTLabel buyRateRTLable;
        /// <summary>
        /// Outer frame for the scenario area. It gets a FixedSingle border, and its four table
        /// panels below (1_12, 13_24, 25_36, 37_44) each pair with one of the scenario radio
        /// buttons declared further down.
        /// </summary>
        private LTPanel scenarioGroupBox;
        /// <summary>
        /// Scenario label grid paired with scenario37_44RadioBtn. Its LTRTLabels carry numbers 37
        /// to 44, eight cells rather than the twelve in the other three grids.
        /// </summary>
        private LTPanel scenario37_44TableLayout;
        private LTRTLabel scenario37RTLable;
        private LTRTLabel scenario38RTLable;
        private LTRTLabel scenario39RTLable;
        private LTRTLabel scenario40RTLable;
        private LTLabel label38;
        private LTLabel label39;
        private LTLabel label40;
        private LTLabel label46;
        private LTRTLabel scenario44RTLable;
        private LTRTLabel scenario43RTLable;
        private LTLabel label42;
        private LTLabel label45;
        private LTRTLabel scenario42RTLable;
        private LTLabel label48;
        private LTRTLabel scenario41RTLable;
        private LTLabel label41;
        private LTLabel label47;
        private LTRTLabel marketValueRTLable;
        private LTPanel scenario13_24TableLayout;
        private LTRTLabel scenario18RTLable;
        private LTRTLabel scenario23RTLable;
        private LTRTLabel scenario22RTLable;
        private LTRTLabel scenario21RTLable;
        private LTRTLabel scenario20RTLable;
        private LTRTLabel scenario19RTLable;
        private LTRTLabel scenario13RTLable;
        private LTRTLabel scenario14RTLable;
        private LTRTLabel scenario15RTLable;
        private LTRTLabel scenario16RTLable;
        private LTRTLabel scenario17RTLable;
        private LTLabel label26;
        private LTLabel label27;
        private LTLabel label28;
        private LTLabel label29;
        private LTLabel label30;
        private LTLabel label31;
        private LTLabel label32;
        private LTLabel label33;
        private LTLabel label34;
        private LTLabel label35;
        private LTRTLabel scenario24RTLable;
        private LTLabel label36;
        private LTLabel label37;
        /// <summary>
        /// Each of these four buttons gets its own CheckedChanged handler in the constructor. The
        /// constructor checks scenario1_12RadioBtn, which makes it the starting scenario choice.
        /// </summary>
        private RadioButton scenario25_36RadioBtn;
        private RadioButton scenario37_44RadioBtn;
        private RadioButton scenario13_24RadioBtn;
        private RadioButton scenario1_12RadioBtn;
        private LTRTLabel maxCollateralsRTLable;
        private LTLabel label25;
        private LTPanel scenario1_12TableLayout;
        private LTRTLabel scenario6RTLable;
        private LTRTLabel scenario11RTLable;
        private LTRTLabel scenario10RTLable;
        private LTRTLabel scenario9RTLable;
        private LTRTLabel scenario8RTLable;
        private LTRTLabel scenario7RTLable;
        private LTRTLabel scenario1RTLable;
        private LTRTLabel scenario2RTLable;
        private LTRTLabel scenario3RTLable;
        private LTRTLabel scenario4RTLable;
        private LTRTLabel scenario5RTLable;
        private LTLabel label6;
        private LTLabel label8;
        private LTLabel label9;
        private LTLabel label10;
        private LTLabel label11;
        private LTLabel label12;
        private LTLabel label13;
        private LTLabel label20;
        private LTLabel label21;
        private LTLabel label22;
        private LTRTLabel scenario12RTLable;
        private LTLabel label23;
        private LTLabel label24;
        private LTRTLabel rtLabel18;
        private LTPanel calcDataGroupBox;
        private LTLabel label74;
        private LTRTLabel phaseRTLable;
        private LTLabel label71;
        private LTRTLabel baseRTLable;
        private LTLabel label73;
        private LTLabel baseLable;
        private LTLabel label65;
        private LTLabel label63;
        private LTRTLabel openPositionRTLable;
        private LTLabel label60;
        private LTRTLabel diffPercentBeforeYesterdayRTLable;
        private LTRTLabel minMoveRTLable;
        private LTLabel phaseLable;
        private LTRTLabel exMoveRTLable;
        private LTPanel dealsPanel;
        private LTRTLabel dealsRTLable;
        private LTRTLabel volumeRTLable;
        private LTRTLabel exValRTLable;
        private LTLabel label55;
        private LTLabel label133;
        private LTLabel label53;
        private LTRTLabel stateRTLable;
        /// <summary>
        /// Second of the three stacked panels raised in the constructor. It is brought forward
        /// after calculatedDataPutCallPanel and before futureCalcDataPanel, and it also gets a
        /// FixedSingle border.
        /// </summary>
        private LTPanel recentOptionPanel;
        private LTPanel panel1;
        private LTPanel groupBox4;
        private LTRTLabel rtLabel1;
        private LTRTLabel rtLabel2;
        private LTLabel label76;
        private LTRTLabel rtLabel3;
        private LTLabel label77;
        private LTLabel label78;
        private LTPanel groupBox7;
        private LTPanel tableLayoutPanel4;
        private LTRTLabel rtLabel4;
        private LTRTLabel rtLabel5;
        private LTLabel label79;
        private LTLabel label80;
        private LTRTLabel rtLabel6;
        private LTLabel label81;
        private LTRTLabel rtLabel7;
        private LTRTLabel rtLabel8;
        private LTRTLabel rtLabel9;
        private LTLabel label82;
        private LTLabel label83;
        private LTLabel label84;
        private LTRTLabel rtLabel10;
        private LTPanel groupBox8;
        private LTPanel tableLayoutPanel5;
        private LTRTLabel rtLabel11;
        private LTRTLabel rtLabel12;
        /// <summary>
        /// Raised last of the three stacked panels. Where it overlaps the other two within the same
        /// parent, it is the one drawn on top.
        /// </summary>
        private LTPanel futureCalcDataPanel;
        private LTPanel groupBox3;
        private LTRTLabel fVolumeRTLabel;
        private LTRTLabel fDealsRTLabel;
        private LTLabel label62;
        private LTRTLabel fReturnRTLabel;
        private LTLabel label70;
        private LTLabel label72;
        private LTPanel groupBox5;
        private LTRTLabel rtLabel56;
        private LTPanel groupBox6;
        private LTRTLabel rtLabel67;
        /// <summary>
        /// Book panel holding three levels each of buy rate, buy quantity, sell rate and sell
        /// quantity labels, numbered 1 to 3. The constructor sets its border to FixedSingle.
        /// </summary>
        private LTPanel recentBookPanel;
        private LTRTLabel buyQuantity3RTLable;
        private LTRTLabel buyQuantity2RTLable;
        private LTRTLabel buyQuantity1RTLable;
        private LTRTLabel buyRate3RTLable;
        private LTRTLabel buyRate2RTLable;
        private LTRTLabel buyRate1RTLable;
        private LTRTLabel sellRate3RTLable;
        private LTRTLabel sellRate2RTLable;
        private LTRTLabel sellRate1RTLable;
        private LTRTLabel sellQuantity3RTLable;
        private LTRTLabel sellQuantity2RTLable;
        private LTRTLabel sellQuantity1RTLable;
        private LTLabel label85;
        private LTLabel label86;
        private LTLabel label87;
        private LTLabel quantityBuyLable;
        private LTLabel label88;
        private LTLabel label89;
        private LTLabel quantitySellLable;
        private LTPanel acePanel1;
        private LTRTLabel quantityRTLable;
        private LTRTLabel lastPercentRTLable;
        private LTLabel label109;
        private LTRTLabel timeRTLable;
        private LTRTLabel avgPercentRTLable;
        private LTRTLabel avgRTLable;
        private LTRTLabel jamboRTLable;
        private LTRTLabel last1PercentRTLable;
        private LTRTLabel lowPercentRTLable;
        private LTRTLabel lowRTLable;
        private LTRTLabel highPercentRTLable;
        private LTRTLabel highRTLable;
        private LTRTLabel openPercentRTLable;
        private LTLabel label90;
        private LTLabel label91;
        private LTLabel label103;
        private LTLabel label104;
        private LTLabel label105;
        private LTLabel label106;
        private LTLabel label108;
        private LTRTLabel openRTLable;
        private LTRTLabel lastRTLable;
        private LTRTLabel last2PercentRTLable;
        private LTRTLabel last1RTLable;
        private LTRTLabel last2RTLable;
        private LTRTLabel vegaRTLable;
        private LTRTLabel omegaRTLable;
        private LTRTLabel deltaRTLable;
        private LTRTLabel bAndSValueRTLable;
        private LTRTLabel tetaRTLable;
        private LTRTLabel gamaRTLable;
        private LTRTLabel diffRateBSRTLable;
        private LTRTLabel standardDevRTLable;
        private LTRTLabel cpRateRTLable;
        private LTRTLabel collateralsRTLable;
        private LTLabel label57;
        private LTLabel label58;
        private LTLabel label59;
        private LTLabel label67;
        private LTLabel omegaLable;
        private LTLabel label66;
        private LTLabel label68;
        private LTLabel label43;
        private LTLabel label64;
        private LTLabel label44;
        private LTPanel scenario25_36TableLayout;
        private LTRTLabel scenario30RTLable;
        private LTRTLabel scenario35RTLable;
        private LTRTLabel scenario34RTLable;
        private LTRTLabel scenario33RTLable;
        private LTRTLabel scenario32RTLable;
        private LTRTLabel scenario31RTLable;
        private LTRTLabel scenario25RTLable;
        private LTRTLabel scenario26RTLable;
        private LTRTLabel scenario27RTLable;
        private LTRTLabel scenario28RTLable;
        private LTLabel label61;
        private LTLabel label92;
        private LTLabel label93;
        private LTLabel label94;
        private LTLabel label95;
        private LTLabel label96;
        private LTLabel label97;
        private LTLabel label98;
        private LTLabel label99;
        private LTLabel label100;
        private LTRTLabel scenario36RTLable;
        private LTLabel label101;
        private LTLabel label102;
        private LTRTLabel scenario29RTLable;
        private LTRTLabel fNeededIncreaseRTLabel;
        private LTRTLabel fCalcRateRTLabel;
        private LTLabel label49;
        private LTLabel label50;
        private LTRTLabel fPrecentageRTLabel;
        private LTLabel label51;
        private LTRTLabel fIntrestRTLabel;
        private LTRTLabel fExpectedIndexRTLabel;
        private LTRTLabel fDiffBSRateRTLabel;
        private LTLabel label52;
        private LTLabel label54;
        private LTLabel label56;
        private LTRTLabel fBaseRateRTLabel;
        private LTRTLabel fLastRateRTLabel;
        private LTRTLabel fLast2RateRTLabel;
        private LTRTLabel fSellRateRTLabel;
        private LTLabel label113;
        private LTLabel label14;
        private LTLabel label7;
        private LTRTLabel fHighRateRTLabel;
        private LTLabel label134;
        private LTRTLabel fLowRateRTLabel;
        private LTRTLabel fOpenRateRTLabel;
        private LTRTLabel fLast1RateRTLabel;
        private LTRTLabel fBuyRateRTLabel;
        private LTLabel label128;
        private LTLabel label127;
        private LTLabel label126;
        private LTLabel label2;
        private LTLabel label15;
        private LTRTLabel rtLabel94;

        /// <summary>
        /// Sets up the controls, wires their events and puts the view into its starting state.
        /// </summary>
        public LTRTDetailsOptions()
        {
            // Must run first, because it creates every control field used below. Any line before
            // it that touches a field such as scenario13_24RadioBtn would find null and throw.
            InitializeComponent();
            // Handlers are attached before any Checked value is set below. If setting Checked
            // changes a button's state, CheckedChanged then reaches these handlers and they see
            // the starting state.
            scenario13_24RadioBtn.CheckedChanged += new EventHandler(scenario13To24RadioBtn_CheckedChanged);
            scenario1_12RadioBtn.CheckedChanged += new EventHandler(scenario1To12RadioBtn_CheckedChanged);
            scenario25_36RadioBtn.CheckedChanged += new EventHandler(scenario25to36RadioBtn_CheckedChanged);
            scenario37_44RadioBtn.CheckedChanged += new EventHandler(scenario37to44RadioBtn_CheckedChanged);
            recentRadioButton.CheckedChanged += new EventHandler(recentRadioButton_CheckedChanged);
            calcDataRadioButton.CheckedChanged += new EventHandler(calcDataRadioButton_CheckedChanged);
            // Routes all four drag events of this control to their handlers. In WinForms these
            // events fire only if AllowDrop is set on the control.
            DragDrop += new DragEventHandler(LTRTDetailsOptions_DragDrop);
            DragEnter += new DragEventHandler(LTRTDetailsOptions_DragEnter);
            DragLeave += new EventHandler(LTRTDetailsOptions_DragLeave);
            DragOver += new DragEventHandler(LTRTDetailsOptions_DragOver);
            // Checks the first scenario button and the recent view button. Because the handlers
            // are already attached, this raises CheckedChanged whenever a button was not checked
            // before. Within a shared container, checking a RadioButton also unchecks its sibling
            // RadioButtons.
            scenario1_12RadioBtn.Checked = true;
            recentRadioButton.Checked = true;
            // BringToFront moves a control to the top of its parent's z-order. Because of that,
            // the order of these three calls decides stacking. Among siblings that overlap,
            // futureCalcDataPanel ends up on top, then recentOptionPanel, then
            // calculatedDataPutCallPanel.
            calculatedDataPutCallPanel.BringToFront();
            recentOptionPanel.BringToFront();
            futureCalcDataPanel.BringToFront();
            // Runs after InitializeComponent, so ClientSize already holds the designer's size when
            // AnchorToTopRight copies it.
            AnchorToTopRight();
            // FixedSingle draws a one-pixel border around each panel listed. The call order has no
            // effect on the result.
            recentBookPanel.BorderStyle = BorderStyle.FixedSingle;
            recentOptionPanel.BorderStyle = BorderStyle.FixedSingle;
            scenarioGroupBox.BorderStyle = BorderStyle.FixedSingle;
            groupBox1.BorderStyle = BorderStyle.FixedSingle;
            groupBox2.BorderStyle = BorderStyle.FixedSingle;
            groupBox3.BorderStyle = BorderStyle.FixedSingle;
            groupBox4.BorderStyle = BorderStyle.FixedSingle;
            calcDataGroupBox.BorderStyle = BorderStyle.FixedSingle;
            groupBox5.BorderStyle = BorderStyle.FixedSingle;
            groupBox6.BorderStyle = BorderStyle.FixedSingle;
            groupBox7.BorderStyle = BorderStyle.FixedSingle;
            groupBox8.BorderStyle = BorderStyle.FixedSingle;
            dealsPanel.BorderStyle = BorderStyle.FixedSingle;
            expiredPanel.BorderStyle = BorderStyle.FixedSingle;
            panelRadioButtons.BorderStyle = BorderStyle.FixedSingle;
            acePanel1.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Changes the LTPanel member from docked layout to a fixed size that is pinned to the
        /// top-right corner. This control then scrolls instead of squeezing the panel.
        /// </summary>
        private void AnchorToTopRight()
        {
            // Undocking comes first. While Dock is set to a value such as Fill, the layout engine
            // sets the panel's bounds and ignores the Size and Anchor values assigned next.
            LTPanel.Dock = DockStyle.None;
            // Copies ClientSize as it is at this moment. Later resizes of this control do not
            // change the panel's size, because Anchor holds only Top and Right. For example, a
            // 600x400 client area fixes the panel at 600x400 even if the control later grows to
            // 800x500.
            LTPanel.Size = ClientSize;
            // With only Top and Right set, the panel keeps its distance to the top and right edges
            // and moves sideways as the control's width changes. It does not stretch.
            LTPanel.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            // When the control becomes smaller than the fixed-size panel, WinForms adds scroll
            // bars, so the panel's content stays reachable.
            this.AutoScroll = true;
        }
    }
}
