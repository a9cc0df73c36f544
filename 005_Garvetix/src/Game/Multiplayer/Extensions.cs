/*
 * Extension helpers that move an MPValue's Displayed and Confirmed fields by the same amount, for
 * int and float values, and return the changed value.
 */
using Garvetix.Game.Multiplayer;

namespace Garvetix.Game.Multiplayer
{
    internal static class Extensions
    {
        /// <summary>
        /// Both fields change together, so any gap between them is kept; e.g. Displayed 7 and
        /// Confirmed 5, after Add 3, become 10 and 8.
        /// </summary>
        public static MPValue<int> Add(this MPValue<int> mpValue, int amount)
        {
            mpValue.Displayed += amount;
            mpValue.Confirmed += amount;
            return mpValue;
        }

        public static MPValue<int> Subtract(this MPValue<int> mpValue, int amount)
        {
            mpValue.Displayed -= amount;
            mpValue.Confirmed -= amount;
            return mpValue;
        }

        public static MPValue<float> Add(this MPValue<float> mpValue, float amount)
        {
            mpValue.Displayed += amount;
            mpValue.Confirmed += amount;
            return mpValue;
        }

        public static MPValue<float> Subtract(this MPValue<float> mpValue, float amount)
        {
            mpValue.Displayed -= amount;
            mpValue.Confirmed -= amount;
            return mpValue;
        }
    }
}
