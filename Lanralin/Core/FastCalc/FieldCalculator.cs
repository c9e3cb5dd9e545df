/*
 * Defines the delegate signature for computing a field's value per user and item.
 */
namespace Lanralin.Core.FastCalc
{
    public delegate object FieldValueCalculator(string userId, Item item);    
}
