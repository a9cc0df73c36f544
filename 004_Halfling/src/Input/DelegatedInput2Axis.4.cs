/*
 * Turns caller-supplied functions into input axes that hold no values of their own, so each read
 * calls the function again. The 2D types split one vector-returning function into X and Y axes
 * through lambdas and pass both to a wrapping base.
 */
using System;
using System.Dynamic;

using Ent = Halfling.Entities;
using Geom = Halfling.Geometry;
using Halfling;

namespace Halfling.Input
{
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <summary>
        /// Each component lambda calls the whole vector function and keeps one field, so reading X
        /// and Y calls value() twice.
        /// </summary>
        public DelegatedInputInt2Axis( InputManager im, Func<Geom.IntVector2D> value, Func<Geom.IntVector2D> prevValue )
            : base(im,
                    new DelegatedInputIntAxis( im, () => value().X, () => prevValue().X ),
                    new DelegatedInputIntAxis( im, () => value().Y, () => prevValue().Y ) )
        {
        }
    }


    public class DelegatedInputIntAxis : InputIntAxis
    {
        /// <summary>
        /// These are called on every read; nothing is cached between reads.
        /// </summary>
        protected Func<int> _value, _prevValue;
        protected InputManager _im;
        public override int Value { get { return _value(); } }

        public override int PrevValue { get { return _prevValue(); } }

        public DelegatedInputIntAxis( InputManager im, Func<int> value, Func<int> prevValue )
        {
            // Null arguments throw at construction, not at the first read.
            _im = im ?? throw new ArgumentNullException( "im" );
            _value = value ?? throw new ArgumentNullException( "value" );
            _prevValue = prevValue ?? throw new ArgumentNullException( "prevValue" );
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }


    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <summary>
        /// Same split as the integer version, but into floating-point axes.
        /// </summary>
        public DelegatedInput2Axis( InputManager im, Func<Geom.Vector2D> value, Func<Geom.Vector2D> prevValue )
            : base(im,
                    new DelegatedInputAxis( im, () => value().X, () => prevValue().X ),
                    new DelegatedInputAxis( im, () => value().Y, () => prevValue().Y ) )
        {
        }
    }
}
