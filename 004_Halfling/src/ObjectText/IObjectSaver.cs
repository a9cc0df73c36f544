using System;

namespace Halfling.ObjectText
{
    /// <summary>
    /// Writes an object back to the ObjectText it was read from. A field of this type marked
    /// [ObjectSaver] gets one when its object is read reflectively from a file.
    /// </summary>
    public interface IObjectSaver
    {
        /// <summary>
        /// Writes <paramref name="obj"/> in place of the node it was read from.
        /// </summary>
        void Write(object obj, Type type, OTFormatter formatter);

        /// <summary>
        /// Saves the files written to.
        /// </summary>
        void SaveFiles();
    }
}
