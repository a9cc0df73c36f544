/*
 * Places the part between a start and end transform, driven by a numeric value from another
 * component on the same part. On add it subscribes to that value and computes the current
 * transform at once. Each value change, or becoming operational, recomputes the cached location
 * and rotation and invalidates both. While not operational, the getters fall back to the base
 * transform, though the cache stays filled.
 */
using System.Runtime.CompilerServices;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Logic
{
    internal partial class PartTransformLerp : OperationalChainablePartComponent
    {
        private IPartComponentValue _valueFrom;
        private Vector2 _curLoc;
        private Direction _curRot;

        public PartTransformLerpRules Rules
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Unsafe.As<PartTransformLerpRules>(base.Rules);
            }
        }

        public PartTransformLerp(PartTransformLerpRules rules)
            : base(rules)
        {
        }

        protected sealed override void OnAddedToPart3(Part part)
        {
            // The result is dereferenced without a null check, so ValueFrom must name a component
            // on this part that implements IPartComponentValue.
            _valueFrom = part.GetComponent<IPartComponentValue>(Rules.ValueFrom);
            _valueFrom.ValueChanged += OnValueChanged;
            // Fills the cache right away so it is valid before the first value change.
            OnValueChanged(null, null);
        }

        protected sealed override void OnRemovedFromPart3(Part part)
        {
            _valueFrom.ValueChanged -= OnValueChanged;
            _valueFrom = null;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            UpdatedCurPosAndRot();
            InvalidateTransform();
        }

        protected sealed override void OnOperational()
        {
            UpdatedCurPosAndRot();
            InvalidateTransform();
        }

        protected sealed override void OnNonOperational()
        {
            // Only invalidates. The getters below check IsOperational and so return the base
            // transform without touching the cache.
            InvalidateTransform();
        }

        private void InvalidateTransform()
        {
            InvalidateLocation();
            InvalidateRotation();
        }

        /// <summary>
        /// The transform between the rules' start and end at the source's value (0 at the start,
        /// 1 at the end).
        /// </summary>
        private void UpdatedCurPosAndRot()
        {
            float t = _valueFrom.Value;
            _curLoc = Vector2.Lerp(Rules.StartLocation, Rules.EndLocation, t);
            _curRot = Direction.Lerp(Rules.StartRotation, Rules.EndRotation, t);
        }

        protected override Vector2 GetRulesLocation()
        {
            // The cached location is used only while operational. Otherwise the base rules
            // location applies.
            return IsOperational ? _curLoc : base.GetRulesLocation();
        }

        protected override Direction GetRulesRotation()
        {
            return IsOperational ? _curRot : base.GetRulesRotation();
        }
    }
}
