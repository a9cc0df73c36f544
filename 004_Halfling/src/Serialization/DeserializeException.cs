using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Thrown when a value can't be read; the message names the place in the source.
    /// </summary>
    public class DeserializeException : ApplicationException
    {
        public DeserializeException() { }

        public DeserializeException(string message) : base(message) { }

        public DeserializeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
