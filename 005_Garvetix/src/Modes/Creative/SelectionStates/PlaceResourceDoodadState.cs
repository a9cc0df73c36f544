/*
 * Creative-mode tool that adds one resource type by click, either into storage on a ship part,
 * onto a nugget under the cursor, or as a new nugget in open space. Input tries the part first,
 * then the nugget, and places a nugget only when both decline. Each choice becomes a multiplayer
 * input queued on the net manager, and the change happens only when that input's Execute runs.
 * Held modifier keys cap each amount through GetLimitedQuantity.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Game.SelectionStates;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Network;
using Halfling.Random;
using Halfling.Serialization;
using System;
using Garvetix.Resources;

namespace Garvetix.Modes.Creative.SelectionStates
{
	class PlaceResourceDoodadState : BaseSelectionState
	{
		public ResourceDoodadRules Rules { get; }

		public PlaceResourceDoodadState(GameRoot game, ResourceDoodadRules rules) : base(game)
		{
			if (rules == null) { throw new ArgumentNullException(nameof(rules)); }

			this.Rules = rules;
		}

		public override void Input()
		{
			if (Inputs.Game.UseTool.WasPressed && !TryPickInSink() && !TryPickUpInNugget())
			{
				// A new nugget gets the type's per-nugget maximum, cut down to 1 or 5 by the held
				// modifier keys.
				int quantity = GetLimitedQuantity(Rules.ResourceTypeRules.MaxPerNugget);
				Game.NetManager.EnqueueInput(new MPPlaceResourceNuggetInput(this.Rules.ResourceType, Sim.WorldMouseLoc, quantity));
			}
		}

		private bool TryPickInSink()
		{
			// The ship's drawn position is tested, not its physics position, so the hit matches
			// what the player sees under the cursor.
			Ship ship = Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, usePhysicsLocation: false);
			if (ship == null) { return false; }

			Part part = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc, PartRectType.Normal);
			if (part == null) { return false; }

			// Grid tile rects are in ship-local space, so the cursor is moved into that space once
			// and reused by both grid loops.
			Vector2 localHitLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);

			foreach (BaseResourceStorage storage in BaseResourceStorage.GetAllOfTypeOnPart(this.Rules.ResourceType, part))
			{
				if (storage is ResourceStorage)
				{
					// A full storage is skipped so that a later storage of the same type on the
					// part can still take the resources.
					if (storage.RemainingCapacity <= 0)
						continue;

					int quantity = GetLimitedQuantity(storage.RemainingCapacity);
					Game.NetManager.EnqueueInput(new MPAddResourcesToSinkInput(this.Rules.ResourceType, quantity, storage));
					return true;
				}
				else if (storage is TypedResourceGrid grid)
				{
					for (int y = 0; y < grid.GridHeight; y++)
					{
						for (int x = 0; x < grid.GridWidth; x++)
						{
							TypedResourceGrid.ResourceTile tile = grid[x, y];
							// Only the tile under the cursor counts, and only while it has room;
							// with a limit of 20 and 14 held, 6 are offered.
							if (tile.Rect.Contains(ref localHitLoc) && tile.Resources < tile.MaxResources)
							{
								int quantity = GetLimitedQuantity(tile.MaxResources - tile.Resources);
								Game.NetManager.EnqueueInput(new MPAddResourcesToSinkInput(this.Rules.ResourceType, quantity, tile));
								return true;
							}
						}
					}
				}
			}

			// Flex grids take any type, so they are scanned after the typed storages have all
			// declined.
			foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part))
			{
				for (int y = 0; y < grid.GridHeight; y++)
				{
					for (int x = 0; x < grid.GridWidth; x++)
					{
						FlexResourceGrid.ResourceTile tile = grid[x, y];
						if (tile.Rect.Contains(ref localHitLoc))
						{
							// An empty tile (null type) accepts anything, while a tile of another
							// type or a full stack is passed over.
							if (tile.ResourceType != null)
							{
								if (tile.ResourceType != this.Rules.ResourceType || tile.Resources >= tile.ResourceTypeRules.MaxStackSize)
									continue;
							}

							// The room left uses the placed type's stack size; for an empty tile
							// holding 0 with a stack size of 50, up to 50 are added.
							int quantity = GetLimitedQuantity(Rules.ResourceTypeRules.MaxStackSize - tile.Resources);
							Game.NetManager.EnqueueInput(new MPAddResourcesToSinkInput(this.Rules.ResourceType, quantity, tile));
							return true;
						}
					}
				}
			}

			// Reaching this point means the cursor is over a part but no storage took resources,
			// and returning true still blocks nugget placement there.
			return true;
		}

		private bool TryPickUpInNugget()
		{
			Nugget nugget = Sim.PlayerInput.GetNuggetUnderCursor();
			if (nugget == null) { return false; }

			// A nugget of another type or one already full consumes the click without a change, so
			// no new nugget is dropped on top of it.
			if (nugget.ResourceType != Rules.ResourceType || nugget.Quantity >= nugget.ResourceTypeRules.MaxPerNugget)
			{
				return true;
			}

			int quantity = GetLimitedQuantity(nugget.ResourceTypeRules.MaxPerNugget - nugget.Quantity);
			Game.NetManager.EnqueueInput(new MPAddToNuggetInput(nugget, quantity));
			return true;
		}

		/// <summary>
		/// Move1 is checked first, so it wins when both keys are held; with max 12, Move1 gives 1,
		/// Move5 gives 5 and no key gives 12, and with max 3, Move5 gives 3.
		/// </summary>
		internal static int GetLimitedQuantity(int max)
		{
			if (Inputs.Resources.Move1)
			{
				return Halfling.Mathx.Min(1, max);
			}
			if (Inputs.Resources.Move5)
			{
				return Halfling.Mathx.Min(5, max);
			}
			return max;
		}

		#region Multiplayer

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "PlaceResourceNugget")]
		public class MPPlaceResourceNuggetInput : MPInput
		{
			[Serialize] public ID<ResourceRules> ResourceType { get; private set; }
			[Serialize] public int Quantity { get; private set; }
			[Serialize] public Vector2 Location { get; private set; }

			public MPPlaceResourceNuggetInput(ID<ResourceRules> resourceType, Vector2 loc, int quantity)
			{
				this.ResourceType = resourceType;
				this.Location = loc;
				this.Quantity = quantity;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				// The rotation is not part of the serialized input; it is drawn from the
				// simulation's random source when the input runs.
				Direction rot = game.Sim.Rand.Direction();
				Nugget nugget = new Nugget(ResourceType, Quantity, Location, rot);
				game.Sim.Nuggets.AddNugget(nugget);
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "AddResourcesToSink")]
		public class MPAddResourcesToSinkInput : MPInput
		{
			[Serialize] public ID<ResourceRules> ResourceType { get; private set; }
			[Serialize] public int Quantity { get; private set; }
			[Serialize] public IResourceSink Sink { get; private set; }

			public MPAddResourcesToSinkInput(ID<ResourceRules> resourceType, int quantity, IResourceSink sink)
			{
				if (sink == null) { throw new ArgumentNullException(nameof(sink)); }

				this.ResourceType = resourceType;
				this.Quantity = quantity;
				this.Sink = sink;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				// Both true flags are passed straight to the sink; the quantity was capped to the
				// sink's room when the input was built.
				this.Sink?.ReceiveResources(ResourceType, Quantity, true, true);
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "AddRToNugget")]
		public class MPAddToNuggetInput : MPInput
		{
			[Serialize] public Nugget Nugget { get; private set; }
			[Serialize] public int Quantity { get; private set; }

			public MPAddToNuggetInput(Nugget nugget, int quantity)
			{
				if (nugget == null) { throw new ArgumentNullException(nameof(nugget)); }

				this.Nugget = nugget;
				this.Quantity = quantity;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Nugget != null)
				{
					// The result is capped again at run time, since the nugget may have grown
					// after the input was queued; 7 plus 5 with a limit of 10 gives 10.
					Nugget.Quantity = Halfling.Mathx.Min(Nugget.Quantity + Quantity, Nugget.ResourceTypeRules.MaxPerNugget);
				}
			}
		}

		#endregion Multiplayer
	}
}
