/*
 * Turns the arithmetic text of an ObjectText field into a number with a recursive-descent parser,
 * then converts that number to the requested type. The generic Evaluate wraps the string form and
 * turns each FormatException from parsing into a DeserializeException that names the field's path,
 * line and character. The nested Parser walks the text once with a single moving Position. Its
 * levels call downward from sums to products, unary signs and primaries, so each level binds
 * tighter than the one that calls it.
 */
using System;
using System.Globalization;
using Halfling.ObjectText;

namespace Halfling.Serialization.ObjectBits
{
    /// <summary>
    /// Works out the arithmetic written in ObjectText fields: numbers, + - * / % ^, parentheses,
    /// pi and e, and the unit suffixes "d" (degrees, to radians), "r" (radians) and "%" (a
    /// hundredth).
    /// </summary>
    public static class ExpressionEvaluator
    {
        /// <summary>
        /// Float, double and decimal take the value as it is. Integral types accept it only when it
        /// lies within 1e-9 of a whole number, so "7/2" (3.5) is rejected for int.
        /// </summary>
        public static T Evaluate<T>(OTFieldNode node)
        {
            double value;
            try
            {
                // A null value becomes a FormatException so that it gets the same wrapped message
                // as a parse error.
                value = Evaluate(node.Value ?? throw new FormatException("The value is null."));
            }
            catch (FormatException e)
            {
                throw new DeserializeException($"Can't read \"{node.Value}\" as {typeof(T).Name} at \"{node.PathWithFile}\" (line {node.Position.Line}, char {node.Position.Char}): {e.Message}", e);
            }

            // A nullable target such as int? is converted as its underlying type.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            // The tolerance absorbs floating-point noise from the arithmetic, while real fractions
            // still fail.
            if (Math.Abs(value - Math.Round(value)) > 1e-9)
                throw new DeserializeException($"\"{node.Value}\" at \"{node.PathWithFile}\" (line {node.Position.Line}, char {node.Position.Char}) is not a whole number.");
            try
            {
                // Rounding first lets a nearly whole result convert exactly. A value outside the
                // type, such as "300" for byte, throws OverflowException, which is reported as out
                // of range.
                return (T)Convert.ChangeType(Math.Round(value), type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException e)
            {
                throw new DeserializeException($"\"{node.Value}\" at \"{node.PathWithFile}\" (line {node.Position.Line}, char {node.Position.Char}) is out of range for {type.Name}.", e);
            }
        }

        /// <summary>
        /// The value of an expression; FormatException when it isn't one.
        /// </summary>
        public static double Evaluate(string text)
        {
            // ParseSum reads as far as the text forms an expression, so anything left over is an
            // error. For "2 3" it stops after 2, and the message reports '3' at character 3,
            // because Position is zero-based.
            var parser = new Parser(text);
            var value = parser.ParseSum();
            parser.SkipSpaces();
            if (!parser.AtEnd)
                throw new FormatException($"Unexpected '{parser.Current}' at character {parser.Position + 1}.");
            return value;
        }

        private sealed class Parser
        {
            private readonly string _text;

            public Parser(string text)
            {
                _text = text;
            }

            public int Position { get; private set; }

            public bool AtEnd => Position >= _text.Length;

            public char Current => _text[Position];

            public void SkipSpaces()
            {
                while (!AtEnd && char.IsWhiteSpace(Current))
                    Position++;
            }

            /// <summary>
            /// Skips spaces before testing, so spaces are allowed between any tokens. Position
            /// stays past those spaces even when the character doesn't match.
            /// </summary>
            private bool Take(char c)
            {
                SkipSpaces();
                if (!AtEnd && Current == c)
                {
                    Position++;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The loop makes + and - left-associative: "8-3-2" is (8-3)-2 = 3.
            /// </summary>
            public double ParseSum()
            {
                var value = ParseProduct();
                while (true)
                {
                    if (Take('+')) value += ParseProduct();
                    else if (Take('-')) value -= ParseProduct();
                    else return value;
                }
            }

            /// <summary>
            /// *, / and % group to the left in the same way. Dividing by zero follows double
            /// arithmetic and is not caught here.
            /// </summary>
            private double ParseProduct()
            {
                var value = ParseUnary();
                while (true)
                {
                    if (Take('*')) value *= ParseUnary();
                    else if (Take('/')) value /= ParseUnary();
                    else if (Take('%')) value %= ParseUnary();
                    else return value;
                }
            }

            /// <summary>
            /// Each sign recurses before the primary, and the right side of ^ comes from ParseUnary
            /// again. So "-2^2" is -(2^2) = -4, "2^3^2" is 2^9 = 512, and "2^-1" is 0.5.
            /// </summary>
            private double ParseUnary()
            {
                if (Take('-')) return -ParseUnary();
                if (Take('+')) return ParseUnary();
                var value = ParsePrimary();
                if (Take('^')) value = Math.Pow(value, ParseUnary());
                return value;
            }

            private double ParsePrimary()
            {
                SkipSpaces();
                if (AtEnd)
                    throw new FormatException("The expression ends too early.");
                double value;
                // A parenthesised group restarts at the lowest level, so "(1+2)*3" is 9.
                if (Take('('))
                {
                    value = ParseSum();
                    if (!Take(')'))
                        throw new FormatException("Missing ')'.");
                }
                else if (char.IsDigit(Current) || Current == '.')
                {
                    // Digits and dots are gathered freely; text such as "1.2.3" is then rejected
                    // by TryParse.
                    var start = Position;
                    while (!AtEnd && (char.IsDigit(Current) || Current == '.'))
                        Position++;
                    // An 'e' counts as an exponent only when a digit, or a sign and then a digit,
                    // follows it. So "2e3" is 2000, while a bare 'e' stays a separate token.
                    if (!AtEnd && (Current == 'e' || Current == 'E') && Position + 1 < _text.Length &&
                        (char.IsDigit(_text[Position + 1]) || (_text[Position + 1] is '+' or '-' && Position + 2 < _text.Length && char.IsDigit(_text[Position + 2]))))
                    {
                        // Moves past the 'e' and the sign or first digit; the loop takes the
                        // remaining digits.
                        Position += 2;
                        while (!AtEnd && char.IsDigit(Current))
                            Position++;
                    }
                    if (!double.TryParse(_text.AsSpan(start, Position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        throw new FormatException($"\"{_text.Substring(start, Position - start)}\" is not a number.");
                }
                else if (char.IsLetter(Current))
                {
                    var start = Position;
                    while (!AtEnd && char.IsLetter(Current))
                        Position++;
                    // Names are matched without regard to case, so "PI" is accepted.
                    var word = _text.Substring(start, Position - start).ToLowerInvariant();
                    value = word switch
                    {
                        "pi" => Math.PI,
                        "e" => Math.E,
                        _ => throw new FormatException($"Unknown name \"{word}\"."),
                    };
                }
                else
                    throw new FormatException($"Unexpected '{Current}' at character {Position + 1}.");

                // A unit directly after a value.
                if (!AtEnd)
                {
                    // A unit letter counts only when no letter follows it, so "90d" is π/2 ≈
                    // 1.5708. Because the name branch has already consumed every letter, units can
                    // follow only numbers and parentheses, as in "(45+45)d".
                    if (Current == 'd' && !NextIsLetter()) { Position++; value *= Math.PI / 180.0; }
                    else if (Current == 'r' && !NextIsLetter()) { Position++; }
                    else if (Current == '%' && IsPercentSuffix()) { Position++; value /= 100.0; }
                }
                return value;
            }

            /// <summary>
            /// Keeps a 'd' or 'r' that starts a longer word from being taken as a unit.
            /// </summary>
            private bool NextIsLetter() => Position + 1 < _text.Length && char.IsLetter(_text[Position + 1]);

            /// <summary>
            /// A '%' followed by nothing but spaces, an operator or ')' is a percent sign, not the
            /// remainder operator.
            /// </summary>
            private bool IsPercentSuffix()
            {
                // "50%" is 0.5 and "50%+1" is 1.5. "50%7" and "50 % 7" don't count as percent
                // signs (the second because of the space before '%'), so both are the remainder 1.
                var i = Position + 1;
                while (i < _text.Length && char.IsWhiteSpace(_text[i]))
                    i++;
                return i >= _text.Length || _text[i] is '+' or '-' or '*' or '/' or ')';
            }
        }
    }
}
