/*
 * Describes one calculator parameter: its group id, symbol, caption, data type and a list of
 * parameter paths. Only DataType has a public setter; the other values are fixed at construction.
 * BaseCalculator.DefineParamater creates these objects and keeps them in its ParametersList.
 */
using System;
using System.Collections.Generic;

namespace Lanralin.Core.Calculator
{
    public class CalculatorParamInfo
    {
        private Type m_DataType;
        private string m_Caption;
        private string m_ParamGroupId;
        private string m_Symbol;
        private List<ParameterPath> m_Pathes;

        public CalculatorParamInfo(string paramGroupId, string symbol, string caption, Type dataType, List<ParameterPath> pathes)
        {
            m_ParamGroupId = paramGroupId;
            m_Symbol = symbol;
            m_Caption = caption;
            m_DataType = dataType;
            m_Pathes = pathes;
        }

        public Type DataType
        {
            set { m_DataType = value; }
            get { return m_DataType; }
        }

        public string Caption
        {
            get { return m_Caption; }
            private set { m_Caption = value; }
        }

        public string ParamGroupId
        {
            get { return m_ParamGroupId; }
            private set { m_ParamGroupId = value; }
        }

        /// <summary>
        /// Compared case-sensitively by BaseCalculator.GetCalculatorParamInfo.
        /// </summary>
        public string Symbol
        {
            get { return m_Symbol; }
            private set { m_Symbol = value; }
        }
    }
}
