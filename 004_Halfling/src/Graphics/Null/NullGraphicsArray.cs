/*
 * Backs a graphics array with a plain block of memory from Performance.SafePtr instead of a device
 * buffer, so element reads and writes, references and resizes all act directly on that block. The
 * constructor allocates it, Resize swaps it for a new block, and Dispose releases it whether
 * reached from Dispose or from the finalizer.
 */
using Halfling.Graphics.Text;
using Halfling.Geometry;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private class NullGraphicsArray<T> : GraphicsArray<T> where T : struct
        {
            #region -- Fields --
            private Performance.SafePtr<T> _data;
            /// <summary>
            /// Element count last passed to the constructor or Resize; Size reports it.
            /// </summary>
            private int _size;
            #endregion

            #region -- Indexers --
            public override T this[int i]
            {
                get { return _data[i]; }
                set { _data[i] = value; }
            }
            #endregion

            #region -- Properties --
            public override int Size => _size;
            #endregion

            #region -- Constructors/Disposers --
            public NullGraphicsArray(int size, PerformanceMode perfMode)
                : base(perfMode)
            {
                _size = size;
                _data = Performance.SafePtr<T>.Alloc(size, 1);
            }
            ~NullGraphicsArray()
            {
                Dispose(false);
            }
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                Performance.SafePtr.Dealloc(_data);
            }
            #endregion

            #region -- Misc --
            public override ref T GetRef(int index, bool readOnly = false) => ref _data[index];

            public override void Resize(int size, bool keepData = true)
            {
                if (keepData)
                {
                    // With keepData the old block stays alive until CopyBlock has copied its
                    // contents into the new one, and only then is freed.
                    var old = _data;
                    _data = Halfling.Performance.SafePtr<T>.Alloc(size, 1);
                    Halfling.Performance.SafePtr.CopyBlock(_data, old);
                    Halfling.Performance.SafePtr.Dealloc(old);
                }
                else
                {
                    Performance.SafePtr.Dealloc(_data);
                    _data = Halfling.Performance.SafePtr<T>.Alloc(size, 1);
                }

                _size = size;
            }
            public override Performance.SafePtr<T> GetTempSafePtr(bool readOnly) => _data;
            #endregion
        }
    }
}
