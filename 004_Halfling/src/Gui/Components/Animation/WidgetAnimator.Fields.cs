using Halfling.Gui.Animation;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Halfling.Gui.Components.Animation;

public partial class WidgetAnimator {

    private readonly List<InfluencerInfo> _activeInfluencers;
    private readonly AnimatorPropertyValues _propertyValues;
    private bool _needsAnimate;

    private partial class InfluencerInfo {

        public TaskCompletionSource<object?> CompletionSource { get; }

        public IAnimInfluencer Influencer { get; }
    }

    private partial class AnimatorPropertyValues : IAnimPropertyValues {

        private readonly WidgetAnimator _animator;

        /// <summary>Per property: the value-times-weight sum and the total weight of this pass.</summary>
        private readonly Dictionary<IAnimPropertyType, (float, float)> _curValues;

        /// <summary>Per property: its value before any influencer touched it.</summary>
        private readonly Dictionary<IAnimPropertyType, float> _initialValues;

        private readonly List<IAnimPropertyType> _toRemove;
    }
}
