/*
 * Checks path text against a regex of segments separated by '/'. A segment may be an identifier,
 * "^", "~", ".", "..", "#" or an angle-bracketed <...> part. Text inside the brackets must also
 * contain none of the platform's invalid path characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Halfling.ObjectText
{
    internal static partial class Validator
    {
        public static bool ValidatePath(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));

            Match m = PATH_RE.Match(path);
            if (m.Success)
            {
                if (path.Contains("<"))
                {
                    //if we're inside angle brackets (<>), validate that we have a valid file system path inside
                    string identifier = m.Groups[2].Value;
                    return identifier.All(c => INVALID_FILE_PATH_CHARS.All(invalidChar => c != invalidChar));
                }

                return true;
            }
            return false;
        }

        static Validator()
        {
            PATH_RE = new Regex(@"^\s*&?\s*(#?[a-zA-Z0-9_-_]+|\^|~|\.|\.\.|<(.*)>|#)?\s*(/\s*([a-zA-Z0-9_-_]+|\^|\.\.|#)\s*)*/?\s*$", RegexOptions.Compiled);
            // Path.GetInvalidPathChars depends on the platform.
            INVALID_FILE_PATH_CHARS = Path.GetInvalidPathChars();
        }
    }
}
