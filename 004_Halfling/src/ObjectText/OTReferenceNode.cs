namespace Halfling.ObjectText
{
    /// <summary>
    /// A node that stands for another, written "&amp;path". Reading it reads the node at the
    /// path, found from where the reference is (a leading name is looked for in the enclosing
    /// nodes too).
    /// </summary>
    public class OTReferenceNode : OTNode
    {
        private OTNode? _target;
        private bool _resolving;

        public OTReferenceNode(string path)
        {
            TargetPath = path;
        }

        public OTReferenceNode(OTNode target)
        {
            _target = target;
            TargetPath = target.PathWithFile;
        }

        public string TargetPath { get; }

        public override OTNode Resolve()
        {
            if (_resolving)
                throw new OTNavigateException($"The reference at \"{PathWithFile}\" refers to itself.");
            _resolving = true;
            try
            {
                // The bases of a node are found from where that node is.
                var context = Parent is OTInheritanceList bases ? bases.Owner.Parent ?? bases.Owner : Parent ?? (OTNode)this;
                var target = _target ?? context.Navigate(TargetPath, true, false)
                    ?? throw new OTNavigateException($"The reference at \"{PathWithFile}\" (line {Position.Line}, char {Position.Char}) finds no node at \"{TargetPath}\".");
                return target.Resolve();
            }
            finally
            {
                _resolving = false;
            }
        }

        /// <summary>
        /// Puts a reference to <paramref name="target"/> where <paramref name="node"/> is.
        /// </summary>
        public static OTReferenceNode Replace(IOTNode node, IOTNode target)
        {
            var replacement = new OTReferenceNode((OTNode)target);
            ((OTNode)node).ReplaceWith(replacement);
            return replacement;
        }

        /// <summary>
        /// Puts a reference to the node at <paramref name="path"/> where <paramref name="node"/> is.
        /// </summary>
        public static OTReferenceNode Replace(IOTNode node, string path)
        {
            var replacement = new OTReferenceNode(path);
            ((OTNode)node).ReplaceWith(replacement);
            return replacement;
        }
    }
}
