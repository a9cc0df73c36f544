/*
 * Creates shaders for the null graphics manager by wrapping the given entry points in a NullShader
 * tied to that manager. Neither method shown reads the file or the source bytes.
 */
using Halfling.IO;
using Halfling.Geometry;
using Halfling.Performance;
using System.Drawing;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private class NullShaderFactory : ShaderFactory
        {
            #region -- Fields --
            private readonly NullGraphicsManager _gfx;
            #endregion

            #region -- Constructors --
            public NullShaderFactory(NullGraphicsManager gfx)
            {
                _gfx = gfx;
            }
            #endregion

            #region -- Protected Methods --
            protected override Shader LoadShader(AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
                => new NullShader(_gfx, filepath, vertexEntryPoint, pixelEntryPoint);
            /// <summary>
            /// The source bytes go unused, and the shader gets a null path because it came from
            /// memory rather than from a file.
            /// </summary>
            protected override Shader CreateShader(byte[] textBytes, string vertexEntryPoint, string pixelEntryPoint)
                => new NullShader(_gfx, null, vertexEntryPoint, pixelEntryPoint);
            #endregion
        }
    }
}
