using System;
using System.Linq;
using System.Diagnostics;
using Lanralin;
namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// Base for calculators whose fields are defined with the DefineScalar() method.
    /// </summary>
    public  abstract class ScalarsCalculator : BaseCalculator
    {
        /// <summary>
        /// Every implementation class has to call this constructor with its own parameters.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        public ScalarsCalculator(string name, string description)
            : base(name, null, description, null)
        {
        }

        /// <summary>
        /// You need to call this method multiple times
        /// ,by the count you want to define, in your constructor.
        /// </summary>
        /// <param name="symbol">Field symbol. like "foofield"</param>
        /// <param name="name">Field long/display name.</param>
        /// <param name="dataType">Value type of this field like typeof(int).</param>
        /// <param name="formatter">Formatter of this field.</param>
        public void DefineScalar(string symbol, string name, Type dataType, Formatter formatter)
        {
            // Symbols are stored with the calculator's prefix. Calling this again for the same
            // symbol updates the existing field in place instead of adding a duplicate.
            Trace.Assert(!string.IsNullOrEmpty(symbol));

            symbol = SymbolWithPrefix(symbol);

            CalculatedField field = GetCalcField(symbol);
            if (field != null)
            {
                field.Name = name;
                field.DataType = dataType;
                field.Formatter = formatter;
            }
            else
            {
                // The field's index is its position in CalcFields. For example, the third scalar
                // defined gets index 2, and m_OutIndices records the same number under its symbol.
                field = new CalculatedField(this, symbol, NameSpace, CalcFields.Count, name, null, dataType, formatter, false);

                CalcFields.Add(field);
                if (symbol != null)
                {
                    m_OutIndices.Add(symbol, CalcFields.Count - 1);
                }
            }

        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        public override bool IsSuitableForItem(Item item)
        {
            return true;
        }

        /// <summary>
        /// Every implementation has to implement this method.
        /// </summary>
        protected abstract void OnCalculate();

        /// <summary>
        /// Scalars do not vary by session or item, so the arguments are ignored.
        /// </summary>
        protected override void OnCalculate(string sid, Item item)
        {
            OnCalculate();
        }

        /// <summary>
        /// This hides the base DefineField so that fields get the scalar prefix and index
        /// bookkeeping. A call through a BaseCalculator reference still reaches the base method.
        /// </summary>
        public new void DefineField(string symbol, string name, Type dataType, Formatter formatter)
        {
            throw new AceException("You were trying to define field using ScalarsCalculator. Use DefineScalar() method instead.");
        }

        protected new object GetFieldValue(Field field)
        {
            throw new AceException("GetFieldValue(Field field) - shouldn't be used in ScalarsCalculator.");
        }
    }
}
