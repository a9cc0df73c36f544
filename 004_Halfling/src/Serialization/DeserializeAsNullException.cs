namespace Halfling.Serialization
{
    /// <summary>
    /// Thrown by a [GenericConstructor] while reading an object that can't be made from the data
    /// at hand (for example, its rules are gone): the object is read as null, and the rest of the
    /// read goes on.
    /// </summary>
    public class DeserializeAsNullException : DeserializeException
    {
        public DeserializeAsNullException()
            : base("The object is read as null: the data it needs is missing.")
        {
        }
    }
}
