/*
 * Moves, turns or scales simulation objects. The constructor converts the requested world
 * transform into the object's local transform and stores that, and Execute applies the stored
 * local transforms in repeated passes.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TransformObjects")]
internal class MPTransformObjectsInput : MPInput
{
  [Serialize(ReadContentOnly = true)]
  public List<(SimObject, Vector2, Direction, float)> Objects { get; private set; } = new();

  public MPTransformObjectsInput() { }

  public MPTransformObjectsInput(SimObject obj, Vector2 worldCenter, Direction worldRot, float worldScale)
  {
    // The cast below throws InvalidCastException if obj does not implement
    // ITransformableSimObject.
    if (obj == null) throw new ArgumentNullException(nameof(obj));
    ((ITransformableSimObject)obj).GetLocalTransform(worldCenter, worldRot, worldScale,
      out var localCenter, out var localRot, out var localScale);
    Objects.Add((obj, localCenter, localRot, localScale));
  }

  public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
  {
    // Transforms that fail because of cross-dependencies are retried
    // as long as at least one transform succeeded in the previous pass.
    bool objectsRepositioned = true;
    // Passes repeat while the previous pass succeeded at least once and entries remain. Example:
    // if A (index 1) fails because it depends on B (index 0), pass one applies B, and pass two
    // retries and applies A.
    while (objectsRepositioned && Objects.Count > 0)
    {
      objectsRepositioned = false;
      // Walks backward so RemoveAt(i) shifts only entries already visited. Applied and
      // non-transformable entries leave the list, so after Execute, Objects holds only the
      // transforms that never succeeded.
      for (int i = Objects.Count - 1; i >= 0; i--)
      {
        if (Objects[i].Item1 is ITransformableSimObject transformable)
        {
          if (transformable.SetLocalTransform(Objects[i].Item2, Objects[i].Item3, Objects[i].Item4))
          {
            Objects.RemoveAt(i);
            objectsRepositioned = true;
          }
        }
        else
        {
          Objects.RemoveAt(i);
        }
      }
    }
  }
}
