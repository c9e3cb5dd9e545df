namespace Lanralin.Core
{
    /// <summary>
    /// The calculator of the calculations that belong to no other calculator. No field of it is
    /// named anywhere, so it defines none and answers no item.
    /// </summary>
    public class OtherCalcProvider : BaseCalcProvider
    {
        public OtherCalcProvider(ParamManager2 paramManager)
            : base("othercalc", paramManager)
        {
        }

        protected override void InitFields()
        {
        }

        protected override void OnCalculate(string userId, string fieldsGroup, Item item, string Symbol, Context context, ParamsValues pvalues)
        {
        }

        public override bool IsSuitableForItem(string userId, string fieldsGroup, Item item)
        {
            return false;
        }
    }
}
