/*
 * Fills one particle data channel, named by DataOut, with the single constant Value for a range of
 * particles. The element type written depends on Value.Type. In the editor, Value is edited on its
 * own before the updater's other members.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System;
using System.Reflection;

namespace Halfling.Particles.Updaters
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetValue")]
    public partial class ParticleSetValue : BaseParticleDataUpdater, IEditable
    {
        [Serialize(Optional = true)]
        public ParticleDataID DataOut { get; set; }

        /// <summary>
        /// Writes through raw pointers with no bounds check, so startIndex+count must not exceed
        /// the channel's length.
        /// </summary>
        protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
        {
            switch (Value.Type)
            {
                case ParticleDataType.Float:
                // Angles share the float layout and are requested as a Float channel.
                case ParticleDataType.Angle:
                    {
                        // Moves the pointer to startIndex. For example, startIndex 10 and count 5
                        // write elements 10 through 14.
                        float* data = (float*)state.GetParticleData(DataOut, ParticleDataType.Float) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.FloatValue;
                        break;
                    }
                case ParticleDataType.Vector2:
                    {
                        Vector2* data = ((Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2)) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.Vector2Value;
                        break;
                    }
                case ParticleDataType.Vector3:
                    {
                        Vector3* data = ((Vector3*)state.GetParticleData(DataOut, ParticleDataType.Vector3)) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.Vector3Value;
                        break;
                    }
                case ParticleDataType.Vector4:
                // Colors are stored and written as Vector4.
                case ParticleDataType.Color:
                    {
                        Vector4* data = ((Vector4*)state.GetParticleData(DataOut, ParticleDataType.Vector4)) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.Vector4Value;
                        break;
                    }
                case ParticleDataType.Int:
                    {
                        int* data = (int*)state.GetParticleData(DataOut, ParticleDataType.Int) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.IntValue;
                        break;
                    }
                case ParticleDataType.IntVector2:
                    {
                        IntVector2* data = (IntVector2*)state.GetParticleData(DataOut, ParticleDataType.IntVector2) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.IntVector2Value;
                        break;
                    }
                case ParticleDataType.IntVector3:
                    {
                        IntVector3* data = (IntVector3*)state.GetParticleData(DataOut, ParticleDataType.IntVector3) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.IntVector3Value;
                        break;
                    }
                case ParticleDataType.IntVector4:
                    {
                        IntVector4* data = (IntVector4*)state.GetParticleData(DataOut, ParticleDataType.IntVector4) + startIndex;
                        for (int i = 0; i < count; ++i)
                            data[i] = Value.IntVector4Value;
                        break;
                    }
                default:
                    // Any other data type throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Form factor selection is left to the factory, using this object's runtime type.
        /// </summary>
        EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags) =>
            ef.GetEditorFormFactor(GetType(), member, this, curPath, flags);

        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            // Value gets its own editor under the path curPath + "/Value", and the result is
            // assigned back to the property.
            Value = (FlexValue)ef.OnEditorGui(gui, typeof(FlexValue), null, Value, curPath + "/Value", flags);
            ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, false, true);
            // Returns this object so the caller stores the edited updater.
            return this;
        }
    }
}
