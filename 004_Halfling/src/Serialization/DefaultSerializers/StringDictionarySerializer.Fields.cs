namespace Halfling.Serialization.DefaultSerializers
{
    public partial class StringDictionarySerializer
    {
        /// <summary>
        /// Serves every node that is not a group, and the binary and bit-node forms.
        /// </summary>
        private static readonly GenericDictionarySerializer s_genericSerializer;
    }
}
