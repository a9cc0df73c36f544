/*
 * Copies a scene node's world transform into particle data while a particle system updates. The
 * first four updaters fill every particle in a range with one value: a local velocity, location,
 * rotation or uniform scale converted to world space. The last four read a per-particle channel
 * and write its world-space form to another channel. Each updater finds the node with
 * DataStack.Get<SceneNode>(), so it relies on the caller having pushed that node, as
 * SceneParticleEmitter and SceneParticleSystem do around their updates. Float channels are written
 * four at a time and Vector2 channels two at a time through Vector4 pointers, with a scalar loop
 * for the leftover elements, and every updater returns false from AllowMultithreading.
 */
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;

namespace Halfling.Scene2D.Particles
{
    /// <summary>
    /// Writes one world-space velocity into every particle of the range; the node's rotation and
    /// scale affect it but its translation does not.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetWorldSpaceVelocity")]
    class ParticleSetWorldSpaceVelocity : BaseParticleDataUpdater
    {
        /// <summary>
        /// Channel that receives the result, fetched as Vector2 data.
        /// </summary>
        [Serialize(Optional = true)]
        public ParticleDataID VelocityOut { get; set; }

        /// <summary>
        /// Velocity in the node's local frame; it is converted again on each call, so node movement
        /// between updates is picked up.
        /// </summary>
        [Serialize(Optional = true)]
        public Geometry.Vector2 LocalVelocity { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            // Vector2.TransformNormal treats the vector as a row and ignores the translation part
            // of the matrix, so only the rotation and scale of the transposed node transform act
            // on the velocity.
            Vector2 worldVelocity = Vector2.TransformNormal((Vector2)LocalVelocity, Matrix4x4.Transpose((Matrix4x4)node.WorldTransform));

            // Two copies of the velocity packed side by side, so one Vector4 store fills two
            // consecutive Vector2 slots.
            Vector4 worldVelocity4 = new Vector4(
                worldVelocity.X,
                worldVelocity.Y,
                worldVelocity.X,
                worldVelocity.Y);

            // Offsetting as Vector2* first makes startIndex count particles rather than pairs;
            // after the cast to Vector4*, index i covers particles 2i and 2i+1.
            Vector4* outputPos = (Vector4*)((Vector2*)state.GetParticleData(VelocityOut, ParticleDataType.Vector2) + startIndex);

            // Worked case: a count of 5 gives vectorCount 2, so the first loop fills particles 0
            // to 3 and the tail loop handles only index 4.
            int vectorCount = count / 2;
            for (int i = 0; i < vectorCount; i++)
            {
                outputPos[i] = worldVelocity4;
            }
            // Indexing through Vector2* from the same base pointer makes i a particle index here,
            // not a pair index.
            for (int i = vectorCount * 2; i < count; i++)
            {
                ((Vector2*)outputPos)[i] = worldVelocity;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Fills every particle in the range with one world-space location derived from LocalLocation.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetWorldSpaceLocation")]
    class ParticleSetWorldSpaceLocation : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID LocationOut { get; set; }

        [Serialize(Optional = true)]
        public Geometry.Vector2 LocalLocation { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            // Unlike TransformNormal, Transform adds the matrix's translation, so a LocalLocation
            // of zero lands at the node's world position.
            Vector2 worldLocation = Vector2.Transform((Vector2)LocalLocation, Matrix4x4.Transpose((Matrix4x4)node.WorldTransform));

            Vector4 worldLocation4 = new Vector4(
                worldLocation.X,
                worldLocation.Y,
                worldLocation.X,
                worldLocation.Y);

            // Uses the same pair packing as the velocity setter: two particles per Vector4 store.
            Vector4* outputPos = (Vector4*)((Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex);

            int vectorCount = count / 2;
            for (int i = 0; i < vectorCount; i++)
            {
                outputPos[i] = worldLocation4;
            }
            for (int i = vectorCount * 2; i < count; i++)
            {
                ((Vector2*)outputPos)[i] = worldLocation;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Fills the range with one world angle, LocalRotation plus the node's world rotation; the sum
    /// is not wrapped.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetWorldSpaceRotation")]
    class ParticleSetWorldSpaceRotation : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID RotationOut { get; set; }

        [Serialize(Optional = true)]
        public Direction LocalRotation { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            float rotation = (float)((float)LocalRotation + node.WorldRotation);

            Vector4 rotation4 = new Vector4(
                rotation,
                rotation,
                rotation,
                rotation);

            // The int* step is used only for its 4-byte stride, which matches a float, so
            // startIndex counts particles before the pointer is reinterpreted as groups of four.
            Vector4* outputPos = (Vector4*)((int*)state.GetParticleData(RotationOut, ParticleDataType.Float) + startIndex);

            // Four floats fit in each Vector4: a count of 10 gives vectorCount 2, filling
            // particles 0 to 7, and the tail writes 8 and 9.
            int vectorCount = count / 4;
            for (int i = 0; i < vectorCount; i++)
            {
                outputPos[i] = rotation4;
            }
            for (int i = vectorCount * 4; i < count; i++)
            {
                ((float*)outputPos)[i] = rotation;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Fills the range with the node's world uniform scale times LocalScale, so a LocalScale of 0
    /// gives zero scale.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetWorldSpaceScale")]
    class ParticleSetWorldSpaceScale : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID ScaleOut { get; set; }

        [Serialize(Optional = true)]
        public float LocalScale { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            float uniformScale = node.WorldUniformScale * LocalScale;

            Vector4 uniformScale4 = new Vector4(
                uniformScale,
                uniformScale,
                uniformScale,
                uniformScale);

            Vector4* outputPos = (Vector4*)((int*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex);

            int vectorCount = count / 4;
            for (int i = 0; i < vectorCount; i++)
            {
                outputPos[i] = uniformScale4;
            }
            for (int i = vectorCount * 4; i < count; i++)
            {
                ((float*)outputPos)[i] = uniformScale;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Converts each particle's velocity from VelocityIn into world space and stores it in
    /// VelocityOut. Each element is read before its own slot is written, so both IDs may name the
    /// same channel.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "VelocityToWorldSpace")]
    public class ParticleVelocityToWorldSpace : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID VelocityIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID VelocityOut { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            // The matrix is transposed once per call rather than per particle; as in the setter,
            // TransformNormal ignores translation.
            Matrix4x4 transpose = Matrix4x4.Transpose((Matrix4x4)node.WorldTransform);

            Vector2* inputVelocity = (Vector2*)state.GetParticleData(VelocityIn, ParticleDataType.Vector2) + startIndex;
            Vector2* outputVelocity = (Vector2*)state.GetParticleData(VelocityOut, ParticleDataType.Vector2) + startIndex;

            for (int i = 0; i < count; i++)
            {
                outputVelocity[i] = Vector2.TransformNormal(inputVelocity[i], transpose);
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Per-particle counterpart of the location setter: each point goes through the full transform,
    /// translation included.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "LocationToWorldSpace")]
    public class ParticleLocationToWorldSpace : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID LocationIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID LocationOut { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            Matrix4x4 transpose = Matrix4x4.Transpose((Matrix4x4)node.WorldTransform);

            Vector2* inputLocation = (Vector2*)state.GetParticleData(LocationIn, ParticleDataType.Vector2) + startIndex;
            Vector2* outputLocation = (Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

            for (int i = 0; i < count; i++)
            {
                outputLocation[i] = Vector2.Transform(inputLocation[i], transpose);
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the node's world rotation to each input angle, four lanes per Vector4 add, plus a
    /// scalar tail.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "RotationToWorldSpace")]
    public class ParticleRotationToWorldSpace : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID RotationIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID RotationOut { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            float nodeRotation = (float)node.WorldRotation;

            Vector4 nodeRotation4 = new Vector4(
                nodeRotation,
                nodeRotation,
                nodeRotation,
                nodeRotation);

            // Input and output share the same index layout, so the paired loops stay in step even
            // when both IDs refer to one channel.
            Vector4* inputPos = (Vector4*)((int*)state.GetParticleData(RotationIn, ParticleDataType.Float) + startIndex);
            Vector4* outputPos = (Vector4*)((int*)state.GetParticleData(RotationOut, ParticleDataType.Float) + startIndex);

            int vectorCount = count / 4;
            for (int i = 0; i < vectorCount; i++)
            {
                outputPos[i] = inputPos[i] + nodeRotation4;
            }
            for (int i = vectorCount * 4; i < count; i++)
            {
                *((float*)outputPos + i) = *((float*)inputPos + i) + nodeRotation;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }

    /// <summary>
    /// Multiplies each input scale by the node's world uniform scale; for example, a node scale of
    /// 2 turns an input of 0.5 into 1.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ScaleToWorldSpace")]
    public class ParticleScaleToWorldSpace : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID ScaleIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID ScaleOut { get; set; }
        protected unsafe override void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            SceneNode node = DataStack.Get<SceneNode>();

            float nodeScale = node.WorldUniformScale;

            Vector4 nodeScale4 = new Vector4(
                nodeScale,
                nodeScale,
                nodeScale,
                nodeScale);

            Vector4* inputScale = (Vector4*)((int*)state.GetParticleData(ScaleIn, ParticleDataType.Float) + startIndex);
            Vector4* outputScale = (Vector4*)((int*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex);

            int vectorCount = count / 4;
            for (int i = 0; i < vectorCount; i++)
            {
                outputScale[i] = inputScale[i] * nodeScale4;
            }
            for (int i = vectorCount * 4; i < count; i++)
            {
                *((float*)outputScale + i) = *((float*)inputScale + i) * nodeScale;
            }
        }

        protected override bool AllowMultithreading()
        {
            return false;
        }
    }
}
