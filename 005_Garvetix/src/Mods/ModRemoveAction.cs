/*
 * Deletes the node at one path from its parent's child list in the rules file; with
 * IgnoreIfNotExisting a missing path is a silent no-op.
 */
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Remove")]
class ModRemoveAction : ModAction
{
    [Serialize]
    public string Remove;
    [Serialize(Optional = true)]
    public bool IgnoreIfNotExisting = false;

    public override void ApplyAction(OTFile rulesFile)
    {
        IOTNode node;
        if (IgnoreIfNotExisting)
        {
            if (!rulesFile.TryFindAtPath(Remove, out node, false))
            {
                return;
            }
        }
        else
        {
            node = rulesFile.FindAtPath(Remove, false);
        }
        node.Parent!.LocalChildren.Remove(node);
    }
}
