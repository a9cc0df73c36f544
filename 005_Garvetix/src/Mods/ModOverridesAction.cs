/*
 * Sets or adds named children of one group node in the rules file, each to a reference to a given
 * node. The group is found at OverrideIn; when it is missing, the two flags decide whether it is
 * created, the action is skipped, or FindAtPath is left to handle it.
 */
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Overrides")]
class ModOverridesAction : ModAction
{
    [Serialize]
    public string OverrideIn;
    [Serialize]
    public Dictionary<string, OTNode> Overrides;
    [Serialize(Optional = true)]
    public bool CreateIfNotExisting = false;
    [Serialize(Optional = true)]
    public bool IgnoreIfNotExisting = false;

    public override void ApplyAction(OTFile rulesFile)
    {
        IOTNode node;
        // CreateIfNotExisting takes precedence when both flags are set; the new node is turned
        // into a group so children can be added to it.
        if (CreateIfNotExisting)
        {
            if (!rulesFile.TryFindAtPath(OverrideIn, out node))
            {
                node = rulesFile.MakeAtPath(OverrideIn);
                node = OTGroupNode.Replace(node);
            }
        }
        else if (IgnoreIfNotExisting)
        {
            if (!rulesFile.TryFindAtPath(OverrideIn, out node))
            {
                return;
            }
        }
        else
        {
            node = rulesFile.FindAtPath(OverrideIn);
        }
        // Also reached when an existing node at the path is not a group, even with
        // CreateIfNotExisting.
        if (node is not OTGroupNode group)
        {
            throw new InvalidOperationException(
                $"The node at path '{node}' must be a {{}} \"group\" node or file to use an Overrides action on it.");
        }
        foreach (var (child, value) in Overrides)
        {
            if (group.LocalChildren.TryGetNode(child, out var content))
            {
                OTReferenceNode.Replace(content, value);
            }
            else
            {
                // A missing child first gets an empty stub entry, which is then replaced just like
                // an existing child.
                var newStub = group.LocalChildren.Add(child + ";")[0];
                OTReferenceNode.Replace(newStub, value);
            }
        }
    }
}
