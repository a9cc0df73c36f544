using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    internal static partial class Validator
    {
        /// <summary>
        /// The form of a valid path; group 2 is the file name inside angle brackets.
        /// </summary>
        private static readonly Regex PATH_RE;

        private static readonly char[] INVALID_FILE_PATH_CHARS;
    }
}
