/*
 * Spawn rules for ship doodads that act as landmarks. A live ship gets a Landmark special
 * component, and a stasis spawn yields a StasisLandmark. Per-placement Parameters carry a
 * HideUntilDiscovered flag that sets the discovered state in both cases. CreateLandmarkComponent
 * is the virtual hook that subclasses override to supply another component type;
 * ConfigureSpawnedShip calls it after the base configuration.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("Landmark")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class LandmarkDoodadRules : ShipDoodadRules
    {
        /// <summary>
        /// Optional, so it is false when absent; it is passed to every StasisLandmark this class
        /// yields.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public bool IsFtlPoint;

        [GenericConstructor]
        public LandmarkDoodadRules(GenericSerialReader reader, ProgressTracker pt)
          : base(reader, pt)
        {
        }

        public override LandmarkDoodadRules.Parameters ReadParameters(
          GenericSerialReader reader)
        {
            // Reads the landmark-specific Parameters type. The casts elsewhere in this class and
            // in subclasses expect parameters of this type.
            return reader.Read<LandmarkDoodadRules.Parameters>(ReadFlags.None, (ProgressTracker)null, (System.Reflection.MemberInfo)null);
        }

        public override IEnumerable<SceneComponent> CreateStasisSpawnerComponents(
          SimRoot sim,
          StasisDoodadSpawner spawner,
          DoodadParameters parameters)
        {
            // A landmark is discovered unless HideUntilDiscovered is true; null parameters count
            // as not hidden.
            yield return new StasisLandmark(spawner, this.DescriptionKey, null, this.IsFtlPoint)
            {
                IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true
            };
        }

        public override ISelectionState CreateSpawnerSelectionState(GameRoot game)
        {
            // Placement adds a Landmark carrying this rules' ID to the new ship's special
            // components.
            return (ISelectionState)new PlaceSpecialShipState(game, this.Ship, this.DescriptionKey, (System.Action<List<SpecialShipComponent>>)(list => list.Add((SpecialShipComponent)new Landmark(this.ID))))
            {
                Allegiance = this.Allegiance
            };
        }

        protected override void ConfigureSpawnedShip(
          SimRoot sim,
          Ship ship,
          Rand rand,
          DoodadParameters parameters)
        {
            // The base configuration runs first, and only then is the landmark component added.
            base.ConfigureSpawnedShip(sim, ship, rand, parameters);
            Landmark specialShipComponent = this.CreateLandmarkComponent(sim, ship, parameters);
            // The discovered override is applied to whatever CreateLandmarkComponent returned,
            // including a subclass's FtlGate.
            specialShipComponent.IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true;
            ship.AddSpecialComponent(specialShipComponent);
        }

        protected virtual Landmark CreateLandmarkComponent(
          SimRoot sim,
          Ship ship,
          DoodadParameters parameters)
        {
            return new Landmark(this.ID);
        }

        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        [SerialDerivedType("Landmark")]
        public new class Parameters : ShipDoodadRules.Parameters
        {
            /// <summary>
            /// Optional, so it defaults to false, which leaves landmarks discovered.
            /// </summary>
            [Serialize(Optional = true)]
            [PortableHash]
            public bool HideUntilDiscovered;
        }
    }
}
