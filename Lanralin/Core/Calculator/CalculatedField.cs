/*
 * Output column of a calculator: a FieldInfo of kind "userformula" that remembers its owning
 * calculator and its slot in that calculator's output row. BaseCalculator.DefineField creates it
 * with the next free index and calls Set on redefinition, which changes caption, type and
 * formatter but never the index.
 */
using System;

namespace Lanralin.Core.Calculator
{
    public class CalculatedField : FieldInfo
    {
        public CalculatedField(BaseCalculator calculator, string symbol, string nameSpace, int index, string name, string header, Type dataType, Formatter formatter) :this(calculator, symbol, nameSpace, index, name, header, dataType, formatter, false)
        {
            
        }

        public CalculatedField(BaseCalculator calculator, string symbol, string nameSpace, int index, string name, string header, Type dataType, Formatter formatter, bool isInternal) :
        
                    base(symbol, nameSpace, name, header, "userformula", dataType, formatter,null, isInternal)
        {
            if (string.IsNullOrEmpty(symbol))
                throw new AceException("A symbol of a CalculatedField can't be null or empty.");
            BaseCalculator = calculator;
            // Index into the object[] row that GetOutput reads and SetOutput writes.
            m_OutParamIndex = index;
        }

        internal void Set(string name, Type dataType, Formatter formatter)
        {
            Name = name;
            DataType = dataType;
            Formatter = formatter;
        }

        public BaseCalculator BaseCalculator { get; private set; }
        public int OutParamIndex => m_OutParamIndex;

        private int m_OutParamIndex;
    }
}
