/*
 * Hands out input objects (buttons, float and int axes, and their two-axis pairs) by enum ID,
 * creating each on first request and caching it, and dispatches their change events once per poll.
 * Each indexer reads an array slot sized from its enum's largest value and fills an empty slot
 * under a shared lock. The two-axis indexers build wrappers over two single-axis objects fetched
 * through the other indexers. Input objects join the event-source list through the hidden register
 * method when their first handler attaches, and leave through the unregister method when their
 * last one detaches. Poll refreshes state through UpdateState before asking each registered source
 * to raise its events.
 */
using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Performance;
using System.Linq;

namespace Halfling.Input
{

    public abstract partial class InputManager : IDisposable, InputManager.IHiddenMethods
    {

        #region Instance Fields

        /// <summary>
        /// Shared by all five indexers, so first-time creation in any cache runs one thread at a
        /// time.
        /// </summary>
        private readonly LockObject _lockObj = new LockObject();
        private readonly InputButton[] _buttonCache;
        private readonly InputAxis[] _axisCache;
        private readonly Input2Axis[] _float2AxisCache;
        private readonly InputIntAxis[] _intAxisCache;
        private readonly InputInt2Axis[] _int2AxisCache;
        /// <summary>
        /// Holds the input objects that currently have at least one handler; it changes only
        /// through the IHiddenMethods implementations below.
        /// </summary>
        private readonly List<IInputEventSource> _eventSources;

        #endregion Instance Fields

        #region Properties

        public InputButton this[InputButtonID id]
        {
            get
            {
                Int32 index = (Int32)id;

                // The slot is read once without the lock and read again inside it, so two threads
                // racing on an empty slot create only one button. An id outside 0 to the enum's
                // largest value makes the array access throw IndexOutOfRangeException.
                InputButton btn = _buttonCache[index];
                if ( btn == null )
                {
                    lock ( _lockObj )
                    {
                        if ( _buttonCache[index] == null )
                            _buttonCache[index] = CreateButton( id );
                        btn = _buttonCache[index];
                    }
                }
                return btn;
            }
        }

        public InputAxis this[InputAxisID id]
        {
            get
            {
                Int32 index = (Int32)id;

                InputAxis axis = _axisCache[index];
                if ( axis == null )
                {
                    lock ( _lockObj )
                    {
                        if ( _axisCache[index] == null )
                            _axisCache[index] = CreateFloatAxis( id );
                        axis = _axisCache[index];
                    }
                }
                return axis;
            }
        }
        public Input2Axis this[Input2AxisID id]
        {
            get
            {
                Int32 index = (Int32)id;

                Input2Axis axis = _float2AxisCache[index];
                if ( axis == null )
                {
                    lock ( _lockObj )
                    {
                        if ( _float2AxisCache[index] == null )
                        {
                            // Only MouseVelocity is built, from the X and Y velocity axes. Those
                            // nested indexer calls take the same lock again, which the lock
                            // statement allows on the thread that already holds it.
                            if ( id == Input2AxisID.MouseVelocity )
                                _float2AxisCache[index] = new WrappingInput2Axis( this, this[InputAxisID.MouseXVelocity], this[InputAxisID.MouseYVelocity] );
                            else
                                throw new NotSupportedException( $"InputFloat2AxisID '{id}' is not supported." );
                        }
                        axis = _float2AxisCache[index];
                    }
                }
                return axis;
            }
        }
        public InputIntAxis this[InputIntAxisID id]
        {
            get
            {
                Int32 index = (Int32)id;

                InputIntAxis axis = _intAxisCache[index];
                if ( axis == null )
                {
                    lock ( _lockObj )
                    {
                        if ( _intAxisCache[index] == null )
                            _intAxisCache[index] = CreateIntAxis( id );
                        axis = _intAxisCache[index];
                    }
                }
                return axis;
            }
        }
        public InputInt2Axis this[InputInt2AxisID id]
        {
            get
            {
                Int32 index = (Int32)id;

                InputInt2Axis axis = _int2AxisCache[index];
                if ( axis == null )
                {
                    lock ( _lockObj )
                    {
                        if ( _int2AxisCache[index] == null )
                        {
                            // Only MouseLocation is built, pairing the cursor X and Y location
                            // axes; any other ID throws and leaves the slot null.
                            if ( id == InputInt2AxisID.MouseLocation )
                                _int2AxisCache[index] = new WrappingInputInt2Axis( this, this[InputIntAxisID.CursorXLocation], this[InputIntAxisID.CursorYLocation] );
                            else
                                throw new NotSupportedException( $"InputInt2AxisID '{id}' is not supported." );
                        }
                        axis = _int2AxisCache[index];
                    }
                }
                return axis;
            }
        }

        public IEnumerable<KeyValuePair<InputButtonID, InputButton>> AllButtons
        {
            get
            {
                // Enum.GetValues yields every defined value, so enumerating this forces creation
                // of every button.
                foreach ( InputButtonID id in Enum.GetValues( typeof( InputButtonID ) ) )
                    yield return new KeyValuePair<InputButtonID, InputButton>( id, this[id] );
            }
        }
        public IEnumerable<KeyValuePair<InputAxisID, InputAxis>> AllAxises
        {
            get
            {
                foreach ( InputAxisID id in Enum.GetValues( typeof( InputAxisID ) ) )
                    yield return new KeyValuePair<InputAxisID, InputAxis>( id, this[id] );
            }
        }
        public IEnumerable<KeyValuePair<InputIntAxisID, InputIntAxis>> AllIntAxises
        {
            get
            {
                foreach ( InputIntAxisID id in Enum.GetValues( typeof( InputIntAxisID ) ) )
                    yield return new KeyValuePair<InputIntAxisID, InputIntAxis>( id, this[id] );
            }
        }
        public IEnumerable<KeyValuePair<Input2AxisID, Input2Axis>> All2Axises
        {
            get
            {
                // For any defined ID other than MouseVelocity the indexer throws
                // NotSupportedException partway through the enumeration.
                foreach ( Input2AxisID id in Enum.GetValues( typeof( Input2AxisID ) ) )
                    yield return new KeyValuePair<Input2AxisID, Input2Axis>( id, this[id] );
            }
        }
        public IEnumerable<KeyValuePair<InputInt2AxisID, InputInt2Axis>> AllInt2Axises
        {
            get
            {
                foreach ( InputInt2AxisID id in Enum.GetValues( typeof( InputInt2AxisID ) ) )
                    yield return new KeyValuePair<InputInt2AxisID, InputInt2Axis>( id, this[id] );
            }
        }

        #endregion Properties

        #region Methods

        #region Protected

        protected InputManager()
        {
            // Each array has length equal to the largest enum value plus one, so every value cast
            // to Int32 is a valid index. For example, values 0, 1 and 5 give length 6, leaving
            // slots 2 to 4 unused. An enum with no values makes Max throw
            // InvalidOperationException.
            _buttonCache = new InputButton[Enum.GetValues( typeof( InputButtonID ) ).Cast<Int32>().Max() + 1];
            _axisCache = new InputAxis[Enum.GetValues( typeof( InputAxisID ) ).Cast<Int32>().Max() + 1];
            _float2AxisCache = new Input2Axis[Enum.GetValues( typeof( Input2AxisID ) ).Cast<Int32>().Max() + 1];
            _intAxisCache = new InputIntAxis[Enum.GetValues( typeof( InputIntAxisID ) ).Cast<Int32>().Max() + 1];
            _int2AxisCache = new InputInt2Axis[Enum.GetValues( typeof( InputInt2AxisID ) ).Cast<Int32>().Max() + 1];

            _eventSources = new List<IInputEventSource>();
        }

        /// <summary>
        /// Releases all resources used by this <see cref="InputManager"/>.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose( Boolean disposing )
        {
        }

        #endregion Protected

        #region Public

        /// <summary>
        /// Releases all resources used by this <see cref="InputManager"/>.
        /// </summary>
        public void Dispose()
        {
            // The base Dispose(Boolean) releases nothing; derived managers override it to free
            // their own resources.
            Dispose( true );
        }

        public void Poll()
        {
            // State is refreshed first so that each source's Value and PrevValue describe this
            // poll when InvokeEvents compares them.
            UpdateState();

            // The sources are copied into a temporary list so that handlers attaching or detaching
            // during dispatch, which edits _eventSources, cannot disturb this loop. A source
            // registered during dispatch is first invoked on the next poll.
            using ( TempList<IInputEventSource> eventSources = TempList<IInputEventSource>.Alloc( _eventSources ) )
            {
                for ( Int32 i = 0, mI = eventSources.Count; i < mI; i++ )
                    eventSources[i].InvokeEvents();
            }
        }
        void IHiddenMethods.RegisterEventSource( IInputEventSource eventSource )
        {
            if ( eventSource == null )
                throw new ArgumentNullException( nameof(eventSource) );

            // The list does not reject duplicates; the input classes avoid them by registering
            // only when they go from no handlers to some.
            _eventSources.Add( eventSource );
        }
        void IHiddenMethods.UnregisterEventSource( IInputEventSource eventSource )
        {
            if ( eventSource == null )
                throw new ArgumentNullException( nameof(eventSource) );

            // List.Remove drops only the first matching entry and does nothing when the source is
            // absent.
            _eventSources.Remove( eventSource );
        }

        #endregion Public

        #endregion Methods

    }

}
