using System;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods
{
    /// <summary> An action that can be applied to an OTFile that can cause a change somewhere in the file. </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, TypeFieldName = "Action", ValueFieldName = "")]
    internal abstract class ModAction
    {
        /// <summary>
        /// Changes rulesFile in place. Several actions may run on the same file one after another,
        /// so any paths they use must point at nodes that still exist.
        /// </summary>
        public abstract void ApplyAction(OTFile rulesFile);
    }

    /// <summary> Represents an "Add" action. </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Add")]
    internal class ModAddAction : ModAction
    {
        /* SERIALIZATION FIELDS */
        [Serialize]
        public string AddTo;
        [Serialize]
        public OTNode ToAdd;
        [Serialize(Optional = true)]
        public string Name;
        [Serialize(Optional = true)]
        public int? Index = null;
        [Serialize(Optional = true)]
        public bool CreateIfNotExisting;
        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;
        [Serialize(Optional = true)]
        public bool OnlyIfNotExisting;

        /* IMPLEMENTATIONS */
        /// <summary> Applies the action to the specified ObjectText file by inserting a node or data field (maybe with structure)
        /// into a specific place in the file. </summary>
        /// <param name="rulesFile"> The file on which the action should be applied. </param>
        public override void ApplyAction(OTFile rulesFile)
        {
            // Get the group or list the node has to be added to.
            IOTNode addHere;
            // Flags are checked in order: CreateIfNotExisting wins over IgnoreIfNotExisting, and
            // with neither set FindAtPath is left to fail when the path is missing.
            if (this.CreateIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(this.AddTo, out addHere))
                {
                    addHere = rulesFile.MakeAtPath(this.AddTo);
                    // A missing target is made as a group when a Name is set and as a list
                    // otherwise, so the new parent always suits the Name checks below.
                    if (this.Name != null)
                    {
                        addHere = OTGroupNode.Replace(addHere);
                    }
                    else
                    {
                        addHere = OTListNode.Replace(addHere);
                    }
                }
            }
            else if (this.IgnoreIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(this.AddTo, out addHere)) { return; }
            }
            else
            {
                addHere = rulesFile.FindAtPath(this.AddTo);
            }

            // The exception message prints the node itself, not the AddTo path.
            if (!(addHere is OTParentNode addHereParent))
            {
                throw new InvalidOperationException($"The node at path '{addHere}' must be a file, {{}} \"group\" node, or [] \"list\" node to use an Add action on it.");
            }

            // Add the node here.
            if (!(addHere is OTListNode) && this.Name == null)
            {
                throw new InvalidOperationException("You must specify the 'Name' of the data field to add when using an Add action on a file or {} \"group\" node.");
            }
            // OnlyIfNotExisting only acts when a Name is set; unnamed list entries are always
            // added.
            if (this.OnlyIfNotExisting && this.Name != null && addHereParent.LocalChildren.Contains(this.Name))
            {
                return;
            }
            // A placeholder line is parsed into a node with the right name, and then swapped for a
            // reference to ToAdd.
            var line = this.Name != null ? this.Name + ";" : "?";
            IOTNode newNode;
            if (this.Index.HasValue)
            {
                // Index is passed through unchecked; the children collection alone decides what to
                // do with an index that is out of range.
                newNode = addHereParent.LocalChildren.Insert(this.Index.Value, line)[0];
            }
            else
            {
                newNode = addHereParent.LocalChildren.Add(line)[0];
            }
            OTReferenceNode.Replace(newNode, this.ToAdd);
        }
    }

    /// <summary> Represents an "AddBase" action. </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AddBase")]
    internal class ModAddBaseAction : ModAction
    {
        /* SERIALIZATION FIELDS */
        [Serialize]
        public string AddBaseTo;
        [Serialize]
        public OTNode BaseToAdd;
        [Serialize(Optional = true)]
        public int? Index = null;
        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        /* IMPLEMENTATIONS */
        /// <summary> Applies the action to the specified ObjectText file by adding a {} "object", {} "group" node or [] "list" node
        /// as a base to another node. </summary>
        /// <param name="rulesFile"> The file on which the action should be applied. </param>
        public override void ApplyAction(OTFile rulesFile)
        {
            // Get which node the base is going to be added to.
            IOTNode addBaseTo;
            if (this.IgnoreIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(this.AddBaseTo, out addBaseTo)) { return; }
            }
            else
            {
                addBaseTo = rulesFile.FindAtPath(this.AddBaseTo);
            }

            // Only OTGroupNodeEx and OTListedListNode carry an inheritance list; any other node
            // type throws below.
            var inheritanceList = (addBaseTo as OTGroupNodeEx)?.InheritanceList ?? (addBaseTo as OTListedListNode)?.InheritanceList;
            if (inheritanceList == null)
            {
                throw new InvalidOperationException($"The node at path '{addBaseTo}' must be a {{}} \"group\" node or [] \"list\" node.");
            }

            // Add the base node to it.
            var baseToAdd = this.BaseToAdd.PathWithFile;
            if (this.Index.HasValue)
            {
                inheritanceList.LocalChildren.Insert(this.Index.Value, baseToAdd);
            }
            else
            {
                inheritanceList.LocalChildren.Add(baseToAdd);
            }
        }
    }

    /// <summary> Represents an "AddMany" action. </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AddMany")]
    internal class ModAddManyAction : ModAction
    {
        /* SERIALIZATION FIELDS */
        [Serialize]
        public string AddTo;
        [Serialize]
        private OTNode[] ManyToAdd;
        [Serialize(Optional = true)]
        public int? Index = null;
        [Serialize(Optional = true)]
        public bool CreateIfNotExisting;
        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        /* IMPLEMENTATIONS */
        /// <summary> Applies the action to the specified ObjectText file by adding multiple nodes
        /// into a [] "list" node of the file. </summary>
        /// <param name="rulesFile"> The file on which the action should be applied. </param>
        public override void ApplyAction(OTFile rulesFile)
        {
            // Get the list the nodes have to be added to.
            IOTNode addHere;
            if (this.CreateIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(this.AddTo, out addHere))
                {
                    addHere = rulesFile.MakeAtPath(this.AddTo);
                    addHere = OTListNode.Replace(addHere);
                }
            }
            else if (this.IgnoreIfNotExisting)
            {
                if (!rulesFile.TryFindAtPath(this.AddTo, out addHere)) { return; }
            }
            else
            {
                addHere = rulesFile.FindAtPath(this.AddTo);
            }

            if (!(addHere is OTListNode addHereList))
            {
                throw new InvalidOperationException($"The node at path '{addHere}' must be a [] \"list\" node to use an AddMany action on it.");
            }

            // Add the nodes here.
            if (this.Index.HasValue)
            {
                // Each insert goes at Index + i, so the nodes keep their array order: with Index 2
                // and three nodes they end up at 2, 3 and 4.
                for (int i = 0; i < this.ManyToAdd.Length; i++)
                {
                    var toAdd = this.ManyToAdd[i];
                    // Each "?" placeholder is replaced right away by a reference to its source
                    // node.
                    var newNode = addHereList.LocalChildren.Insert(this.Index.Value + i, "?")[0];
                    OTReferenceNode.Replace(newNode, toAdd);
                }
            }
            else
            {
                for (int i = 0; i < this.ManyToAdd.Length; i++)
                {
                    var toAdd = this.ManyToAdd[i];
                    var newNode = addHereList.LocalChildren.Add("?")[0];
                    OTReferenceNode.Replace(newNode, toAdd);
                }
            }
        }
    }
}
