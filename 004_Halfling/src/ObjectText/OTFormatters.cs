namespace Halfling.ObjectText
{
    public static class OTFormatters
    {
        /// <summary>
        /// One value a line, tab-indented, with short lists of fields on one line.
        /// </summary>
        public static readonly OTFormatter HumanReadable = new OTFormatter();

        /// <summary>
        /// Like HumanReadable, with braces after the names.
        /// </summary>
        public static readonly OTFormatter Compact = new OTFormatter { BracesOnOwnLine = false };
    }
}
