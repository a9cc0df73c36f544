/*
 * Decides whether one part, checkPart, stands in an allowed relation to another, sourcePart, using
 * filters read from serialized data. The constructor reads the optional rotation and edge ranges
 * reflectively, then reads each of the four lists by hand. Each list accepts a plural list key, a
 * singular key, or both. IsMatch runs the ID and category filters first, then relative rotation,
 * then inclusive bounds on the edges of a rect computed through the source part's rules. A null
 * list or unset range applies no limit.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class RelativePartCriteria
    {
        /// <summary>
        /// When null, any ID passes; when non-null, checkPart's rules ID must equal an entry, so an
        /// empty list matches nothing.
        /// </summary>
        [PortableHash] public readonly List<ID<PartRules>> IDs;
        [PortableHash] public readonly List<ID<PartCategory>> Categories;
        /// <summary>
        /// An empty exclusion list excludes nothing, unlike an empty IDs list.
        /// </summary>
        [PortableHash] public readonly List<ID<PartRules>> ExcludeIDs;
        [PortableHash] public readonly List<ID<PartCategory>> ExcludeCategories;
        /// <summary>
        /// Compared with checkPart's rotation minus sourcePart's rotation, wrapped into 0 to 3.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public int? Rot;
        /// <summary>
        /// Inclusive Min and Max for the rect's Left edge; a value equal to either bound passes.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public Range<int>? Left;
        [Serialize(Optional = true), PortableHash] public Range<int>? Right;
        [Serialize(Optional = true), PortableHash] public Range<int>? Top;
        [Serialize(Optional = true), PortableHash] public Range<int>? Bottom;

        [GenericConstructor]
        public RelativePartCriteria(GenericSerialReader reader)
        {
            // Runs before the list reads, which then set or extend the four lists regardless of
            // what it left there.
            reader.ReflectiveRead(this);

            if (reader.HasValueAt("IDs"))
                IDs = reader.ReadFromPath<List<ID<PartRules>>>("IDs");
            if (reader.HasValueAt("ID"))
            {
                // If "ID" appears without "IDs" this creates a one-item list; with both, IDs [a,
                // b] plus ID c gives [a, b, c].
                IDs ??= new();
                IDs.Add(reader.ReadFromPath<ID<PartRules>>("ID"));
            }
            if (reader.HasValueAt("Categories"))
                Categories = reader.ReadFromPath<List<ID<PartCategory>>>("Categories");
            if (reader.HasValueAt("Category"))
            {
                Categories ??= new();
                Categories.Add(reader.ReadFromPath<ID<PartCategory>>("Category"));
            }
            if (reader.HasValueAt("ExcludeIDs"))
                ExcludeIDs = reader.ReadFromPath<List<ID<PartRules>>>("ExcludeIDs");
            if (reader.HasValueAt("ExcludeID"))
            {
                ExcludeIDs ??= new();
                ExcludeIDs.Add(reader.ReadFromPath<ID<PartRules>>("ExcludeID"));
            }
            if (reader.HasValueAt("ExcludeCategories"))
                ExcludeCategories = reader.ReadFromPath<List<ID<PartCategory>>>("ExcludeCategories");
            if (reader.HasValueAt("ExcludeCategory"))
            {
                ExcludeCategories ??= new();
                ExcludeCategories.Add(reader.ReadFromPath<ID<PartCategory>>("ExcludeCategory"));
            }
        }

        public bool IsMatch(PartInfo sourcePart, PartInfo checkPart)
        {
            // Both local functions read checkPart through closure and take only the list to test.
            bool _HasAnyID(List<ID<PartRules>> ids)
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    if (checkPart.Rules.ID == ids[i]) return true;
                }
                return false;
            }

            bool _HasAnyCategory(List<ID<PartCategory>> categories)
            {
                for (int i = 0; i < categories.Count; i++)
                {
                    if (checkPart.Rules.TypeCategories.Contains(categories[i])) return true;
                }
                return false;
            }

            // The list checks run before the rect is computed, so a part rejected here never
            // reaches GetRulesRelativeRect.
            if (IDs != null && !_HasAnyID(IDs)) return false;
            if (ExcludeIDs != null && _HasAnyID(ExcludeIDs)) return false;
            if (Categories != null && !_HasAnyCategory(Categories)) return false;
            if (ExcludeCategories != null && _HasAnyCategory(ExcludeCategories)) return false;
            if (Rot.HasValue)
            {
                int rot = Mathx.Wrap(checkPart.Rotation - sourcePart.Rotation, minInclusive: 0, maxInclusive: 3);
                if (rot != Rot.Value) return false;
            }

            // The edge ranges below are tested against this rect, built from checkPart's rect with
            // the source part's location and rotation.
            IntRect rect = sourcePart.Rules.GetRulesRelativeRect(checkPart.Rect, sourcePart.Location, sourcePart.Rotation);
            if (Left.HasValue)
            {
                if ((rect.Left < Left.Value.Min) || (rect.Left > Left.Value.Max)) return false;
            }
            if (Right.HasValue)
            {
                if ((rect.Right < Right.Value.Min) || (rect.Right > Right.Value.Max)) return false;
            }
            if (Top.HasValue)
            {
                if ((rect.Top < Top.Value.Min) || (rect.Top > Top.Value.Max)) return false;
            }
            if (Bottom.HasValue)
            {
                if ((rect.Bottom < Bottom.Value.Min) || (rect.Bottom > Bottom.Value.Max)) return false;
            }
            // With every filter unset, any pair of parts matches.
            return true;
        }
    }
}
