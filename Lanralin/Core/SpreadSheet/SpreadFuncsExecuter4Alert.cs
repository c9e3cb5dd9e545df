/*
 * Backs the alert-related spreadsheet functions and gathers what one sheet calculation declares
 * into a shared AlertFuncsGroup. NewAlert, AcePrev, AlertMatch and the AlertParamBase overrides
 * all write into that group, and callers read it back through the AlertFuncsGroup property. The
 * Workbook property, when set, supplies the formula text recorded with each parameter. To learn
 * which item/field pairs a calculation reads, call CacheItemsToListen, run the calculation, then
 * call GetItemsToListen. In between, every GetValue call records its pair under a lock on the pair
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Lanralin.SpreadSheet;
using System.Text.RegularExpressions;
using FarPoint.CalcEngine;


namespace Lanralin.Core.SpreadSheet
{
    public class SpreadFuncsExecuter4Alert : SpreadFuncsExecuter
    {
        /// <summary>
        /// While true, each GetValue call records its item/field pair. CacheItemsToListen turns it
        /// on and GetItemsToListen turns it off.
        /// </summary>
        public bool m_IsCacheItems;
        private AlertFuncsGroup m_AlertFuncsGroup;
        /// <summary>
        /// Pairs read during recording. Tuple equality compares its components, so a repeated read
        /// adds nothing. Every access to the set locks on the set itself.
        /// </summary>
        private HashSet<Tuple<Item, Field>> m_ItemFieldPairs;

        public SpreadFuncsExecuter4Alert(ICoreServer coreServ, string userId)
            : base(coreServ, userId)
        {
            // Starts with the empty item rather than null, so base code that reads ActiveItem has
            // a value before any item is assigned.
            ActiveItem = Item.Empty;
            m_AlertFuncsGroup = new AlertFuncsGroup();
            m_ItemFieldPairs = new HashSet<Tuple<Item, Field>>();
        }

        #region Public Properties
        public AlertFuncsGroup AlertFuncsGroup
        {
            get { return m_AlertFuncsGroup; }
        }
        public IWorkbook Workbook
        {
            get;
            set;
        }
        /// <summary>
        /// Hands the group the previous cell values that AcePrev and AnyPrevValue work against.
        /// Does nothing when the group is missing.
        /// </summary>
        public void SetPrevValuesCollection(Dictionary<string, object> prevCellsValues)
        {
            if (m_AlertFuncsGroup != null)
                m_AlertFuncsGroup.PrevCellsValues = prevCellsValues;
        }
        #endregion

        #region Invocation
        /// <summary>
        /// Returns null when no argument is given. Returns NotAvailable when the cell context does
        /// not parse to a cell. Otherwise the group's SetPrevValue decides the result.
        /// </summary>
        public override object AcePrev(string cellContext, object[] args)
        {
            if (m_AlertFuncsGroup == null || args.Length == 0)
                return null;
            if (ParseCellContext(cellContext).Equals(CellLocation.None))
                return CalcError.NotAvailable;
            return m_AlertFuncsGroup.SetPrevValue(cellContext, args[0]);
        }

        /// <summary>
        /// Works in two modes chosen by the group's NeedToRegister flag. When registration is not
        /// needed, only the current value is refreshed. When it is needed, a template is built from
        /// args 2 to 5 and stored per cell.
        /// </summary>
        public override object NewAlert(string cellContext, object[] args)
        {
            if (m_AlertFuncsGroup == null)
                return null;

            bool? value = null;
            double miscVal = 0;
            // A conversion failure in either of the first two arguments is swallowed. The value
            // then stays null and miscVal stays 0, and both are used as they are.
            try
            {
                if (!SpreadTypeConvert.IsErrorr(args[0]))
                    value = SpreadTypeConvert.ToBool(args[0]);
                if (!SpreadTypeConvert.IsErrorr(args[1]))
                    miscVal = SpreadTypeConvert.ToDouble(args[1]);
            }
            catch { }
            // Refresh mode returns the converted boolean, or CalcError.Value when the condition
            // could not be converted.
            if (!m_AlertFuncsGroup.NeedToRegister)
            {
                m_AlertFuncsGroup.SetValue(value, miscVal);
                if (value.HasValue)
                    return value.Value;

                return CalcError.Value;
            }

            CellLocation cell = ParseCellContext(cellContext);
            bool previouslyOccuredAs = m_AlertFuncsGroup.AnyPrevValue;
            string condition = SpreadTypeConvert.ToString(args[2]);
            string caption = SpreadTypeConvert.ToString(args[3]);
            string extInfo = SpreadTypeConvert.ToString(args[4]);

            bool dismissable = false;
            if (args.Length > 5)
                dismissable = SpreadTypeConvert.ToBool(args[5]);

            // A dismissable alert is always treated as having occurred before, whatever
            // AnyPrevValue said.
            previouslyOccuredAs |= dismissable;
            AlertTemplateInfo ti = new AlertTemplateInfo(condition, previouslyOccuredAs, caption, extInfo, dismissable);
            m_AlertFuncsGroup.RegisterNewAlert(cell, value, miscVal, ti);

            // Registration mode returns descriptive text rather than the boolean. It is built by
            // GetDefaultValue from the outcome and the caption.
            return GetDefaultValue(ti, value);
        }

        public override object AlertMatch(string cellContext, object[] args)
        {
            if (m_AlertFuncsGroup == null || args.Length != 1)
                return null;

            string pattern = SpreadTypeConvert.ToString(args[0]);
            if (string.IsNullOrEmpty(pattern))
                return null;

            // The value returned is read back from the group after assignment, not the raw
            // pattern. Null or empty patterns leave the existing condition untouched.
            m_AlertFuncsGroup.ClusterCondition = pattern;
            return m_AlertFuncsGroup.ClusterCondition;
        }

        /// <summary>
        /// Builds a short summary from a multi-line caption, walking lines from the last one
        /// upward. Only lines that start with "+" and a tab and have at least three tab-separated
        /// parts count. The part after the marker is the metric key, and the parts that follow are
        /// its entries. With maxEntries 2 and maxLines 2, the lines "+\tcpu\t5\t6", "+\tcpu\t7",
        /// "+\tmem\t9" give "9   ; 7   ". The cpu line nearest the end wins, and the earlier cpu
        /// line is never reached.
        /// </summary>
        public override object AlertACalcDiffCaption(string cellContext, object[] args)
        {
            if (args.Length == 0)
                return "";

            string caption = SpreadTypeConvert.ToString(args[0]);
            int maxEntries = 1;
            if (args.Length > 1)
                maxEntries = Math.Max(SpreadTypeConvert.ToInt(args[1]), 1);

            int maxLines = 1;
            if (args.Length > 2)
                maxLines = Math.Max(SpreadTypeConvert.ToInt(args[2]), 1);
            bool includeMyallCaptions = false;
            if (args.Length > 3)
                includeMyallCaptions = SpreadTypeConvert.ToString(args[3]) != ""; ;

            string[] lines = caption.Split(new string[] { Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries);

            StringBuilder sb = new StringBuilder();
            int lastLine = lines.Length - 1;
            int usedLines = 0;
            HashSet<string> metrics = new HashSet<string>();
            usedLines = 0;
            while (lastLine >= 0 && usedLines < maxLines)
            {
                string line = lines[lastLine];
                if (Regex.IsMatch(line, @"^([\+\*-])\t") && line[0] == '+')
                {
                    string[] arr = line.Split(new string[] { "\t" },
                        StringSplitOptions.RemoveEmptyEntries);
                    if (arr.Length >= 3)
                    {
                        // Unless the fourth argument is a non-empty string, only the first line
                        // met for each metric key is used. Because the walk runs backward, that is
                        // the line nearest the end.
                        if (includeMyallCaptions || !metrics.Contains(arr[1]))
                        {
                            metrics.Add(arr[1]);
                            StringBuilder sb2 = new StringBuilder();
                            // Takes at most maxEntries entries, starting after the marker and the
                            // key, each followed by three spaces.
                            for (int j = 2; j < arr.Length && j < maxEntries + 2; j++)
                            {
                                sb2.Append(arr[j]);
                                sb2.Append("   ");
                            }
                            if (sb2.Length != 0)
                            {
                                if (sb.Length > 0)
                                    sb.Append("; ");
                                sb.Append(sb2.ToString());
                                usedLines++;
                            }
                        }
                    }
                }

                lastLine--;
            }

            // A fixed suffix is added when the walk stopped with lastLine above zero and something
            // was written.
            if (lastLine > 0 && sb.Length > 0)
                sb.Append(" ועוד");
            return sb.ToString();
        }

        #endregion
        /// <summary>
        /// Null means the condition value could not be converted, and a fixed error word is shown
        /// in its place.
        /// </summary>
        protected Object GetDefaultValue(AlertTemplateInfo ti, bool? occur)
        {
            return string.Format("{0} = {1} 'התראה'",
                occur.HasValue ? occur.Value.ToString() : "שגיאה!",
                ti.Caption);
        }

        /// <summary>
        /// Argument layout: args[0] is the parameter id, and args[1] is the default value, where an
        /// empty string becomes null. Later arguments pair up by position with propsName. A name
        /// with no matching argument maps to null. The property dictionary exists only when more
        /// than two arguments are passed.
        /// </summary>
        protected override Object AlertParamBase(string cellContext, AlertParamKind alertType, Object[] args, params string[] propsName)
        {
            System.Diagnostics.Trace.Assert(alertType != AlertParamKind.None);

            //args[0] = alert parameter
            //args[1] = default alert Value
            //the rest parameters shoud be alert properties with values
            if (args == null || args.Length < 1)
                throw new AceException(string.Format("Bad numer of parameter ,expect at least 2: Id and default value"));
            Object id = args[0];
            string value = null;

            if (args.Length > 1)
            {
                value = args[1].ToString();
                if (value == string.Empty)
                    value = null;
            }

            Dictionary<string, string> customProps = null;
            if (args.Length > 2)
            {
                customProps = new Dictionary<string, string>();
                for (int i = 0; i < propsName.Length; i++)
                {
                    string name = propsName[i];
                    Object value2 = null;
                    if (args.Length > 2 + i)
                        value2 = args[i + 2];
                    customProps.Add(name, value2 == null ? null : value2.ToString());
                }
            }
            CellLocation cell = ParseCellContext(cellContext);
            string formula = null;
            if (Workbook != null)
                formula = Workbook.ActiveSheetData.GetCellFormula(cell);
            AlertParameter param = new AlertParameter(cellContext, alertType, id, value, formula, customProps);
            // The raw value is converted to its runtime form before registration, so the group
            // stores the resolved object.
            SetParamWithRtData(param);
            m_AlertFuncsGroup.RegisterNewParameter(cell, param);
            return param.Value4Sheet;
        }
        /// <summary>
        /// Replaces the parameter's raw value with a server-resolved object, chosen by its kind. A
        /// null value is left alone. For Item and Field kinds, a failed lookup keeps the original
        /// value.
        /// </summary>
        public void SetParamWithRtData(AlertParameter param)
        {
            object val = param.Value;
            if (val == null)
                return;
            switch (param.ParameterKind)
            {
                case AlertParamKind.Item:
                    ItemInfo ii = CoreServ.GetItemInfo(param.Value.ToString(), UserId);
                    if (ii != null)
                        param.Value = ii;
                    break;
                case AlertParamKind.Field:
                    FieldInfo fi = CoreServ.GetFieldInfo(param.Value.ToString(), UserId);
                    // Stores a new FieldInfo built from the looked-up one rather than the
                    // looked-up instance itself.
                    if (fi != null)
                        param.Value = new FieldInfo(fi);
                    break;
                case AlertParamKind.Operator:
                    param.Value = AceOperator.Parse(param.Value.ToString());
                    break;
                // For Value parameters, the "field" property names the field whose formatter and
                // data type apply. If the conversion to that data type throws, the value is kept
                // unconverted.
                case AlertParamKind.Value:
                    string field = param.GetProperty("field");
                    if (!string.IsNullOrEmpty(field))
                    {
                        fi = CoreServ.GetFieldInfo(field, UserId);
                        if (fi != null)
                        {
                            param.Formatter = fi.Formatter;

                            if (param.Value != null)
                            {
                                try
                                {
                                    param.Value = Convert.ChangeType(param.Value, fi.DataType);
                                }
                                catch { }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Empties the recorded pairs and starts recording. It must come before the calculation
        /// whose reads should be collected.
        /// </summary>
        public void CacheItemsToListen()
        {
            lock (m_ItemFieldPairs)
            {
                m_ItemFieldPairs.Clear();
                m_IsCacheItems = true;
            }
        }
        /// <summary>
        /// Returns a copy of the recorded pairs and stops recording, all under the same lock. Later
        /// reads therefore neither add to nor change the returned list.
        /// </summary>
        public List<Tuple<Item, Field>> GetItemsToListen()
        {
            lock (m_ItemFieldPairs)
            {
                var result = new List<Tuple<Item, Field>>(m_ItemFieldPairs);
                m_IsCacheItems = false;
                return result;
            }
        }

        /// <summary>
        /// Reads the value through the core server. The pair is recorded only after the read
        /// succeeds, so a throwing read is not listened to. Item results are reduced to their
        /// Symbol. Any exception is logged, and the method returns false with result still null.
        /// </summary>
        protected  override bool GetValue(Item item, Field field, Context context, out object result)
        {
            result = null;
            try
            {
                object v = CoreServ.GetData(UserId, item, field, context);
                if (m_IsCacheItems)
                    OnFieldItemListChanged(item, field);
                if (v is Item)
                    result = (v as Item).Symbol;
                else
                    result = v;
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                return false;
            }
        }



        private void OnFieldItemListChanged(Item item, Field field)
        {
            Tuple<Item, Field> ifPair = new Tuple<Item, Field>(item, field);
            lock (m_ItemFieldPairs)
            {
                if (m_ItemFieldPairs.Contains(ifPair))
                    return;
                m_ItemFieldPairs.Add(ifPair);
            }
        }
    }
}
