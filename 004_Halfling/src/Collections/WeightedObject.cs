namespace Halfling.Collections
{
    /// <summary>
    /// An object with a weight, as held by the roulette wheels.
    /// </summary>
    public class WeightedObject<T, TWeight>
    {
        public WeightedObject(T obj, TWeight weight)
        {
            Object = obj;
            Weight = weight;
        }

        public T Object { get; }

        public TWeight Weight { get; set; }

        public override string ToString() => $"{Object} ({Weight})";
    }
}
