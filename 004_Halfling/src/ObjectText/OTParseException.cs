using System;
using Halfling.IO;

namespace Halfling.ObjectText
{
    public partial class OTParseException
    {
        /// <summary>
        /// Thrown by the tokenizer for the character it can't go on from.
        /// </summary>
        internal OTParseException(OTToken token) : base($"Unexpected {Describe(token)}.")
        {
            Token = token;
        }

        /// <summary>
        /// The token where parsing failed, when known.
        /// </summary>
        public OTToken? Token { get; internal set; }

        /// <summary>
        /// The file being parsed, when it came from one.
        /// </summary>
        public AbsolutePath? FilePath { get; internal set; }

        /// <summary>
        /// Where parsing failed; (0, 0) when not known.
        /// </summary>
        public LineCharPosition Position => Token?.Position ?? default;

        public int Line => Position.Line;

        public int Char => Position.Char;

        /// <summary>
        /// The message followed by the file, line and character of the failure.
        /// </summary>
        public override string Message
        {
            get
            {
                if (Token == null)
                    return base.Message;
                var file = FilePath != null ? $"{FilePath}, " : "";
                return $"{base.Message} ({file}line {Token.Position.Line}, char {Token.Position.Char})";
            }
        }

        private static string Describe(OTToken token)
        {
            if (token.IsEnd)
                return "end of input";
            return token.Text switch
            {
                "\n" => "end of line",
                "\uffff" => "end of input",
                _ => $"character '{token.Text}'",
            };
        }
    }
}
