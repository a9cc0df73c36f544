/*
 * Defines the exceptions for the ObjectText parser. OTParseException can record the token and file
 * path where parsing failed, and OTNavigateException carries only a message and an optional inner
 * exception. Every constructor is internal, so only this assembly can throw them.
 */
using Halfling.IO;
using System;

namespace Halfling.ObjectText
{
    /// <summary>
    /// Exception to be thrown during parsing, but not lexing
    /// </summary>
    public partial class OTParseException : ApplicationException
    {
        internal OTParseException() : base() { }

        internal OTParseException(string message) : base(message) { }

        /// <summary>
        /// Only this constructor and the one with an inner exception set Token and FilePath, so the
        /// other constructors leave them unset.
        /// </summary>
        internal OTParseException(string message, OTToken token, AbsolutePath filepath) : base(message)
        {
            Token = token;
            FilePath = filepath;
        }

        internal OTParseException(string message, Exception innerException) : base(message, innerException)
        { }

        internal OTParseException(string message, Exception innerException, OTToken token, AbsolutePath filepath) : base(message, innerException)
        {
            Token = token;
            FilePath = filepath;
        }
    }

    public class OTNavigateException : ApplicationException
    {
        internal OTNavigateException() : base() { }

        internal OTNavigateException(string message) : base(message)
        { }

        internal OTNavigateException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
