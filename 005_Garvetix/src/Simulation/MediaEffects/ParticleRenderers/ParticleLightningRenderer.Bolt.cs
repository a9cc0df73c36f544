using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
    /// <summary>
    /// The bolts: a jagged line from the source to the dest location, drawn with the capped line.
    /// </summary>
    partial class ParticleLightningRenderer
    {
        /// <summary>
        /// Draws a bolt from <paramref name="source"/> to <paramref name="dest"/>, in segments of
        /// about DistPerSegment. Each point between the ends is moved along the bolt by the X
        /// offset noise and across it by the Y offset noise, both read at its distance along the
        /// bolt plus <paramref name="time"/> (so a bolt whose time runs flickers) with
        /// <paramref name="seed"/>, times <paramref name="scale"/>; the moves bulge toward the
        /// middle (none at the ends) by the power BulgeExponent.
        /// </summary>
        private void DrawBolt(GraphicsManager gfx, Vector2 source, Vector2 dest, float scale, Color color, float time, uint seed)
        {
            float length = source.DistanceTo(dest);
            if (length <= 0)
                return;

            Vector2 along = (dest - source) / length;
            Vector2 across = along.Perp();
            int segments = Math.Max(1, (int)MathF.Ceiling(length / Math.Max(DistPerSegment * scale, 0.0001f)));

            CappedLine.BeginRendering();
            Vector2 prev = source;
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float dist = length * t;
                Vector2 point = source + along * dist;
                if (i < segments)
                {
                    float bulge = Mathx.Pow(4f * t * (1f - t), BulgeExponent);
                    point += along * (XOffsetPerlin.GetValue(dist + time, seed) * scale * bulge)
                        + across * (YOffsetPerlin.GetValue(dist + time, seed) * scale * bulge);
                }
                CappedLine.Draw(prev, point, color, scale, 0f, true, i == 1, i == segments);
                prev = point;
            }
            CappedLine.EndRendering();
        }

        /// <summary>
        /// The box around the bolts of the particles from <paramref name="startIndex"/> on, grown
        /// by the farthest the noise may move a point and by the line's own width.
        /// </summary>
        protected override unsafe Rect CalculateBoundingRect(ParticleSystemState state, int startIndex, int count)
        {
            var sourceLocation = (Vector2*)state.GetParticleData(SourceLocationIn, ParticleDataType.Vector2);
            var destLocation = (Vector2*)state.GetParticleData(DestLocationIn, ParticleDataType.Vector2);
            var scalePtr = (float*)(ScaleIn.HasValue ? state.GetParticleData(ScaleIn.Value, ParticleDataType.Float) : null);

            float maxOffset = Math.Max(MaxMagnitude(XOffsetPerlin.ClampOutput), MaxMagnitude(YOffsetPerlin.ClampOutput));
            Rect? bounds = null;
            for (int i = startIndex; i < startIndex + count; i++)
            {
                float scale = scalePtr != null ? scalePtr[i] : 1;
                var a = sourceLocation[i];
                var b = destLocation[i];
                var rect = CappedLine.GetRenderBounds(a, b, scale).Inflate(maxOffset * scale);
                bounds = bounds.HasValue ? Rect.BoundRects(bounds.Value, rect) : rect;
            }
            return bounds ?? default;

            static float MaxMagnitude(Range<float> range) => Math.Max(Math.Abs(range.Min), Math.Abs(range.Max));
        }
    }
}
