/*
 * Pairs a quantity with a per-unit price, read under its field names or the aliases "0" and "1",
 * and gives their product and a two-value deconstruction.
 */
using Halfling.Serialization;

namespace Garvetix.Ships.Resources
{
    public struct CostedQuantity
    {
        [Serialize(AlternateAliases = new string[] { "0" })]
        public int Quantity;

        [Serialize(AlternateAliases = new string[] { "1" })]
        public int PricePerUnit;

        public CostedQuantity(int quantity, int pricePerUnit)
        {
            Quantity = quantity;
            PricePerUnit = pricePerUnit;
        }

        /// <summary>
        /// Multiplies the two fields; for example, 3 units at 40 each give 120.
        /// </summary>
        public int TotalValue =>
            Quantity * PricePerUnit;

        public void Deconstruct(out int quantity, out int price)
        {
            quantity = Quantity;
            price = PricePerUnit;
        }
    }
}
