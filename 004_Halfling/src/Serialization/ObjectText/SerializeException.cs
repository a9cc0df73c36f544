using System;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// Thrown when a value can't be written.
    /// </summary>
    public class SerializeException : ApplicationException
    {
        public SerializeException() { }

        public SerializeException(string message) : base(message) { }

        public SerializeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
