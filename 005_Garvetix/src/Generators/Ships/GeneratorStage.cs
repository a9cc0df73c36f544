/*
 * Base class for serializable, editable generation stages, each producing a lazy sequence of
 * GeneratorCommands for a ship. A stage gets its owning ShipGenerator from the current
 * serialization operation when it is constructed, and ShipGenerator's reading constructor sets
 * itself there before reading its stages. The protected helpers wrap command construction so that
 * subclasses can yield added parts, door changes and removals; AddHollowRect yields a whole
 * rectangular outline of parts.
 */
using System;
using System.Collections.Generic;
using Halfling.Developer;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;

namespace Garvetix.Generators.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
	[Halfling.Developer.Editing.ReflectiveEditing(Explicit = true)]
	[Halfling.Developer.Editing.EditorInstantiateSubclasses]
	abstract class GeneratorStage
	{
		#region Fields/properties

		public ShipGenerator Generator { get; }

		[Serialize(Optional = true)]
		[Halfling.Developer.Editing.Editable(MultiLine = false)]
		public string Name
		{
			get { return p_name; }
			set
			{
				// Null is rejected, and NameChanged fires only when the value actually differs.
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				if (p_name != value)
				{
					p_name = value;
					NameChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		private string p_name;

		[Serialize(Optional = true, DefaultValue = true)]
		public bool IsEnabled { get; set; } = true;

		public event EventHandler<EventArgs> NameChanged;

		#endregion
		#region Constructors

		protected GeneratorStage()
		{
			// The default name is the runtime type name, such as AsteroidStage; nothing can have
			// subscribed to NameChanged yet.
			Name = GetType().Name;
			// The value depends on which ShipGenerator set itself as the custom object of the
			// serialization operation in progress.
			Generator = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>();
		}

		protected GeneratorStage(GenericSerialReader reader) : this()
		{
			// Chaining to the parameterless constructor first means serialized values, such as
			// Name, overwrite the defaults it set.
			reader.ReflectiveRead(this);
		}

		#endregion
		#region Public interface

		public abstract IEnumerable<GeneratorCommand> Generate(Ship currentShip, Halfling.Random.Rand rand);

		#endregion
		#region Helper functions

		protected GeneratorCommand.AddPart AddPart(
			PartRules part,
			IntVector2 loc,
			int rot,
			bool noError = false,
			bool replaceExisting = false,
			bool autoDoors = true)
		{
			return new GeneratorCommand.AddPart(part, loc, rot, noError, replaceExisting, autoDoors);
		}

		/// <summary>
		/// Like the other overload, for stages that pick a flip too; parts never flip (see
		/// <see cref="CommonBasePart.FlipX"/>), so <paramref name="flipX"/> changes nothing.
		/// </summary>
		protected GeneratorCommand.AddPart AddPart(
			PartRules part,
			IntVector2 loc,
			int rot,
			bool flipX,
			bool noError,
			bool replaceExisting,
			bool autoDoors)
		{
			return AddPart(part, loc, rot, noError, replaceExisting, autoDoors);
		}

		protected IEnumerable<GeneratorCommand.AddPart> AddHollowRect(
			int startX,
			int startY,
			int innerWidth,
			int innerHeight,
			PartRules part,
			int rot,
			bool noError = false,
			bool replaceExisting = false,
			bool addDoor = true)
		{
			// first, create the part rect for the outline of the rectangle we're making
			IntVector2 partSize = part.GetSize(rot);
            // As an iterator, nothing here runs, GetSize included, until enumeration begins.
            // Traced with innerWidth 2, innerHeight 1 and a 1×1 part at (0,0): this loop yields x
            // 0 to 3 at y 0, the next y 1 and 2 at x 0, the third x 1 to 3 at y 2, and the last y
            // 1 at x 3, giving 10 parts with each corner placed once.
            for (int curX = 0; curX < innerWidth + 2; ++curX)
            {
                yield return AddPart(part, new IntVector2(startX + (curX * partSize.X), startY),
                    rot, noError, replaceExisting, addDoor);
            }

            // Starting at 1 skips the corner already placed by the first row.
            for (int curY = 1; curY < innerHeight + 2; ++curY)
            {
                yield return AddPart(part, new IntVector2(startX, startY + (curY * partSize.Y)),
                    rot, noError, replaceExisting, addDoor);
            }

            for (int curX = 1; curX < innerWidth + 2; ++curX)
            {
                yield return AddPart(part, new IntVector2(startX + (curX * partSize.X), startY + ((innerHeight + 1) * partSize.Y)),
                    rot, noError, replaceExisting, addDoor);
            }

            // Stopping before innerHeight + 1 leaves out the far corner, which the previous loop
            // already placed.
            for (int curY = 1; curY < innerHeight + 1; ++curY)
            {
                yield return AddPart(part, new IntVector2(startX + ((innerWidth + 1) * partSize.X), startY + (curY * partSize.Y)),
                    rot, noError, replaceExisting, addDoor);
            }
		}

        /// <summary>
        /// Whether the blueprint part is of one of the given part types.
        /// </summary>
        protected static bool MatchesAnyID(global::Garvetix.Ships.Blueprints.BlueprintPart part, global::Garvetix.Data.ID<PartRules>[] ids)
        {
            // A null id list matches nothing; otherwise the part's rules ID is compared with each
            // entry through Equals.
            return ids != null && Array.IndexOf(ids, part.Rules.ID) >= 0;
        }

        protected GeneratorCommand.RemovePart RemovePart(Part part)
        {
			return new GeneratorCommand.RemovePart(part);
        }

        protected GeneratorCommand.AddDoor AddDoor(DoorRules door, DoorLocation doorLoc)
        {
            return new GeneratorCommand.AddDoor(door, doorLoc);
        }

        protected GeneratorCommand.RemoveDoor RemoveDoor(DoorLocation doorLoc)
        {
            return new GeneratorCommand.RemoveDoor(doorLoc);
        }

        #endregion

    }
}
