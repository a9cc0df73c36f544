/*
 * Defines a career mission objective that fails once too many of its target ships are killed, plus
 * a nested spawner that builds one from spawned objects. The spawner gathers target ships by tag,
 * picks how many must survive, and optionally links a POI doodad and a landmark ship. After
 * RegisterEvents, each target's Killed event triggers a recount that either calls Fail or
 * refreshes the display lines. Map area, association and camera focus prefer living or on-radar
 * targets, then fall back to an explored POI and then to a landmark ship on radar.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Missions.Objectives
{
   /// <summary>
   ///    Objective to protect the specified target ships.
   /// </summary>
   [ReflectiveSerialization(Explicit = true)]
   [SerialDerivedType(TypeName = "ProtectShips")]
   class ProtectShipsObjective : Objective
   {
      /// <summary>
      /// The constructor's list instance is stored as given. Its order matters: GetFirstMapNode
      /// returns the first living target, and single-target paths read index 0.
      /// </summary>
      [Serialize(Alias = "TargetShips")]
      readonly List<ObjectiveTargetShip> _targetShips;

      /// <summary>
      ///    The list of target ships that need to be saved.
      /// </summary>
      public IReadOnlyList<ObjectiveTargetShip> TargetShips => _targetShips;

      /// <summary>
      ///    The number of targets that must remain alive.
      /// </summary>
      [Serialize(Optional = true)]
      public Int32? TargetCount
      {
         // Null means every target must survive. For example, with 5 targets and a value of 3, the
         // third death leaves 2 alive, 2 < 3, and the objective fails.
         get;
         set;
      }

      /// <summary>
      ///    Description of how subsequent objectives relate to this one's tier.
      /// </summary>
      [Serialize(Optional = true)]
      public TierCombine TierCombineMode
      {
         // Passed to CombineTiers for every target when GetTierRange folds their tiers together.
         get;
         set;
      }

      /// <summary>
      ///    Offset of target ship tiers.
      /// </summary>
      [Serialize(Optional = true)]
      public Int32 TierOffset { get; set; } = 0;

      /// <summary>
      ///    Area that should be discovered when the target ships are.
      /// </summary>
      [Serialize(Optional = true)]
      public ObjectID? POIDoodadID
      {
         // Used as the map area when no target is on radar. It is also the only POI that
         // IsPOIAssociated accepts, and it is a camera-focus fallback once explored.
         get;
         set;
      }

      /// <summary>
      ///    Landmark that should be used for the objective's world location.
      /// </summary>
      [Serialize(Optional = true)]
      public ObjectID? LandmarkID
      {
         // Matched against a ship's UniqueID in IsShipAssociated and looked up in Sim.Ships as the
         // last area and focus fallback, but only while the ship is within the local player's
         // radar.
         get;
         set;
      }

      /// <summary>
      ///    Whether or not the an undiscovered POI should be discovered when the objective is activated.
      /// </summary>
      [Serialize(Optional = true)]
      public Boolean DiscoverPOIWhenActivated
      {
         // When set, RegisterEvents clears IsUndiscovered on the POI, and GetAreaLocation shows
         // the POI even if it is not yet explored.
         get;
         set;
      }

      /// <summary>
      ///    Whether or not the target ships should be listed separately.
      ///    This is forced on if there is only one target.
      /// </summary>
      [Serialize(Optional = true)]
      public Boolean ListTargetsIndividually
      {
         // The display code checks for more than one target, so zero or one target always takes
         // the per-target path. With zero targets that path produces no lines.
         get;
         set;
      }

      /// <summary>
      ///    Optional override for the name of the POI to protect..
      /// </summary>
      [Serialize(Optional = true)]
      public String OverrideDisplayFormatKey
      {
         // Filled by a named format using the arguments from GetStringArgs. It only affects the
         // aggregated display line.
         get;
         set;
      }

      /// <summary>
      ///    Name in the script of this objective type.
      /// </summary>
      public override String ScriptTypeName => "ProtectShips";

      /// <summary>
      ///    Constructor.
      /// </summary>
      /// <param name="targetShips"></param>
      public ProtectShipsObjective( [NotNull] List<ObjectiveTargetShip> targetShips )
      {
         if( targetShips == null )
            throw new ArgumentNullException( nameof( targetShips ) );

         _targetShips = targetShips;
         // The objective starts satisfied: protection holds until enough targets die for
         // OnTargetShipDefeated to call Fail.
         Completion   = CompletionState.Completed;
      }

      /// <summary>
      ///    Generic serial constructor.
      /// </summary>
      [GenericConstructor]
      protected ProtectShipsObjective( GenericSerialReader reader )
      {
         reader.ReflectiveRead( this );

         // A loaded Active state is turned back into Completed, matching the constructor's
         // starting state.
         if( Completion == CompletionState.Active )
            Completion = CompletionState.Completed;
      }

      public override void GetIntegrityHash( IntegrityHash iHash )
      {
         base.GetIntegrityHash( iHash );

         // The count is hashed before the items, so the hash records where the target sequence
         // ends.
         _targetShips.Count.GetIntegrityHash( iHash );
         foreach( var targetShip in _targetShips )
            targetShip.GetIntegrityHash( iHash );

         ( TargetCount ?? 0 ).GetIntegrityHash( iHash );

         // A null ID is hashed as the default ObjectID, so null and default produce the same
         // contribution.
         POIDoodadID.GetValueOrDefault().GetIntegrityHash( iHash );

         LandmarkID.GetValueOrDefault().GetIntegrityHash( iHash );

         DiscoverPOIWhenActivated.GetIntegrityHash( iHash );
      }

      /// <summary>
      /// Folds each target's tier into one range through CombineTiers, then shifts both ends by
      /// TierOffset. For example, a combined 3..5 with offset 1 gives 4..6. With no targets the
      /// loop never runs, and null is returned.
      /// </summary>
      public override Range<Int32>? GetTierRange( SimRoot curSim )
      {
         Range<Int32>? fullRange = null;
         // Scratch value handed by ref to every CombineTiers call in the loop.
         Range<Int32>  tmpRange  = default;
         for( int i = 0; i < _targetShips.Count; i++ )
         {
            CombineTiers( curSim.Game, ref fullRange, _targetShips[i].GetTargetTier( curSim ), TierCombineMode,
                          ref tmpRange );
         }

         if( fullRange != null )
         {
            var r2 = fullRange.Value;
            return new Range<Int32>( r2.Min + TierOffset,
                                     r2.Max + TierOffset );
         }

         return null;
      }

      public override void GetDisplayLines( List<DisplayLine> lines, GameRoot game, CompletionState parentState )
      {
         DisplayLine dispLine;

         // Several targets without individual listing collapse into one counter line whose focus
         // callbacks are the parameterless overloads.
         if( _targetShips.Count > 1 && !ListTargetsIndividually )
         {
            dispLine.CanFocus   = CanFocusDisplayLine;
            dispLine.OnFocused  = OnDisplayLineFocused;

            // The survivor count excludes ships whose IsAlive is false. For example, 4 targets
            // with one dead and no TargetCount gives 3 of 4, which is Failed. With TargetCount 2
            // the same line is Active, or Completed when the parent is Completed.
            Int32             needCount       = TargetCount ?? _targetShips.Count;
            Int32             curCount        = _targetShips.Count( s => !IsDefeated( s ) );
            if( parentState != CompletionState.Completed )
               dispLine.State = curCount >= needCount
                                 ? CompletionState.Active
                                 : CompletionState.Failed;
            else
               dispLine.State = curCount >= needCount
                                 ? CompletionState.Completed
                                 : CompletionState.Failed;

            ITextProvider subText;
            if( OverrideDisplayFormatKey != null )
            {
               // Pooled dictionary, released when the enclosing block ends.
               using var dict = TempDictionary<String, Object>.Alloc();
               GetStringArgs( dict, game );
               subText = Strings.KeyStringNamedFmt( OverrideDisplayFormatKey, dict );
            }
            else
               subText = Strings.KeyString( "Objectives/ProtectShips" );

            // The objective's own Completion, not parentState, decides whether the counter is
            // shown. Once it has failed, only the bare text remains.
            if( Completion != CompletionState.Failed )
               dispLine.Text = Strings.KeyStringFmt( "Objectives/CountableFmt", subText, curCount, needCount );
            else
               dispLine.Text = subText;
            lines.Add( dispLine );
         }
         else
         {
            // dispLine is reused across iterations, with all four fields reassigned each time. The
            // lambdas capture the per-iteration target, so each line focuses its own ship.
            foreach( var target in _targetShips )
            {
               dispLine.Text = Strings.KeyStringFmt( "Objectives/ProtectShipFmt",
                                                     target.GetXmlTargetName( game.Sim ) );
               if( parentState != CompletionState.Completed )
                  dispLine.State = IsDefeated( target ) ? CompletionState.Failed : CompletionState.Active;
               else
                  dispLine.State = IsDefeated( target ) ? CompletionState.Failed : CompletionState.Completed;
               dispLine.CanFocus  = g => CanFocusDisplayLine( g, target );
               dispLine.OnFocused = g => OnDisplayLineFocused( g, target );
               lines.Add( dispLine );
            }
         }
      }

      /// <summary>
      /// Returns the map node of the first target in list order that is not defeated. It returns
      /// null when the list is empty or every target is dead.
      /// </summary>
      public override MapNode GetFirstMapNode( GameRoot game )
      {
         for( int i = 0; i < _targetShips.Count; i++ )
            if( !IsDefeated( _targetShips[i] ) )
               return _targetShips[i].MapNode;
         return null;
      }

      /// <summary>
      /// Priority order: nothing once failed, then the bounding circle of on-radar targets, then
      /// the POI, then a zero-radius point at an on-radar landmark.
      /// </summary>
      public override Circle? GetAreaLocation( GameRoot game )
      {
         if( Completion == CompletionState.Failed )
            return null;

         var tgtRadius = _GetTargetsBoundingCircle();
         if( tgtRadius != null )
            return tgtRadius.Value;

         // The POI uses its world scale as the radius. It is offered only if explored, or if
         // DiscoverPOIWhenActivated is set.
         if( POIDoodadID is { } id && game.Sim.Doodads[id] is POIDoodad poi &&
             ( poi.IsExplored || DiscoverPOIWhenActivated ) )
         {
            return new Circle( poi.WorldLocation, poi.WorldUniformScale );
         }
         if( LandmarkID is not null && game.Sim.Ships[LandmarkID.Value] is { } landmark )
         {
            if( landmark.IsWithinRadarOfLocalPlayer )
               return new Circle( landmark.WorldLocation, 0f );
         }
         return null;

         // Grows a circle to enclose every target ship within the local player's radar, using
         // Circle.BoundCircles. It stays null when none are visible.
         Circle? _GetTargetsBoundingCircle()
         {
            Circle? tgtRadius = null;
            for( Int32 idx = 0; idx < _targetShips.Count; ++idx )
            {
               if( _targetShips[idx].TargetShip is { IsWithinRadarOfLocalPlayer: true } ship )
               {
                  tgtRadius = tgtRadius is null
                     ? ship.WorldBoundingCircle
                     : Circle.BoundCircles( tgtRadius.Value, ship.WorldBoundingCircle );
               }
            }
            return tgtRadius;
         }
      }

      /// <summary>
      /// Dead targets no longer count as associated, but the landmark ship stays associated until
      /// the objective fails.
      /// </summary>
      public override Boolean IsShipAssociated( MetaShip ship )
      {
         if( Completion == CompletionState.Failed )
            return false;

         for( int i=0; i<_targetShips.Count; i++ )
         {
            if( IsDefeated( _targetShips[i] ) )
               continue;
            if( ship == _targetShips[i].TargetMetaShip )
               return true;
         }

         if( ship.UniqueID == LandmarkID )
            return true;

         return false;
      }

      /// <summary>
      /// The POI counts as associated only while no target ship is on radar, so the marker shifts
      /// to the ships once any of them becomes visible.
      /// </summary>
      public override Boolean IsPOIAssociated( POIDoodad poi )
      {
         if( Completion == CompletionState.Failed ||
             poi.UniqueID != POIDoodadID )
            return false;

         for( var i = 0; i < _targetShips.Count; i++ )
         {
            if( _targetShips[i].TargetShip?.IsWithinRadarOfLocalPlayer == true )
               return false;
         }
         return true;
      }

      /// <summary>
      /// target_ship is set only for a single target. target_perc is required over total times 100,
      /// so 3 required out of 4 gives 75.
      /// </summary>
      public override void GetStringArgs( Dictionary<String, Object> args, GameRoot game )
      {
         base.GetStringArgs( args, game );

         if( _targetShips.Count == 1 )
         {
            Object tgtName = _targetShips[0].GetXmlTargetName( game.Sim );
            args[ "target_ship" ] = tgtName;
         }

         var curCount  = TargetCount ?? _targetShips.Count;
         args[ "target_count" ] = curCount;
         args[ "target_perc" ]  = ( (Single)curCount / _targetShips.Count ) * 100f;

         // Collects the distinct original factions of the targets. If SoloOrDefault yields null,
         // or the faction has no rules, the "None" text is used instead.
         var commonFaction = _targetShips.Select( ots => ots.GetTargetOriginalFaction( game.Sim ) ).Distinct().SoloOrDefault();
         if( commonFaction != null && GameApp.Rules.GetFactionRules( commonFaction.Value ) is { } r )
            args[ "target_faction" ] = r.NameKey;
         else
            args[ "target_faction" ] = Strings.GetText( "Misc/None" );
      }

      /// <summary>
      /// The empty branches mean "focusable": a single focusable target, an explored POI, or a
      /// landmark on radar each lead to true.
      /// </summary>
      public override Boolean CanFocusDisplayLine( GameRoot game )
      {
         if( _targetShips.Count != 1 || !_targetShips[0].CanFocus() )
         {
            if( POIDoodadID is { } id && game.Sim.Doodads[id] is POIDoodad poi && poi.IsExplored )
            {
            }
            else if( LandmarkID is not null && game.Sim.Ships[LandmarkID.Value] is { } shp && shp.IsWithinRadarOfLocalPlayer )
            {
            }
            else
               return false;
         }
         return true;
      }

      /// <summary>
      /// Mirrors CanFocusDisplayLine. OnFocused returning false lets the camera fall back to the
      /// POI, then to the landmark.
      /// </summary>
      public override void OnDisplayLineFocused( GameRoot game )
      {
         if( _targetShips.Count != 1 || !_targetShips[0].OnFocused() )
         {
            if( POIDoodadID is { } id && game.Sim.Doodads[id] is POIDoodad poi && poi.IsExplored )
               poi.FocusCamera();
            else if( LandmarkID is not null && game.Sim.Ships[LandmarkID.Value] is { } shp && shp.IsWithinRadarOfLocalPlayer )
               shp.FocusCamera();
         }
      }

      /// <summary>
      /// Per-target variant used by individually listed lines. It falls back to the same POI and
      /// landmark checks as the aggregated line.
      /// </summary>
      Boolean CanFocusDisplayLine( GameRoot game, ObjectiveTargetShip ship )
      {
         if( !ship.CanFocus() )
         {
            if( POIDoodadID is { } id && game.Sim.Doodads[id] is POIDoodad poi && poi.IsExplored )
            {
            }
            else if( LandmarkID is not null && game.Sim.Ships[LandmarkID.Value] is { } shp && shp.IsWithinRadarOfLocalPlayer )
            {
            }
            else
               return false;
         }
         return true;
      }

      /// <summary>
      /// Per-target focus action. It falls back in the same order as the parameterless overload
      /// when the ship cannot take focus itself.
      /// </summary>
      void OnDisplayLineFocused( GameRoot game, ObjectiveTargetShip ship )
      {
         if( !ship.OnFocused() )
         {
            if( POIDoodadID is { } id && game.Sim.Doodads[id] is POIDoodad poi && poi.IsExplored )
               poi.FocusCamera();
            else if( LandmarkID is not null && game.Sim.Ships[LandmarkID.Value] is { } shp && shp.IsWithinRadarOfLocalPlayer )
               shp.FocusCamera();
         }
      }

      protected override void RegisterEvents( GameRoot game, Boolean isLoading )
      {
         if( DiscoverPOIWhenActivated &&
             POIDoodadID is { } id &&
             game.Sim is not null &&
             game.Sim.Doodads[id] is POIDoodad poi )
         {
            // Discovery happens on every registration, including on load, whenever the flag is set
            // and the doodad is a POI.
            poi.IsUndiscovered = false;
         }
         for( Int32 idx = 0; idx < _targetShips.Count; ++idx )
         {
            // Each subscription must be matched by UnregisterEvents using the same handler.
            _targetShips[ idx ].Killed += OnTargetShipDefeated;
         }
         // On a fresh activation, a target that is already dead is evaluated at once, passing the
         // first such ship as the sender. On load this is skipped, because the saved state already
         // reflects earlier deaths.
         if( !isLoading  &&  _targetShips.FirstOrDefault( IsDefeated ) is { } fs )
            OnTargetShipDefeated( fs, EventArgs.Empty );
      }

      protected override void UnregisterEvents( GameRoot game )
      {
         for( Int32 idx = 0; idx < _targetShips.Count; ++idx )
         {
            _targetShips[ idx ].Killed -= OnTargetShipDefeated;
         }
      }

      /// <summary>
      /// Recounts all survivors rather than using the sender, so repeated or duplicate events give
      /// the same result. For example, with TargetCount 2 of 3, the first death leaves 2 and only
      /// refreshes the display; the second leaves 1 and fails.
      /// </summary>
      void OnTargetShipDefeated( object sender, EventArgs e )
      {
         var needCount = TargetCount ?? _targetShips.Count;
         var curCount  = _targetShips.Count( s => !IsDefeated( s ) );
         if( curCount < needCount )
            Fail();
         else
            OnDisplayLinesChanged();
      }

      static Boolean IsDefeated( ObjectiveTargetShip ship )
      {
         // Only an explicit false counts as defeated.
         return ship.IsAlive == false;
      }

      protected override Int32 GetTypeIntegrityHash()
      {
         return 2386743;
      }


      /// <summary>
      ///    Specifies the way a spawner should locate the target ships.
      /// </summary>
      [TrackMultipleReferences]
      [ReflectivePortableHashing(Explicit = true)]
      [ReflectiveSerialization(Explicit = true)]
      [SerialDerivedType(TypeName = "ProtectShips")]
      public class Spawner : ObjectiveSpawner
      {
         /// <summary>
         ///    Specifies the tag on spawned objects to find the targets from.
         /// </summary>
         [Serialize]
         [PortableHash]
         public MultiSpawnedObjectSearch TargetsTag;

         /// <summary>
         ///    Optionally specifies the number of targets that need to be saved.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public Range<Int32>? TargetCount;

         /// <summary>
         ///    Optionally specifies the percentage of targets found that should be required.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public Single? TargetCountFraction;

         /// <summary>
         ///    Optionally specifies if the mission should be invalid if zero targets are found.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public Boolean MissionInvalidIfZeroTargets;

         /// <summary>
         ///    Optioanlly specifies the tag on spawnd objects to find the POI doodad the target ships are assigned to.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public SpawnedObjectSearch TargetAreaTag;

         /// <summary>
         ///    Optionally specifies the tag on spawned objects to find the landmark ship the target ships are assigned to.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public SpawnedObjectSearch TargetLandmarkTag;

         /// <summary>
         ///    Optionally specifies whether or not the POI referenced by <see cref="TargetAreaTag" /> should be
         ///    automatically discovered if the objective is active and
         ///    the objective target ships are not defeated.
         /// </summary>
         [Serialize( Optional = true )]
         [PortableHash]
         public Boolean AutoDiscoverTargetArea;

         /// <summary>
         ///    Optionally specifies an offset to the tier of any saved ships.
         /// </summary>
         [Serialize( Optional = true )]
         [PortableHash]
         public Int32 TierOffset;

         /// <summary>
         ///    Description of how subsequent objectives relate to this one's tier.
         /// </summary>
         [Serialize(Optional = true)]
         [PortableHash]
         public TierCombine TierCombineMode = TierCombine.None;

         /// <summary>
         ///    Whether or not the target ships should be listed separately.
         ///    This is forced on if there is only one target.
         /// </summary>
         [Serialize(Optional = true)]
         public Boolean ListTargetsIndividually;

         /// <summary>
         ///    Whether or not the display hint should be disabled.
         /// </summary>
         [Serialize(Optional = true)]
         public Boolean DisplayTextDisabled;

         /// <summary>
         ///    Optional override for the POI objective display text, e.g. Investigate "location".
         /// </summary>
         [Serialize(Optional = true)]
         public String OverrideDisplayFormatKey;

         /// <summary>
         /// Builds the objective from tagged spawned objects. It returns null, with the invalid
         /// flag taken from MissionInvalidIfZeroTargets, when no targets are found.
         /// </summary>
         protected override Objective CreateObjectiveImpl( SimRoot sim, Mission mission, Rand rand,
                                                           SpawnedObjectCollection objects, Vector2 loc,
                                                           out Boolean invalid )
         {
            var spawnedTargets = new List<ObjectiveTargetShip>();
            // Each found object becomes a target keyed by the current map node and its UniqueID,
            // which is asserted non-null.
            foreach( var spawnedTarget in objects.FindObjects( TargetsTag, loc, rand ) )
               spawnedTargets.Add( new ObjectiveTargetShip( sim.Game, sim.MapNode.UniqueID, spawnedTarget.UniqueID!.Value ) );

            if( spawnedTargets.Count == 0 )
            {
               invalid = MissionInvalidIfZeroTargets;
               return null;
            }

            var obj = new ProtectShipsObjective( spawnedTargets );
            // A TargetCount range takes precedence over the fraction. The rolled value is clamped
            // to the number found, so a range of 2..6 with 4 ships gives at most 4. The fraction
            // rounds up: 5 ships at 0.5 gives 3. With neither set, all targets must survive.
            if( TargetCount is { } tc )
               obj.TargetCount = Mathx.Min( rand.Int32( tc ), spawnedTargets.Count );
            else if( TargetCountFraction is { } frac )
               obj.TargetCount = (Int32)Mathx.Ceiling( spawnedTargets.Count * frac );

            // Each optional tag resolves to one spawned object, whose ID becomes the POI or
            // landmark reference.
            if( TargetAreaTag is not null )
            {
               var spawn = objects.FindObject( TargetAreaTag, loc, rand );
               obj.POIDoodadID = spawn.UniqueID;
            }
            if( TargetLandmarkTag is not null )
            {
               var spawn = objects.FindObject( TargetLandmarkTag, loc, rand );
               obj.LandmarkID = spawn.UniqueID;
            }
            // Copies the display and tier settings onto the objective. Only the fields copied here
            // reach the created objective.
            obj.DiscoverPOIWhenActivated = AutoDiscoverTargetArea;
            obj.ListTargetsIndividually = ListTargetsIndividually;
            obj.OverrideDisplayFormatKey = OverrideDisplayFormatKey;
            obj.TierCombineMode = TierCombineMode;
            obj.TierOffset = TierOffset;
            invalid = false;
            return obj;
         }
      }
   }
}
