/*
 * Removes each listed path from the rules file in order, each from its parent's child list.
 */
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RemoveMany")]
class RemoveManyAction : ModAction
{
    [Serialize]
    public string[] RemoveMany;
    [Serialize(Optional = true)]
    public bool IgnoreIfNotExisting = false;

    public override void ApplyAction(OTFile rulesFile)
    {
        foreach (var path in RemoveMany)
        {
            IOTNode node;
            // With IgnoreIfNotExisting, missing paths are skipped and the rest still run;
            // otherwise, if a lookup throws, the removals before it stay done.
            if (IgnoreIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(path, out node, false))
                {
                    continue;
                }
            }
            else
            {
                node = rulesFile.FindAtPath(path, false);
            }
            node.Parent!.LocalChildren.Remove(node);
        }
    }
}
