using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.Collections;
using Halfling.Geometry;

namespace Halfling.Graphics
{
    public partial class ShaderConstantCollection : DictionaryBase<(ShaderConstantID, ShaderConstantType), object>
    {
        public partial class ShaderConstantDictionary<T> : DictionaryBase<ShaderConstantID, T>
        {
            #region Fields

            /// <summary>
            /// The sender of these events is this typed dictionary, not the outer collection.
            /// Handlers attached through the collection's events get one of the nine dictionaries
            /// as sender and must use the event args to find the id and kind.
            /// </summary>
            public event EventHandler<ShaderConstantEventArgs> ConstantAdded;
            public event EventHandler<ShaderConstantEventArgs> ConstantRemoved;
            public event EventHandler<ShaderConstantEventArgs> ConstantModified;

            #endregion

            #region Properties

            public override int Count => _dict.Count;

            public override T this[ShaderConstantID id] 
            { 
                get => _dict[id]; 
                set
                {
                    // Whether the event is Added or Modified depends only on whether the id was
                    // already present. Writing the same value again still raises ConstantModified.
                    if (_dict.ContainsKey(id))
                    {
                        _dict[id] = value;
                        // Both events fire after the write, so handlers that read the dictionary
                        // see the new value.
                        ConstantModified?.Invoke(this, new ShaderConstantEventArgs(id, _type));
                    }
                    else
                    {
                        _dict.Add(id, value);
                        ConstantAdded?.Invoke(this, new ShaderConstantEventArgs(id, _type));
                    }
                }
            }

            /// <summary>
            /// This creates a new proxy on each access. Because it is a struct, that costs no heap
            /// allocation.
            /// </summary>
            public FastEnumerableProxy FastEnumerable => new FastEnumerableProxy(this);

            #endregion

            #region Constructors

            public ShaderConstantDictionary(ShaderConstantType type)
            {
                _type = type;
                // Keys are matched with ShaderConstantID.EqualityComparer, not the default
                // equality of ShaderConstantID.
                _dict = new Dictionary<ShaderConstantID, T>(ShaderConstantID.EqualityComparer);
            }

            #endregion

            #region Methods

            public override bool Remove(ShaderConstantID id)
            {
                if (_dict.Remove(id))
                {
                    ConstantRemoved?.Invoke(this, new ShaderConstantEventArgs(id, _type));
                    return true;
                }
                return false;
            }

            public override void Clear()
            {
                // The keys are copied to a list first, so each one goes through Remove and raises
                // its own ConstantRemoved, and a handler that adds or removes entries cannot break
                // this loop. Calling _dict.Clear() instead would empty the dictionary without
                // notifying anyone. An empty dictionary raises nothing.
                foreach (var k in new List<ShaderConstantID>(_dict.Keys))
                    Remove(k);
            }

            public override bool TryGetValue(ShaderConstantID id, out T value)
            {
                return _dict.TryGetValue(id, out value);
            }

            public override IEnumerator<KeyValuePair<ShaderConstantID, T>> GetEnumerator()
            {
                return _dict.GetEnumerator();
            }

            #endregion

            #region Nested Types

            public readonly partial struct FastEnumerableProxy : IEnumerable<KeyValuePair<ShaderConstantID, T>>, IEnumerable
            {
                public FastEnumerableProxy(ShaderConstantDictionary<T> scd)
                {
                    _scd = scd;
                }

                /// <summary>
                /// This returns the public struct enumerator, so a foreach over FastEnumerable
                /// needs no heap-allocated interface enumerator. Changing the dictionary during the
                /// loop makes the enumerator throw InvalidOperationException.
                /// </summary>
                public Dictionary<ShaderConstantID, T>.Enumerator GetEnumerator()
                {
                    return _scd._dict.GetEnumerator();
                }

                /// <summary>
                /// Enumerating through the interface boxes the struct enumerator. Only a foreach
                /// over the proxy's own type avoids that.
                /// </summary>
                IEnumerator<KeyValuePair<ShaderConstantID, T>> IEnumerable<KeyValuePair<ShaderConstantID, T>>.GetEnumerator()
                {
                    return _scd._dict.GetEnumerator();
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return _scd._dict.GetEnumerator();
                }
            }

            #endregion
        }

        #region Events

        /// <summary>
        /// Triggered immediately after a constant has been added to the collection.
        /// </summary>
        public event EventHandler<ShaderConstantEventArgs> ConstantAdded
        {
            // One handler is attached to all nine typed dictionaries, so it fires for every kind
            // of constant. A new constant kind must be added to every add and remove list here, to
            // Count, Clear, the constructors and GetEnumerator, or it will be silently left out.
            add
            {
                BoolConstants.ConstantAdded += value;
                IntConstants.ConstantAdded += value;
                FloatConstants.ConstantAdded += value;
                Vector2Constants.ConstantAdded += value;
                Vector3Constants.ConstantAdded += value;
                Vector4Constants.ConstantAdded += value;
                ColorConstants.ConstantAdded += value;
                MatrixConstants.ConstantAdded += value;
                TextureConstants.ConstantAdded += value;
            }
            remove
            {
                // The removals must match the additions one for one, or a handler stays attached
                // to some dictionaries after unsubscribing.
                BoolConstants.ConstantAdded -= value;
                IntConstants.ConstantAdded -= value;
                FloatConstants.ConstantAdded -= value;
                Vector2Constants.ConstantAdded -= value;
                Vector3Constants.ConstantAdded -= value;
                Vector4Constants.ConstantAdded -= value;
                ColorConstants.ConstantAdded -= value;
                MatrixConstants.ConstantAdded -= value;
                TextureConstants.ConstantAdded -= value;
            }
        }

        /// <summary>
        /// Triggered immediately after a constant has been removed from the collection.
        /// </summary>
        public event EventHandler<ShaderConstantEventArgs> ConstantRemoved
        {
            add
            {
                BoolConstants.ConstantRemoved += value;
                IntConstants.ConstantRemoved += value;
                FloatConstants.ConstantRemoved += value;
                Vector2Constants.ConstantRemoved += value;
                Vector3Constants.ConstantRemoved += value;
                Vector4Constants.ConstantRemoved += value;
                ColorConstants.ConstantRemoved += value;
                MatrixConstants.ConstantRemoved += value;
                TextureConstants.ConstantRemoved += value;
            }
            remove
            {
                BoolConstants.ConstantRemoved -= value;
                IntConstants.ConstantRemoved -= value;
                FloatConstants.ConstantRemoved -= value;
                Vector2Constants.ConstantRemoved -= value;
                Vector3Constants.ConstantRemoved -= value;
                Vector4Constants.ConstantRemoved -= value;
                ColorConstants.ConstantRemoved -= value;
                MatrixConstants.ConstantRemoved -= value;
                TextureConstants.ConstantRemoved -= value;
            }
        }

        /// <summary>
        /// Triggered immediately after a constant has been changed in the collection.
        /// </summary>
        public event EventHandler<ShaderConstantEventArgs> ConstantModified
        {
            add
            {
                BoolConstants.ConstantModified += value;
                IntConstants.ConstantModified += value;
                FloatConstants.ConstantModified += value;
                Vector2Constants.ConstantModified += value;
                Vector3Constants.ConstantModified += value;
                Vector4Constants.ConstantModified += value;
                ColorConstants.ConstantModified += value;
                MatrixConstants.ConstantModified += value;
                TextureConstants.ConstantModified += value;
            }
            remove
            {
                BoolConstants.ConstantModified -= value;
                IntConstants.ConstantModified -= value;
                FloatConstants.ConstantModified -= value;
                Vector2Constants.ConstantModified -= value;
                Vector3Constants.ConstantModified -= value;
                Vector4Constants.ConstantModified -= value;
                ColorConstants.ConstantModified -= value;
                MatrixConstants.ConstantModified -= value;
                TextureConstants.ConstantModified -= value;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of constant/value pairs contained in this collection.
        /// </summary>
        public override int Count => BoolConstants.Count +
                                     IntConstants.Count +
                                     FloatConstants.Count +
                                     Vector2Constants.Count +
                                     Vector3Constants.Count +
                                     Vector4Constants.Count +
                                     ColorConstants.Count + 
                                     MatrixConstants.Count +
                                     TextureConstants.Count;

        /// <summary>
        /// Gets or sets all constant/value pairs using the given constant name and its constant type.
        /// </summary>
        public object this[ShaderConstantID id, ShaderConstantType type]
        {
            get
            {
                switch (type)
                {
                    // A missing id throws KeyNotFoundException from the typed dictionary. Value
                    // kinds are returned boxed.
                    case (ShaderConstantType.Bool): return BoolConstants[id];
                    case (ShaderConstantType.Int): return IntConstants[id];
                    case (ShaderConstantType.Float): return FloatConstants[id];
                    case (ShaderConstantType.Vector2): return Vector2Constants[id];
                    case (ShaderConstantType.Vector3): return Vector3Constants[id];
                    case (ShaderConstantType.Vector4): return Vector4Constants[id];
                    case (ShaderConstantType.Color): return ColorConstants[id];
                    case (ShaderConstantType.Matrix): return MatrixConstants[id];
                    case (ShaderConstantType.Texture): return TextureConstants[id];
                    // Any enum value outside the nine kinds is rejected here and in every other
                    // switch on ShaderConstantType.
                    default: throw new ArgumentException($"Unknown ShaderConstantType '{type}'.", nameof(type));
                }
            }
            set
            {
                switch (type)
                {
                    // Each cast must match the kind exactly (except a Color given for a Vector4,
                    // which is stored as its R, G, B, A). A boxed long passed as Int, or a
                    // boxed double passed as Float, throws InvalidCastException. A null value for
                    // a value kind throws NullReferenceException. The cast happens before anything
                    // is stored, so a failed cast leaves the collection unchanged.
                    case (ShaderConstantType.Bool): BoolConstants[id] = (bool)value; break;
                    case (ShaderConstantType.Int): IntConstants[id] = (int)value; break;
                    case (ShaderConstantType.Float): FloatConstants[id] = (float)value; break;
                    case (ShaderConstantType.Vector2): Vector2Constants[id] = (Vector2)value; break;
                    case (ShaderConstantType.Vector3): Vector3Constants[id] = (Vector3)value; break;
                    case (ShaderConstantType.Vector4): Vector4Constants[id] = ToVector4(value); break;
                    case (ShaderConstantType.Color): ColorConstants[id] = (Color)value; break;
                    case (ShaderConstantType.Matrix): MatrixConstants[id] = (Matrix)value; break;
                    case (ShaderConstantType.Texture): TextureConstants[id] = (Texture)value; break;
                    default: throw new ArgumentException($"Unknown ShaderConstantType '{type}'.", nameof(type));
                }
            }
        }
        /// <summary>
        /// Gets or sets a constant by its ID alone. Getting finds the ID in the first kind that holds
        /// it; setting replaces the value of the kind that holds the ID, or adds it under the kind
        /// of the value's type.
        /// </summary>
        public object this[ShaderConstantID id]
        {
            get
            {
                if (TryFindType(id, out ShaderConstantType type))
                    return this[id, type];
                throw new KeyNotFoundException("The shader constant is not in the collection.");
            }
            set
            {
                if (!TryFindType(id, out ShaderConstantType type))
                {
                    type = value switch
                    {
                        bool => ShaderConstantType.Bool,
                        int => ShaderConstantType.Int,
                        float => ShaderConstantType.Float,
                        Vector2 => ShaderConstantType.Vector2,
                        Vector3 => ShaderConstantType.Vector3,
                        Vector4 => ShaderConstantType.Vector4,
                        Color => ShaderConstantType.Color,
                        Matrix => ShaderConstantType.Matrix,
                        Texture => ShaderConstantType.Texture,
                        _ => throw new ArgumentException($"No shader constant type holds a value of type {value?.GetType()}.", nameof(value)),
                    };
                }
                this[id, type] = value;
            }
        }

        public override object this[(ShaderConstantID, ShaderConstantType) key]
        {
            // The tuple form only forwards to the two-argument indexer, so both forms behave
            // identically.
            get => this[key.Item1, key.Item2];
            set => this[key.Item1, key.Item2] = value;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShaderConstantCollection"/> class that is empty.
        /// </summary>
        public ShaderConstantCollection()
        {
            BoolConstants = new ShaderConstantDictionary<bool>(ShaderConstantType.Bool);
            IntConstants = new ShaderConstantDictionary<int>(ShaderConstantType.Int);
            FloatConstants = new ShaderConstantDictionary<float>(ShaderConstantType.Float);
            Vector2Constants = new ShaderConstantDictionary<Vector2>(ShaderConstantType.Vector2);
            Vector3Constants = new ShaderConstantDictionary<Vector3>(ShaderConstantType.Vector3);
            Vector4Constants = new ShaderConstantDictionary<Vector4>(ShaderConstantType.Vector4);
            ColorConstants = new ShaderConstantDictionary<Color>(ShaderConstantType.Color);
            MatrixConstants = new ShaderConstantDictionary<Matrix>(ShaderConstantType.Matrix);
            TextureConstants = new ShaderConstantDictionary<Texture>(ShaderConstantType.Texture);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShaderConstantCollection"/> class that
        /// contains elements copied from the specified <see cref="IEnumerable{T}"/>.
        /// </summary>
        /// <param name="dictionary">The IEnumerable whose elements are copied to the new <see cref="ShaderConstantCollection"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dictionary"/> is null.</exception>
        public ShaderConstantCollection(IEnumerable<KeyValuePair<(ShaderConstantID, ShaderConstantType), object>> dictionary)
        {
            // The nine dictionaries are created before the null check and AddRange, because every
            // member of this class reads them.
            BoolConstants = new ShaderConstantDictionary<bool>(ShaderConstantType.Bool);
            IntConstants = new ShaderConstantDictionary<int>(ShaderConstantType.Int);
            FloatConstants = new ShaderConstantDictionary<float>(ShaderConstantType.Float);
            Vector2Constants = new ShaderConstantDictionary<Vector2>(ShaderConstantType.Vector2);
            Vector3Constants = new ShaderConstantDictionary<Vector3>(ShaderConstantType.Vector3);
            Vector4Constants = new ShaderConstantDictionary<Vector4>(ShaderConstantType.Vector4);
            ColorConstants = new ShaderConstantDictionary<Color>(ShaderConstantType.Color);
            MatrixConstants = new ShaderConstantDictionary<Matrix>(ShaderConstantType.Matrix);
            TextureConstants = new ShaderConstantDictionary<Texture>(ShaderConstantType.Texture);

            if (dictionary == null) 
                throw new ArgumentNullException(nameof(dictionary));

            AddRange(dictionary);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the specified constant name, constant type and value to this.
        /// </summary>
        /// <param name="id">The <see cref="ShaderConstantID" /> of the value.</param>
        /// <param name="type">The <see cref="ShaderConstantType" /> of the value.</param>
        /// <param name="value">The value to add.</param>
        public void Add(ShaderConstantID id, ShaderConstantType type, object value)
        {
            switch (type)
            {
                // The value is cast before the call, so a value of the wrong kind throws before
                // anything is added.
                case (ShaderConstantType.Bool): BoolConstants.Add(id, (bool)value); break;
                case (ShaderConstantType.Int): IntConstants.Add(id, (int)value); break;
                case (ShaderConstantType.Float): FloatConstants.Add(id, (float)value); break;
                case (ShaderConstantType.Vector2): Vector2Constants.Add(id, (Vector2)value); break;
                case (ShaderConstantType.Vector3): Vector3Constants.Add(id, (Vector3)value); break;
                case (ShaderConstantType.Vector4): Vector4Constants.Add(id, ToVector4(value)); break;
                case (ShaderConstantType.Color): ColorConstants.Add(id, (Color)value); break;
                case (ShaderConstantType.Matrix): MatrixConstants.Add(id, (Matrix)value); break;
                case (ShaderConstantType.Texture): TextureConstants.Add(id, (Texture)value); break;
                default: throw new ArgumentException($"Unknown ShaderConstantType '{type}'.", nameof(type));
            }
        }

        /// <summary>
        /// Removes the value with the specified name and type from this.
        /// </summary>
        /// <param name="id">The <see cref="ShaderConstantID" /> of the value to remove.</param>
        /// <param name="type">The <see cref="ShaderConstantType" /> of the value to remove.</param>
        /// <returns>
        /// <c>true</c> if the constant/type pair is successfully removed; otherwise, <c>false</c>.  This method also returns <c>false</c>
        /// if <paramref name="id"/> and <paramref name="type"/> were not found in the <see cref="ShaderConstantCollection"/>.
        /// </returns>
        public bool Remove(ShaderConstantID id, ShaderConstantType type)
        {
            switch (type)
            {
                // Only the dictionary for the given kind is searched. The same id under another
                // kind stays in place.
                case (ShaderConstantType.Bool): return BoolConstants.Remove(id);
                case (ShaderConstantType.Int): return IntConstants.Remove(id);
                case (ShaderConstantType.Float): return FloatConstants.Remove(id);
                case (ShaderConstantType.Vector2): return Vector2Constants.Remove(id);
                case (ShaderConstantType.Vector3): return Vector3Constants.Remove(id);
                case (ShaderConstantType.Vector4): return Vector4Constants.Remove(id);
                case (ShaderConstantType.Color): return ColorConstants.Remove(id);
                case (ShaderConstantType.Matrix): return MatrixConstants.Remove(id);
                case (ShaderConstantType.Texture): return TextureConstants.Remove(id);
                default: throw new ArgumentException($"Unknown ShaderConstantType '{type}'.", nameof(type));
            }
        }
        public override bool Remove((ShaderConstantID, ShaderConstantType) key) =>
            Remove(key.Item1, key.Item2);

        /// <summary>
        /// Removes all constants and values from this.
        /// </summary>
        public override void Clear()
        {
            // Each typed Clear raises ConstantRemoved once per entry, in this kind order, so
            // handlers may see a partly cleared collection.
            BoolConstants.Clear();
            IntConstants.Clear();
            FloatConstants.Clear();
            Vector2Constants.Clear();
            Vector3Constants.Clear();
            Vector4Constants.Clear();
            ColorConstants.Clear();
            MatrixConstants.Clear();
            TextureConstants.Clear();
        }

        /// <summary>
        /// Gets the value associated with the constant/type pair.
        /// </summary>
        /// <param name="id">The constant id of the value to get.</param>
        /// <param name="type">The constant type of the value to get.</param>
        /// <param name="value">
        /// When this method returns, contains the value associated with the specified constant/type pair, if the key is found;
        /// otherwise, the default value for the constant type. This parameter is passed uninitialized.
        /// </param>
        /// <returns><c>true</c> if the <see cref="ShaderConstantCollection"/> contains an element with the specified constant/type pair; otherwise, <c>false</c>.</returns>
        public bool TryGetValue(ShaderConstantID id, ShaderConstantType type, out object value)
        {
            switch (type)
            {
                // On a miss, value holds the boxed default of that kind, such as false for Bool, 0
                // for Int or 0f for Float. Every call boxes the value, including on a miss.
                case (ShaderConstantType.Bool): 
                    var r1 = BoolConstants.TryGetValue(id, out var vBool); value = vBool; return r1;
                case (ShaderConstantType.Int): 
                    var r2 = IntConstants.TryGetValue(id, out var vInt); value = vInt; return r2;
                case (ShaderConstantType.Float): 
                    var r3 = FloatConstants.TryGetValue(id, out var vFloat); value = vFloat; return r3;
                case (ShaderConstantType.Vector2): 
                    var r4 = Vector2Constants.TryGetValue(id, out var vVec2); value = vVec2; return r4;
                case (ShaderConstantType.Vector3): 
                    var r5 = Vector3Constants.TryGetValue(id, out var vVec3); value = vVec3; return r5;
                case (ShaderConstantType.Vector4): 
                    var r6 = Vector4Constants.TryGetValue(id, out var vVec4); value = vVec4; return r6;
                case (ShaderConstantType.Color): 
                    var r7 = ColorConstants.TryGetValue(id, out var vColor); value = vColor; return r7;
                case (ShaderConstantType.Matrix): 
                    var r8 = MatrixConstants.TryGetValue(id, out var vMat); value = vMat; return r8;
                case (ShaderConstantType.Texture):
                    var r9 = TextureConstants.TryGetValue(id, out var vTex); value = vTex; return r9;
                default: throw new ArgumentException($"Unknown ShaderConstantType '{type}'.", nameof(type));
            }
        }
        private bool TryFindType(ShaderConstantID id, out ShaderConstantType type)
        {
            for (type = ShaderConstantType.Bool; type <= ShaderConstantType.Texture; type++)
            {
                if (ContainsKey(id, type))
                    return true;
            }
            return false;
        }

        private static Vector4 ToVector4(object value)
        {
            return value is Color c ? new Vector4(c.R, c.G, c.B, c.A) : (Vector4)value;
        }

        public override bool TryGetValue((ShaderConstantID, ShaderConstantType) key, out object value) =>
            TryGetValue(key.Item1, key.Item2, out value);

        /// <summary>
        /// Determines whether the <see cref="ShaderConstantCollection"/> contains an element with the specified constant/type pair.
        /// </summary>
        /// <param name="id">The constant id to look for in this.</param>
        /// <param name="type">The constant type to look for in this.</param>
        /// <returns>
        ///   <c>true</c> if  the <see cref="ShaderConstantCollection" /> contains an element that has the specified constant/type pair (id and type); otherwise, <c>false</c>.
        /// </returns>
        public bool ContainsKey(ShaderConstantID id, ShaderConstantType type)
        {
            // This forwards to the tuple overload in the base class, so both forms use the same
            // key.
            return ContainsKey((id, type));
        }

        /// <summary>
        /// Determines whether this contains the given constant, type and value.
        /// </summary>
        /// <param name="id">The constant id.</param>
        /// <param name="type">The constant type.</param>
        /// <param name="value">The value.</param>
        /// <returns>
        ///   <c>true</c> if this contains the constant, type and value; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(ShaderConstantID id, ShaderConstantType type, object value)
        {
            return ((ICollection<KeyValuePair<(ShaderConstantID, ShaderConstantType), object>>)this).Contains(new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((id, type), value));
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public override IEnumerator<KeyValuePair<(ShaderConstantID, ShaderConstantType), object>> GetEnumerator()
        {
            // Entries come grouped by kind in this fixed order, Bool through Texture, and within
            // each kind in the dictionary's own order. Nothing runs until the first MoveNext.
            // Changing any typed dictionary while iterating throws InvalidOperationException on
            // the next step. Value kinds are boxed for each entry.
            foreach (var k in BoolConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Bool), k.Value);
            foreach (var k in IntConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Int), k.Value);
            foreach (var k in FloatConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Float), k.Value);
            foreach (var k in Vector2Constants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Vector2), k.Value);
            foreach (var k in Vector3Constants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Vector3), k.Value);
            foreach (var k in Vector4Constants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Vector4), k.Value);
            foreach (var k in ColorConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Color), k.Value);
            foreach (var k in MatrixConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Matrix), k.Value);
            foreach (var k in TextureConstants.FastEnumerable) yield return new KeyValuePair<(ShaderConstantID, ShaderConstantType), object>((k.Key, ShaderConstantType.Texture), k.Value);
        }

        #endregion
    }
}
