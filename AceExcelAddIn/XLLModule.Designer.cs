using System;

namespace JalnoVan
{
  [System.Runtime.InteropServices.ComVisible(true)]
  public class XLLModule : AddinExpress.MSO.ADXXLLModule
  {
    private AddinExpress.MSO.ADXExcelFunctionCategory mainFunctionsCategory;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceCaption;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor1;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceFunc;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor2;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor3;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor7;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor45;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor46;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor51;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor52;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFuncAceStat;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor33;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor34;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor35;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor36;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor2;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor41;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor43;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor44;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor42;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor12;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor47;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor48;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor49;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor50;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor13;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor16;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor17;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor18;
    private AddinExpress.MSO.ADXExcelFunctionCategory bondsFunctionsCategory;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor3;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor4;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor5;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor6;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor4;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor7;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor8;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor9;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor5;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor10;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor11;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor12;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor6;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor13;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor14;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor15;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor8;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor20;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor21;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor22;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor23;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor24;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor25;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor26;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor27;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor28;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor29;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor9;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor30;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor31;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor32;
    private AddinExpress.MSO.ADXExcelFunctionCategory bsCalcFunctionCategory;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor10;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp33;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp34;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp35;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp36;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp37;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp38;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp39;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp40;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelBScalcParamDescp41;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor14;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor19;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor37;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor38;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor15;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor39;
    private AddinExpress.MSO.ADXExcelParameterDescriptor adxExcelParameterDescriptor40;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor11;
    private AddinExpress.MSO.ADXExcelFunctionDescriptor adxExcelFunctionDescriptor1;

    private System.ComponentModel.IContainer components = null;

    public XLLModule()
    {
      InitializeComponent();
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.mainFunctionsCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
      this.adxExcelFuncAceFunc = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor2 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor3 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor7 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor45 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor46 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor51 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor52 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFuncAceCaption = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor1 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFuncAceStat = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor33 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor34 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor35 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor36 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor2 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor41 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor43 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor44 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor12 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor47 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor48 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor49 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor50 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor13 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor16 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor17 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor18 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor3 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor4 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor5 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor6 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor4 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor7 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor8 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor9 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.bondsFunctionsCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
      this.adxExcelFunctionDescriptor5 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor10 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor11 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor12 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor6 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor13 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor14 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor15 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor8 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor20 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor21 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor22 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor23 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor24 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor25 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor26 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor27 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor28 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor29 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor9 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor30 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor31 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor32 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.bsCalcFunctionCategory = new AddinExpress.MSO.ADXExcelFunctionCategory(this.components);
      this.adxExcelFunctionDescriptor10 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelBScalcParamDescp33 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp34 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp35 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp36 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp37 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp38 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp39 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp40 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelBScalcParamDescp41 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor14 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor19 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor37 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor38 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor15 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor39 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelParameterDescriptor40 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      this.adxExcelFunctionDescriptor11 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelFunctionDescriptor1 = new AddinExpress.MSO.ADXExcelFunctionDescriptor(this.components);
      this.adxExcelParameterDescriptor42 = new AddinExpress.MSO.ADXExcelParameterDescriptor(this.components);
      // 
      // mainFunctionsCategory
      // 
      this.mainFunctionsCategory.CategoryName = "AceMain";
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceFunc);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor7);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceCaption);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFuncAceStat);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor2);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor12);
      this.mainFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor13);
      // 
      // adxExcelFuncAceFunc
      // 
      this.adxExcelFuncAceFunc.FunctionName = "ACE";
      this.adxExcelFuncAceFunc.IsVolatile = true;
      this.adxExcelFuncAceFunc.ParameterDescriptors.Add(this.adxExcelParameterDescriptor2);
      this.adxExcelFuncAceFunc.ParameterDescriptors.Add(this.adxExcelParameterDescriptor3);
      // 
      // adxExcelParameterDescriptor2
      // 
      this.adxExcelParameterDescriptor2.ParameterName = "itemId";
      // 
      // adxExcelParameterDescriptor3
      // 
      this.adxExcelParameterDescriptor3.ParameterName = "fieldId";
      // 
      // adxExcelFunctionDescriptor7
      // 
      this.adxExcelFunctionDescriptor7.FunctionName = "ACELIST";
      this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor45);
      this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor46);
      this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor51);
      this.adxExcelFunctionDescriptor7.ParameterDescriptors.Add(this.adxExcelParameterDescriptor52);
      // 
      // adxExcelParameterDescriptor45
      // 
      this.adxExcelParameterDescriptor45.ParameterName = "chainId";
      // 
      // adxExcelParameterDescriptor46
      // 
      this.adxExcelParameterDescriptor46.ParameterName = "itemno";
      // 
      // adxExcelParameterDescriptor51
      // 
      this.adxExcelParameterDescriptor51.ParameterName = "maxitems";
      // 
      // adxExcelParameterDescriptor52
      // 
      this.adxExcelParameterDescriptor52.ParameterName = "field";
      // 
      // adxExcelFuncAceCaption
      // 
      this.adxExcelFuncAceCaption.FunctionName = "ACECAPTION";
      this.adxExcelFuncAceCaption.ParameterDescriptors.Add(this.adxExcelParameterDescriptor1);
      // 
      // adxExcelParameterDescriptor1
      // 
      this.adxExcelParameterDescriptor1.ParameterName = "fieldId";
      // 
      // adxExcelFuncAceStat
      // 
      this.adxExcelFuncAceStat.FunctionName = "ACESTAT";
      this.adxExcelFuncAceStat.IsVolatile = true;
      this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor33);
      this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor34);
      this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor35);
      this.adxExcelFuncAceStat.ParameterDescriptors.Add(this.adxExcelParameterDescriptor36);
      // 
      // adxExcelParameterDescriptor33
      // 
      this.adxExcelParameterDescriptor33.ParameterName = "clusterStr";
      // 
      // adxExcelParameterDescriptor34
      // 
      this.adxExcelParameterDescriptor34.ParameterName = "fieldName";
      // 
      // adxExcelParameterDescriptor35
      // 
      this.adxExcelParameterDescriptor35.ParameterName = "funcName";
      // 
      // adxExcelParameterDescriptor36
      // 
      this.adxExcelParameterDescriptor36.ParameterName = "field2Name";
      // 
      // adxExcelFunctionDescriptor2
      // 
      this.adxExcelFunctionDescriptor2.FunctionName = "ACETRADE";
      this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor41);
      this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor43);
      this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor44);
      this.adxExcelFunctionDescriptor2.ParameterDescriptors.Add(this.adxExcelParameterDescriptor42);
      // 
      // adxExcelParameterDescriptor41
      // 
      this.adxExcelParameterDescriptor41.ParameterName = "item";
      // 
      // adxExcelParameterDescriptor43
      // 
      this.adxExcelParameterDescriptor43.ParameterName = "row";
      // 
      // adxExcelParameterDescriptor44
      // 
      this.adxExcelParameterDescriptor44.ParameterName = "field";
      // 
      // adxExcelFunctionDescriptor12
      // 
      this.adxExcelFunctionDescriptor12.FunctionName = "ACETRADESTAT";
      this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor47);
      this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor48);
      this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor49);
      this.adxExcelFunctionDescriptor12.ParameterDescriptors.Add(this.adxExcelParameterDescriptor50);
      // 
      // adxExcelParameterDescriptor47
      // 
      this.adxExcelParameterDescriptor47.ParameterName = "item";
      // 
      // adxExcelParameterDescriptor48
      // 
      this.adxExcelParameterDescriptor48.ParameterName = "field";
      // 
      // adxExcelParameterDescriptor49
      // 
      this.adxExcelParameterDescriptor49.ParameterName = "func";
      // 
      // adxExcelParameterDescriptor50
      // 
      this.adxExcelParameterDescriptor50.ParameterName = "cond";
      // 
      // adxExcelFunctionDescriptor13
      // 
      this.adxExcelFunctionDescriptor13.FunctionName = "ACEX";
      this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor16);
      this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor17);
      this.adxExcelFunctionDescriptor13.ParameterDescriptors.Add(this.adxExcelParameterDescriptor18);
      // 
      // adxExcelParameterDescriptor16
      // 
      this.adxExcelParameterDescriptor16.ParameterName = "contextId";
      // 
      // adxExcelParameterDescriptor17
      // 
      this.adxExcelParameterDescriptor17.ParameterName = "itemId";
      // 
      // adxExcelParameterDescriptor18
      // 
      this.adxExcelParameterDescriptor18.ParameterName = "field";
      // 
      // adxExcelFunctionDescriptor3
      // 
      this.adxExcelFunctionDescriptor3.FunctionName = "ACEYIELD";
      this.adxExcelFunctionDescriptor3.IsVolatile = true;
      this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor4);
      this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor5);
      this.adxExcelFunctionDescriptor3.ParameterDescriptors.Add(this.adxExcelParameterDescriptor6);
      // 
      // adxExcelParameterDescriptor4
      // 
      this.adxExcelParameterDescriptor4.ParameterName = "rate";
      // 
      // adxExcelParameterDescriptor5
      // 
      this.adxExcelParameterDescriptor5.ParameterName = "flow";
      // 
      // adxExcelParameterDescriptor6
      // 
      this.adxExcelParameterDescriptor6.ParameterName = "commission";
      // 
      // adxExcelFunctionDescriptor4
      // 
      this.adxExcelFunctionDescriptor4.FunctionName = "ACEDURATION";
      this.adxExcelFunctionDescriptor4.IsVolatile = true;
      this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor7);
      this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor8);
      this.adxExcelFunctionDescriptor4.ParameterDescriptors.Add(this.adxExcelParameterDescriptor9);
      // 
      // adxExcelParameterDescriptor7
      // 
      this.adxExcelParameterDescriptor7.ParameterName = "rate";
      // 
      // adxExcelParameterDescriptor8
      // 
      this.adxExcelParameterDescriptor8.ParameterName = "flow";
      // 
      // adxExcelParameterDescriptor9
      // 
      this.adxExcelParameterDescriptor9.ParameterName = "commission";
      // 
      // bondsFunctionsCategory
      // 
      this.bondsFunctionsCategory.CategoryName = "AceBondCategory";
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor3);
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor4);
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor5);
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor6);
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor8);
      this.bondsFunctionsCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor9);
      // 
      // adxExcelFunctionDescriptor5
      // 
      this.adxExcelFunctionDescriptor5.FunctionName = "ACECONVEXITY";
      this.adxExcelFunctionDescriptor5.IsVolatile = true;
      this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor10);
      this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor11);
      this.adxExcelFunctionDescriptor5.ParameterDescriptors.Add(this.adxExcelParameterDescriptor12);
      // 
      // adxExcelParameterDescriptor10
      // 
      this.adxExcelParameterDescriptor10.ParameterName = "rate";
      // 
      // adxExcelParameterDescriptor11
      // 
      this.adxExcelParameterDescriptor11.ParameterName = "flow";
      // 
      // adxExcelParameterDescriptor12
      // 
      this.adxExcelParameterDescriptor12.ParameterName = "commission";
      // 
      // adxExcelFunctionDescriptor6
      // 
      this.adxExcelFunctionDescriptor6.FunctionName = "ACEADJVAL";
      this.adxExcelFunctionDescriptor6.IsVolatile = true;
      this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor13);
      this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor14);
      this.adxExcelFunctionDescriptor6.ParameterDescriptors.Add(this.adxExcelParameterDescriptor15);
      // 
      // adxExcelParameterDescriptor13
      // 
      this.adxExcelParameterDescriptor13.ParameterName = "rate";
      // 
      // adxExcelParameterDescriptor14
      // 
      this.adxExcelParameterDescriptor14.ParameterName = "flow";
      // 
      // adxExcelParameterDescriptor15
      // 
      this.adxExcelParameterDescriptor15.ParameterName = "commission";
      // 
      // adxExcelFunctionDescriptor8
      // 
      this.adxExcelFunctionDescriptor8.FunctionName = "ACEFLOWEX";
      this.adxExcelFunctionDescriptor8.IsVolatile = true;
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor20);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor21);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor22);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor23);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor24);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor25);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor26);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor27);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor28);
      this.adxExcelFunctionDescriptor8.ParameterDescriptors.Add(this.adxExcelParameterDescriptor29);
      // 
      // adxExcelParameterDescriptor20
      // 
      this.adxExcelParameterDescriptor20.ParameterName = "itemSymbol";
      // 
      // adxExcelParameterDescriptor21
      // 
      this.adxExcelParameterDescriptor21.ParameterName = "tax";
      // 
      // adxExcelParameterDescriptor22
      // 
      this.adxExcelParameterDescriptor22.ParameterName = "calcDate";
      // 
      // adxExcelParameterDescriptor23
      // 
      this.adxExcelParameterDescriptor23.ParameterName = "nextMontInflation";
      // 
      // adxExcelParameterDescriptor24
      // 
      this.adxExcelParameterDescriptor24.ParameterName = "inflationSet";
      // 
      // adxExcelParameterDescriptor25
      // 
      this.adxExcelParameterDescriptor25.ParameterName = "coupon";
      // 
      // adxExcelParameterDescriptor26
      // 
      this.adxExcelParameterDescriptor26.ParameterName = "nextCoupon";
      // 
      // adxExcelParameterDescriptor27
      // 
      this.adxExcelParameterDescriptor27.ParameterName = "linkAssetValue";
      // 
      // adxExcelParameterDescriptor28
      // 
      this.adxExcelParameterDescriptor28.ParameterName = "earlyRedemption";
      // 
      // adxExcelParameterDescriptor29
      // 
      this.adxExcelParameterDescriptor29.ParameterName = "price";
      // 
      // adxExcelFunctionDescriptor9
      // 
      this.adxExcelFunctionDescriptor9.FunctionName = "ACEFLOWCELL";
      this.adxExcelFunctionDescriptor9.IsVolatile = true;
      this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor30);
      this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor31);
      this.adxExcelFunctionDescriptor9.ParameterDescriptors.Add(this.adxExcelParameterDescriptor32);
      // 
      // adxExcelParameterDescriptor30
      // 
      this.adxExcelParameterDescriptor30.ParameterName = "flow";
      // 
      // adxExcelParameterDescriptor31
      // 
      this.adxExcelParameterDescriptor31.ParameterName = "line";
      // 
      // adxExcelParameterDescriptor32
      // 
      this.adxExcelParameterDescriptor32.ParameterName = "field";
      // 
      // bsCalcFunctionCategory
      // 
      this.bsCalcFunctionCategory.CategoryName = "AceOptions";
      this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor10);
      this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor14);
      this.bsCalcFunctionCategory.FunctionDescriptors.Add(this.adxExcelFunctionDescriptor15);
      // 
      // adxExcelFunctionDescriptor10
      // 
      this.adxExcelFunctionDescriptor10.FunctionName = "ACALCBS";
      this.adxExcelFunctionDescriptor10.IsVolatile = true;
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp33);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp34);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp35);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp36);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp37);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp38);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp39);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp40);
      this.adxExcelFunctionDescriptor10.ParameterDescriptors.Add(this.adxExcelBScalcParamDescp41);
      // 
      // adxExcelBScalcParamDescp33
      // 
      this.adxExcelBScalcParamDescp33.ParameterName = "greek";
      // 
      // adxExcelBScalcParamDescp34
      // 
      this.adxExcelBScalcParamDescp34.ParameterName = "isCall";
      // 
      // adxExcelBScalcParamDescp35
      // 
      this.adxExcelBScalcParamDescp35.ParameterName = "strike";
      // 
      // adxExcelBScalcParamDescp36
      // 
      this.adxExcelBScalcParamDescp36.ParameterName = "days";
      // 
      // adxExcelBScalcParamDescp37
      // 
      this.adxExcelBScalcParamDescp37.ParameterName = "sigma";
      // 
      // adxExcelBScalcParamDescp38
      // 
      this.adxExcelBScalcParamDescp38.ParameterName = "interest";
      // 
      // adxExcelBScalcParamDescp39
      // 
      this.adxExcelBScalcParamDescp39.ParameterName = "stkprice";
      // 
      // adxExcelBScalcParamDescp40
      // 
      this.adxExcelBScalcParamDescp40.ParameterName = "baseAssetInterest";
      // 
      // adxExcelBScalcParamDescp41
      // 
      this.adxExcelBScalcParamDescp41.ParameterName = "multi";
      // 
      // adxExcelFunctionDescriptor14
      // 
      this.adxExcelFunctionDescriptor14.FunctionName = "ACEBSFIND";
      this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor19);
      this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor37);
      this.adxExcelFunctionDescriptor14.ParameterDescriptors.Add(this.adxExcelParameterDescriptor38);
      // 
      // adxExcelParameterDescriptor19
      // 
      this.adxExcelParameterDescriptor19.ParameterName = "item";
      // 
      // adxExcelParameterDescriptor37
      // 
      this.adxExcelParameterDescriptor37.ParameterName = "jumpStrike";
      // 
      // adxExcelParameterDescriptor38
      // 
      this.adxExcelParameterDescriptor38.ParameterName = "jumpExpiration";
      // 
      // adxExcelFunctionDescriptor15
      // 
      this.adxExcelFunctionDescriptor15.FunctionName = "ACEATM";
      this.adxExcelFunctionDescriptor15.ParameterDescriptors.Add(this.adxExcelParameterDescriptor39);
      this.adxExcelFunctionDescriptor15.ParameterDescriptors.Add(this.adxExcelParameterDescriptor40);
      // 
      // adxExcelParameterDescriptor39
      // 
      this.adxExcelParameterDescriptor39.ParameterName = "baseAsset";
      // 
      // adxExcelParameterDescriptor40
      // 
      this.adxExcelParameterDescriptor40.ParameterName = "expirationType";
      // 
      // adxExcelParameterDescriptor42
      // 
      this.adxExcelParameterDescriptor42.ParameterName = "stage";
      // 
      // XLLModule
      // 
      this.AddinName = "AceExcelAddIn";
    }

    public override System.ComponentModel.IContainer GetContainer()
    {
      if (this.components == null)
      {
        this.components = new System.ComponentModel.Container();
      }
      return this.components;
    }

    [System.Runtime.InteropServices.ComRegisterFunction()]
    public static void RegisterXLL(System.Type t)
    {
      AddinExpress.MSO.ADXXLLModule.RegisterXLLInternal(t);
    }

    [System.Runtime.InteropServices.ComUnregisterFunction()]
    public static void UnregisterXLL(System.Type t)
    {
      AddinExpress.MSO.ADXXLLModule.UnregisterXLLInternal(t);
    }
    
    public Microsoft.Office.Interop.Excel._Application ExcelApp
    {
      get
      {
        return this.HostApplication as Microsoft.Office.Interop.Excel._Application;
      }
    }

    internal static class XLLContainer {
        internal static XLLModule Module {
            get {
                return AddinExpress.MSO.ADXXLLModule.CurrentInstance as XLLModule;
            }
        }

        public static object ACE(object item, string field) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "Ace", item, field));
        }

        public static object ACEX(object itemId, object contextId, string field) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "AceX", itemId, contextId, field));
        }
        
        public static object ACECAPTION(string field) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "AceCaption", field));
        }

        public static object ACELIST(object clusterStr, int itemno, [System.Runtime.InteropServices.Optional]int maxitems,
            [System.Runtime.InteropServices.Optional]string field) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, GetParameters("ACELIST", clusterStr.ToString(), itemno, maxitems, field)));
        }

        public static object ACEGRID(object clusterStr, int itemno, [System.Runtime.InteropServices.Optional]int maxitems,
            [System.Runtime.InteropServices.Optional]string field) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, GetParameters("ACEGRID", clusterStr.ToString(), itemno, maxitems, field)));
        }

        public static object ACECONTEXT(object clusterStr, [System.Runtime.InteropServices.Optional]string param) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, GetParameters("ACECONTEXT", clusterStr.ToString(), param)));
        }

        public static object ACECLUSTER(object clusterStr) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACECLUSTER", clusterStr));
        }
        public static object ACETRADE(object item, [System.Runtime.InteropServices.Optional]object row, 
                        [System.Runtime.InteropServices.Optional]string field, [System.Runtime.InteropServices.Optional]string stage) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACETRADE", item, row, field, stage));
        }
        public static object ACETRADESTAT(object item, [System.Runtime.InteropServices.Optional]string field,
                [System.Runtime.InteropServices.Optional]string func, [System.Runtime.InteropServices.Optional]string cond,
                [System.Runtime.InteropServices.Optional]string precond) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACETRADESTAT", item, field, func, cond, precond));
        }

        public static object ACOREPROP(string prop) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACOREPROP", prop));
        }

        public static object ACESTAT(object clusterStr, string fieldName, string funcName, string field2Name) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        GetParameters("ACESTAT", clusterStr.ToString(), fieldName, funcName, field2Name)));
        }

        public static object ACEPARAM(string symbol, string param) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACEPARAM", symbol, param));
        }

        public static object ACEFIELDINFO(string field, string prop) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACEFIELDINFO", field, prop));
        }
        public static object ACELOOKUP(object cluster, object field, object val, object stat, object outfield) {
            return Check(Module.CallWorksheetFunction(
                        AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                        "Solvelin.AceRTDServer", "", "AceFunction", "ACELOOKUP", cluster, field, val, stat, outfield));
        }

        public static object ACALCBS([System.Runtime.InteropServices.Optional]string greek, object isCall,
                    object strike, object days, object sigma, object interest, object stkprice,
                    [System.Runtime.InteropServices.Optional]object baseAssetInterest, [System.Runtime.InteropServices.Optional]object multi)
        {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBS",
                    greek, isCall, strike, days, sigma, interest, stkprice, baseAssetInterest, multi));
        }

        public static object ACEBSFIND(object item, [System.Runtime.InteropServices.Optional]string jumpStrike,
                     [System.Runtime.InteropServices.Optional]string jumpExpiration) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEBSFIND",
                    item, jumpStrike, jumpExpiration));
        }
        public static object ACALCBSIMPV(object price, object iscall,
                    object strike, object days, object irate, object stkprice,
                    [System.Runtime.InteropServices.Optional]object baseIrate, [System.Runtime.InteropServices.Optional]object mult) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBSIMPV",
                    price, iscall, strike, days, irate, stkprice, baseIrate, mult));
        }
        
        public static object ACALCBSIMPS(object price, object iscall,
                    object strike, object days, object sigma, object irate, [System.Runtime.InteropServices.Optional]object baseIrate,
                    [System.Runtime.InteropServices.Optional]object mult) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACALCBSIMPS",
                    price, iscall, strike, days, sigma, irate, baseIrate, mult));
        }

        public static object ACEATM(string baseAsset, [System.Runtime.InteropServices.Optional]string expirationType, [System.Runtime.InteropServices.Optional]string optKind) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEATM", baseAsset, expirationType, optKind));
        }

        public static object ACEBOND(object item, object field, [System.Runtime.InteropServices.Optional]object rate,
                    [System.Runtime.InteropServices.Optional]object calcDate,
                    [System.Runtime.InteropServices.Optional]object coupon,
                    [System.Runtime.InteropServices.Optional]object nvc,
                    [System.Runtime.InteropServices.Optional]object nminf,
                    [System.Runtime.InteropServices.Optional]object linkedAsset,
                    [System.Runtime.InteropServices.Optional]object tax,
                    [System.Runtime.InteropServices.Optional]object commission,
                    [System.Runtime.InteropServices.Optional]object taxMode,
                    [System.Runtime.InteropServices.Optional]object buyer,
                    [System.Runtime.InteropServices.Optional]object infsetName) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", @"ACEBOND", item,
                    field, rate, FixDateTimeToString(calcDate),
                    coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
        }

        public static object ACEFLOWCELL(object item, object row, object field,
                    [System.Runtime.InteropServices.Optional]object rate,
                    [System.Runtime.InteropServices.Optional]string calcDate,
                    [System.Runtime.InteropServices.Optional]object coupon,
                    [System.Runtime.InteropServices.Optional]object nvc,
                    [System.Runtime.InteropServices.Optional]object nminf,
                    [System.Runtime.InteropServices.Optional]object linkedAsset,
                    [System.Runtime.InteropServices.Optional]object tax,
                    [System.Runtime.InteropServices.Optional]object commission,
                    [System.Runtime.InteropServices.Optional]object taxMode,
                    [System.Runtime.InteropServices.Optional]object buyer,
                    [System.Runtime.InteropServices.Optional]object infsetName) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEFLOWCELL", item, row, field,
                    rate, FixDateTimeToString(calcDate), coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
        }
        public static object ACENS(object item, object tau, object beta1, object beta2, object beta3,
                    [System.Runtime.InteropServices.Optional]object rate,
                    [System.Runtime.InteropServices.Optional]string calcDate,
                    [System.Runtime.InteropServices.Optional]object coupon,
                    [System.Runtime.InteropServices.Optional]object nvc,
                    [System.Runtime.InteropServices.Optional]object nminf,
                    [System.Runtime.InteropServices.Optional]object linkedAsset,
                    [System.Runtime.InteropServices.Optional]object tax,
                    [System.Runtime.InteropServices.Optional]object commission,
                    [System.Runtime.InteropServices.Optional]object taxMode,
                    [System.Runtime.InteropServices.Optional]object buyer,
                    [System.Runtime.InteropServices.Optional]object infsetName) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACENS", item, tau, beta1, beta2, beta3,
                    rate, FixDateTimeToString(calcDate), coupon, nvc, nminf, linkedAsset, tax, commission, taxMode, buyer, infsetName));
        }
        public static object ANSDISC(object years, object tau, object beta1,
                                     object beta2, object beta3)
        {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ANSDISC", years, tau, beta1, beta2, beta3));
        }

        public static object ACEFLOWF(object item, object row, object field, [System.Runtime.InteropServices.Optional]object row2,
                       [System.Runtime.InteropServices.Optional]object infsetName) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEFLOWF", item, row, field, row2, infsetName));
        }
        public static object ACEYIELD(object item, [System.Runtime.InteropServices.Optional]object rate,
                    [System.Runtime.InteropServices.Optional]string calcDate,
                    [System.Runtime.InteropServices.Optional]object tax,
                    [System.Runtime.InteropServices.Optional]object commission) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEYIELD", item,
                    rate, FixDateTimeToString(calcDate), tax, commission));
        }

        public static object ACEFIN(object item, object field, [System.Runtime.InteropServices.Optional]string finkind, [System.Runtime.InteropServices.Optional]object findate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACEFIN", item, field, finkind, FixDateTimeToString(findate)));
        }
        public static object ACALCINF(object date) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                    "Solvelin.AceRTDServer", "", "AceFunction", "ACALCINF", FixDateTimeToString(date)));
        }

        static double OADate01011970 = 25569;

        private static object FixDateTimeToString(object o) {
            if (o == null)
                return "";
            if (o is DateTime) {
                DateTime d = (DateTime)o;
                return d.ToString("dd/MM/yy HH:mm:ss");
            } else if (o is double) {
                double db = (double)o;
                if (db >= OADate01011970) {
                    DateTime d = DateTime.FromOADate(db);
                    return d.ToString("dd/MM/yy HH:mm:ss");
                }
            } else if (o is string) {
                string s = (string)o;
                if (s.ToLower() == "rt")
                    return "rt";
                DateTime d;
                double db;
                if (DateTime.TryParse(s, out d)) {
                    return d.ToString("dd/MM/yy HH:mm:ss");
                } else if (double.TryParse(s, out db)) {
                    if (db >= OADate01011970) {
                        d = DateTime.FromOADate(db);
                        return d.ToString("dd/MM/yy HH:mm:ss");
                    }
                }
            }
            return o;
        }

        private static object[] GetParameters(string funcName, string longStr, params object[] otherArgs) {
            const int STR_PART_LEN = 254;
            int len = longStr.Length;
            int strParams = len/(STR_PART_LEN + 1) + 1;
            int funcParams = 4;
            object[] o = new object[funcParams + strParams + otherArgs.Length];
            o[0] = "Solvelin.AceRTDServer";
            o[1] = "";
            o[2] = "AceFunction";
            o[3] = funcName;
            if(strParams == 1) {
                o[funcParams] = longStr;
            } else {
                int start = 0;
                for(int i = 0; i < strParams; i++) {
                    if(i == strParams - 1) {
                        o[funcParams + i] = longStr.Substring(start);
                    } else {
                        o[funcParams + i] = longStr.Substring(start, STR_PART_LEN) + "&";
                    }
                    start += STR_PART_LEN;
                }
            }
            otherArgs.CopyTo(o, funcParams + strParams);
            return o;
        }

        private static object Check(object val) {
            if (!(val is string)) return val;
            var s = (string)val;
            if (string.IsNullOrEmpty(s))
                return val;
            if (s[0] != '#') 
                return val;
            switch(s) {
            case "#NA":
            case "#N/A":
                return AddinExpress.MSO.ADXExcelError.xlErrorNA;
            case "#DIV0":
            case "#DIV/0!" :
                return AddinExpress.MSO.ADXExcelError.xlErrorDiv0;
            case "#NULL!" :
            case "#NULL" :
                return AddinExpress.MSO.ADXExcelError.xlErrorNull;
            case "#VALUE!" :
            case "#VALUE" :
                return AddinExpress.MSO.ADXExcelError.xlErrorValue;
            case "#REF" :
            case "#REF!" :
                return AddinExpress.MSO.ADXExcelError.xlErrorRef;
            case "#NAME" :
            case "#NAME?" :
                return AddinExpress.MSO.ADXExcelError.xlErrorName;
            case "#NUM" :
            case "#NUM!" :
                return AddinExpress.MSO.ADXExcelError.xlErrorNum;
            }
            return val;
        }
        
        private static bool IsCycleParam(string sdate, string field) {
            return !string.IsNullOrEmpty(sdate) && !string.IsNullOrEmpty(field);
        }
        
        
        public static object ACEHISTRATE(object itemId, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, "Solvelin.AceRTDServer", "", "AceFunction", "AceHistRate", itemId, FixDateTimeToString(sdate)));
        }

        public static object ACEHIST(object itemId, string cycle, [System.Runtime.InteropServices.Optional]string sdate, [System.Runtime.InteropServices.Optional]string field) {
            if(!IsCycleParam(sdate, field)) {
                field = sdate;
                sdate = cycle;
                cycle = string.Empty;
            }
            var o = new object[] { "Solvelin.AceRTDServer", "", "AceFunction", "AceHist", itemId, cycle, FixDateTimeToString(sdate), field };
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, o));
        }
        
        public static object ACEHISTDAYS(object itemId, [System.Runtime.InteropServices.Optional]string cycle, [System.Runtime.InteropServices.Optional]string sdate, [System.Runtime.InteropServices.Optional]string field) {
            if(!IsCycleParam(sdate, field)) {
                field = sdate;
                sdate = cycle;
                cycle = string.Empty;
            }
            var o = new object[] { "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTDAYS", itemId, cycle, FixDateTimeToString(sdate), field };
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, o));
        }
        public static object ACEHISTDATE(object itemId, [System.Runtime.InteropServices.Optional]string cycle, [System.Runtime.InteropServices.Optional]string sdate, [System.Runtime.InteropServices.Optional]string field) {
            if (!IsCycleParam(sdate, field))
            {
                field = sdate;
                sdate = cycle;
                cycle = string.Empty;
            }
            var o = new object[] { "Solvelin.AceRTDServer", "", "AceFunction", "ACEHISTDATE", itemId, cycle, FixDateTimeToString(sdate), field };
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD, o));
        }
        
        public static object ACEHISTSTAT(object itemId, string cycle, string field, string func, [System.Runtime.InteropServices.Optional]string date1, [System.Runtime.InteropServices.Optional]string date2) {
            if(!IsCycleParam(date1, field) && !string.IsNullOrEmpty(date2)) {
                date2 = date1;
                date1 = func;
                func = field;
                field = cycle;
                cycle = string.Empty;
            }
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"ACEHISTSTAT", itemId, cycle, field, func, FixDateTimeToString(date1), FixDateTimeToString(date2)));
        }

        public static object ACEHISTSTUDY(object itemId, string formula, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"ACEHISTSTUDY", itemId, formula, FixDateTimeToString(sdate)));
        }
        
        public static object WMACD(object itemId, string p1, string p2, string p3, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WMACD", itemId, p1, p2, p3, FixDateTimeToString(sdate)));
        }
        public static object WXMACD(object itemId, string dataKind, string p1, string p2, string p3, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXMACD", itemId, dataKind, p1, p2, p3, FixDateTimeToString(sdate)));
        }
        public static object WMA(object itemId, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WMA", itemId, p1, FixDateTimeToString(sdate)));
        }
        public static object WXMA(object itemId, string dataKind, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXMA", itemId, dataKind, p1, FixDateTimeToString(sdate)));
        }
        public static object WRSI(object itemId, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WRSI", itemId, p1, FixDateTimeToString(sdate)));
        }
        public static object WXRSI(object itemId, string dataKind, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXRSI", itemId, dataKind, p1, FixDateTimeToString(sdate)));
        }
        public static object WEMA(object itemId, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WEMA", itemId, p1, FixDateTimeToString(sdate)));
        }
        public static object WXEMA(object itemId, string dataKind, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXEMA", itemId, dataKind, p1, FixDateTimeToString(sdate)));
        }
        public static object WOBV(object itemId, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WOBV", itemId, p1, FixDateTimeToString(sdate)));
        }
        public static object WXOBV(object itemId, string dataKind, string p1, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXOBV", itemId, dataKind, p1, FixDateTimeToString(sdate)));
        }

        public static object WBOLU(object itemId, string p1, string p2, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WBOLU", itemId, p1, p2, FixDateTimeToString(sdate)));
        }
        public static object WXBOLU(object itemId, string dataKind, string p1, string p2, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXBOLU", itemId, dataKind, p1, p2, FixDateTimeToString(sdate)));
        }
        public static object WBOLL(object itemId, string p1, string p2, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WBOLL", itemId, p1, p2, FixDateTimeToString(sdate)));
        }
        public static object WXBOLL(object itemId, string dataKind, string p1, string p2, [System.Runtime.InteropServices.Optional]string sdate) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"WXBOLL", itemId, dataKind, p1, p2, FixDateTimeToString(sdate)));
        }
        
        public static object ACEBUTTON(string caption, string kind, string fileName, [System.Runtime.InteropServices.Optional]object arg1, [System.Runtime.InteropServices.Optional]object arg2, [System.Runtime.InteropServices.Optional]object arg3, [System.Runtime.InteropServices.Optional]object arg4, [System.Runtime.InteropServices.Optional]object arg5, [System.Runtime.InteropServices.Optional]object arg6, [System.Runtime.InteropServices.Optional]object arg7) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"ACEBUTTON", caption, kind, fileName, arg1, arg2, arg3, arg4, arg5, arg6, arg7));
        }

        public static object NorvaNo([System.Runtime.InteropServices.Optional]object cmd1, [System.Runtime.InteropServices.Optional]object cmd2, [System.Runtime.InteropServices.Optional]object cmd3, [System.Runtime.InteropServices.Optional]object cmd4, [System.Runtime.InteropServices.Optional]object cmd5) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"NORVANO", cmd1, cmd2, cmd3, cmd4, cmd5));
        }

        public static object AceXLL([System.Runtime.InteropServices.Optional]object cmd1) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"ACEXLL", cmd1));
        }

        public static object DOFIORDER(object op, object amount, object asset, object rate, [System.Runtime.InteropServices.Optional]object instructions) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"DOFIORDER", op, amount, asset, rate, instructions));
        }

        public static object DOFIRUNTIME() {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"DOFIRUNTIME"));
        }

        public static object DOFIORDERSTATUS(object account, object source, object field) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"DOFIORDERSTATUS", account, source, field));
        }
        
        public static object ACESTYLE(object value, object stance, [System.Runtime.InteropServices.Optional]object relVal, [System.Runtime.InteropServices.Optional]object pct) {
            return Check(Module.CallWorksheetFunction(AddinExpress.MSO.ADXExcelWorksheetFunction.RTD,
                "Solvelin.AceRTDServer", "", "AceFunction", @"ACESTYLE", value, stance, relVal, pct));
        }
    }
  }
}
