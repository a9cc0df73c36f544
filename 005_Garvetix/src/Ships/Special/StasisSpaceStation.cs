using System;
using Garvetix.Simulation.Stasis;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

#nullable enable

namespace Garvetix.Ships.Special
{
    /// <summary>
    /// The stasis counterpart of a <see cref="SpaceStation"/>: the landmark of a station ship while
    /// the ship lies in stasis. It keeps whether the station operates (the live station copies it
    /// over both ways) and is listed with the sim's stations while it is in the scene.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    class StasisSpaceStation : StasisLandmark
    {
        [Serialize(Optional = true)]
        public bool IsOperating { get; set; }

        public StasisSpaceStation(StasisSpawner ss, ITextProvider name, StasisLandmarkIcons? icons, bool isFtlPoint)
            : base(ss, name, icons, isFtlPoint)
        {
        }

        /// <summary>
        /// The station landmark of <paramref name="spawner"/>; null when it has none, or (with
        /// <paramref name="onlyOperating"/>) when its station does not operate.
        /// </summary>
        public static StasisSpaceStation? GetStation(StasisSpawner spawner, bool onlyOperating)
        {
            if (spawner is null)
                throw new ArgumentNullException(nameof(spawner));

            var station = GetLandmark(spawner) as StasisSpaceStation;
            if (onlyOperating && station?.IsOperating != true)
                return null;
            return station;
        }

        protected sealed override void OnComponentActivated3()
        {
            SpaceStation.RegisterStasisStation(Sim, this);
        }

        protected override void OnComponentDeactivated3()
        {
            SpaceStation.UnregisterStasisStation(Sim, this);
        }
    }
}
