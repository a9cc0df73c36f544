/*
 * Creative-mode tool that paints or erases nebula types on the triangular nebula grid. While the
 * tool or the remove key is held, the tile under the cursor is set to the chosen type, or to the
 * default ID when erasing. The edit is queued as a multiplayer input that writes the tile when
 * executed. The state draws its own faint tile grid and hides the background grid.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Nebulas;
using Garvetix.Simulation;
using Halfling.Serialization;
using Garvetix.Game.SelectionStates;
using Halfling;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Network;

namespace Garvetix.Modes.Creative.SelectionStates
{
	class SetNebulaTypeState : BaseSelectionState
	{
		public ID<NebulaTypeRules> NebulaType { get; set; }

		public NebulaRules Rules
		{
			get { return GameApp.Rules.Nebulas; }
		}

		public override bool HideBackgroundGrid
		{
			get { return true; }
		}

		public SetNebulaTypeState(GameRoot game, ID<NebulaTypeRules> nebulaType) : base(game)
		{
			this.NebulaType = nebulaType;
		}

		public override void DrawUnderlay()
		{
			DrawGrid(new Color(1, 1, 1, 0.15f), Sim.WorldViewRect);
		}

		/// <summary>
		/// Draws the nebula tiles' triangle grid over <paramref name="viewRect"/> in
		/// <paramref name="color"/>: the edges of the upward tiles, which between them hold every edge
		/// once.
		/// </summary>
		private void DrawGrid(Color color, Halfling.Geometry.RotRect viewRect)
		{
			// Half the rect's diagonal is used as the radius, so the circle encloses the whole
			// view rect whatever its rotation.
			var view = new Halfling.Geometry.Circle(viewRect.Center, viewRect.Size.Length / 2);
			var coords = new System.Collections.Generic.List<TriCoord>();
			Sim.Nebulas.GetApproxInside(view, coords);
			float size = Sim.Nebulas.TriangleSize;
			App.Graphics.SetToMaterial(null);
			foreach (TriCoord coord in coords)
			{
				if (!coord.IsUp)
					continue;
				foreach (Halfling.Geometry.Segment edge in coord.GetEdges())
					App.Graphics.Draw(new Seg(new Halfling.Geometry.Segment(edge.Point1 * size, edge.Point2 * size), color));
			}
		}

		public override void Input()
		{
			// The held state is read rather than a single press, so dragging the cursor paints
			// every tile it crosses.
			if (Inputs.Game.UseTool || Inputs.CreativeMode.RemoveNebula)
			{
				TriCoord coord = Sim.Nebulas.GetCoordUnderWorldPoint(Sim.WorldMouseLoc);
				ID<NebulaTypeRules> nebulaType = GetNebulaType();
				// A tile that already holds the wanted type is skipped, so holding the button over
				// one tile does not queue an input each frame.
				if (Sim.Nebulas[coord] != nebulaType)
				{
					Game.NetManager.EnqueueInput(new MPSetNebulaTypeInput(coord, nebulaType));
				}
			}
		}

		private ID<NebulaTypeRules> GetNebulaType()
		{
			if (Inputs.Design.EraseCursorMode || Inputs.CreativeMode.RemoveNebula)
			{
				// The default ID is the value written to remove a tile's nebula, used by both the
				// erase cursor mode and the remove key.
				return default(ID<NebulaTypeRules>);
			}

			return this.NebulaType;
		}

		#region Multiplayer

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetNebulaType")]
		public class MPSetNebulaTypeInput : MPInput
		{
			[Serialize] public TriCoord Coord { get; private set; }
			[Serialize] public ID<NebulaTypeRules> NebulaType { get; private set; }

			public MPSetNebulaTypeInput(TriCoord coord, ID<NebulaTypeRules> nebulaType)
			{
				this.Coord = coord;
				this.NebulaType = nebulaType;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				game.Sim.Nebulas[Coord] = NebulaType;
			}
		}

		#endregion Multiplayer
	}
}
