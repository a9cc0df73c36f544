using System.IO;

namespace Halfling.Utilities
{
    /// <summary>
    /// Reads an object's state back from the form written by a <see cref="WriteStateDelegate"/>.
    /// </summary>
    public delegate void ReadStateDelegate(BinaryReader reader);
}
