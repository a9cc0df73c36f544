/*
 * Stands in for a compiled shader that defines no constants. It keeps the path and entry points
 * through the base CreationParameters, and every lookup reports the constant as missing.
 */
using Halfling.Graphics.Text;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using Halfling.IO;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private class NullShader : Shader
        {
            #region -- Fields --
            /// <summary>
            /// One empty read-only list, built in the static constructor, is shared by every
            /// instance, so Constants never allocates.
            /// </summary>
            private static readonly IReadOnlyList<ShaderConstant> s_constants;
            private readonly NullGraphicsManager _gfx;
            #endregion

            #region -- Properties --
            public override IReadOnlyList<ShaderConstant> Constants => s_constants;
            #endregion

            #region -- Constructor/Disposer --
            public NullShader(NullGraphicsManager gfx, AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
                : base(new CreationParameters(filepath, vertexEntryPoint, pixelEntryPoint))
            { 
                _gfx = gfx;
            }
            #endregion

            #region -- Misc --
            /// <summary>
            /// GetConstant throws KeyNotFoundException for any id and type, while TryGetConstant
            /// gives false with a null result and DefinesConstant gives false, so callers that
            /// probe first never reach the throw.
            /// </summary>
            public override ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type) => throw new KeyNotFoundException();
            public override bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, out ShaderConstant sc)
            {
                sc = null;
                return false;
            }

            public override bool DefinesConstant(ShaderConstantID id, ShaderConstantType type) => false;

            protected override GraphicsManager GetGraphicsManager() => _gfx;
            #endregion

            static NullShader()
            {
                s_constants = Array.AsReadOnly(new ShaderConstant[0]);
            }
        }
    }
}
