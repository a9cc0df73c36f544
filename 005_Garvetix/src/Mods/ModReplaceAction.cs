/*
 * Swaps the node at one path in the rules file for a reference to the With node; with
 * IgnoreIfNotExisting a missing path leaves the file unchanged.
 */
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Replace")]
class ModReplaceAction : ModAction
{
    [Serialize]
    public string Replace;
    [Serialize]
    public OTNode With;
    [Serialize(Optional = true)]
    public bool IgnoreIfNotExisting = false;

    public override void ApplyAction(OTFile rulesFile)
    {
        IOTNode node;
        if (IgnoreIfNotExisting)
        {
            if (!rulesFile.TryFindAtPath(Replace, out node, false))
            {
                return;
            }
        }
        else
        {
            node = rulesFile.FindAtPath(Replace, false);
        }
        OTReferenceNode.Replace(node, With);
    }
}
