using System;

namespace Halfling.ObjectBits
{
    /// <summary>
    /// Represents errors that occur during the parsing of an <see cref="OBNode"/> from a stream.
    /// </summary>
    public class OBReadException : Exception
    {
        /// <inheritdoc cref="Exception(string)"/>
        public OBReadException(string message) : base(message) { }
        /// <inheritdoc cref="Exception(string, Exception)"/>
        public OBReadException(Exception innerException) : base("There was an error reading an OBNode from the stream.", innerException) { }
    }
}
