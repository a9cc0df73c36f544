/*
 * Write serializes an object into the node and records the node's file in a set. SaveFiles later
 * saves each recorded file once and then empties the set, so several writes into one file cost a
 * single save.
 */
using System;
using System.Collections.Generic;
using Halfling.ObjectText;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// Writes objects back to the node they were read from and saves that node's file.
    /// </summary>
    internal sealed class ObjectTextObjectSaver : IObjectSaver
    {
        private readonly ObjectTextSerializer _serializer;
        private readonly OTNode _node;
        private readonly HashSet<OTFile> _written = new HashSet<OTFile>();

        public ObjectTextObjectSaver(ObjectTextSerializer serializer, OTNode node)
        {
            _serializer = serializer;
            _node = node;
        }

        public void Write(object obj, Type type, OTFormatter formatter)
        {
            var file = _node.File ?? throw new InvalidOperationException($"\"{_node.PathWithFile}\" is not in a file.");
            // When the node is the whole file, its old children are dropped first, so entries the
            // new object no longer has don't survive the write.
            if (_node == file)
                file.LocalChildren.Clear();
            _serializer.Write(_node, obj, type);
            file.Format(formatter);
            _written.Add(file);
        }

        public void SaveFiles()
        {
            foreach (var file in _written)
                file.Save();
            _written.Clear();
        }
    }
}
