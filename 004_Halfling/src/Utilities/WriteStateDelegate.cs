using System.IO;

namespace Halfling.Utilities
{
    /// <summary>
    /// Writes an object's state, to be read back by a <see cref="ReadStateDelegate"/>.
    /// </summary>
    public delegate void WriteStateDelegate(BinaryWriter writer);
}
