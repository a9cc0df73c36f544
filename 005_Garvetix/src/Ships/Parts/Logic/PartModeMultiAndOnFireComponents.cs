/*
 * Derives a part component's toggle, trigger or float value from other components on the same
 * part: a mode component, a list of toggles, triggers or values named by ID, inputs supplied
 * through buffs, or the part's fire count. Each rules class is the serialized, hashed description,
 * and its CreateComponent builds the matching live component. Live components look up their inputs
 * by ID when added to a part and subscribe to their change events. Removal unsubscribes and clears
 * those references, so additions and removals must come in pairs. Toggle and value components
 * recompute on every input event but raise their own event only when the result differs, while
 * trigger components forward each qualifying event. PartModeToggleRules and PartMultiToggleRules
 * also answer IsBlueprintToggleOn, which reaches the live answer from rules alone using a
 * caller-supplied mode lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Quick;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Ships.Parts.Logic
{
	//====================PartModeToggle.cs=====================
	class PartModeToggle : PartComponent, IPartComponentToggle
	{
		/// <summary>
		/// Set from Rules.Mode when the component is added to a part and cleared on removal;
		/// OnModeChanged and the debug GUI read it.
		/// </summary>
		private IPartComponentMode _mode;


		public new PartModeToggleRules Rules { get; }

		/// <summary>
		/// The setter raises ToggleChanged only when the stored value actually flips, so
		/// recomputing the same result stays silent.
		/// </summary>
		private bool p_isToggleOn;
		public bool IsToggleOn {
			get {
				return p_isToggleOn;
			}
			set {
				if(value != p_isToggleOn) {
					p_isToggleOn = value;
					if(ToggleChanged != null) {
						ToggleChanged(this, EventArgs.Empty);
					}
				}
			}
		}
		public event EventHandler<EventArgs> ToggleChanged;
		/// <summary>
		/// There is no pending state here, so the anticipated value is simply the current one.
		/// </summary>
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

		public PartModeToggle(PartModeToggleRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_mode, "Mode");
		}

		protected override void OnAddedToPart(Part part)
		{
			_mode = part.GetComponent<IPartComponentMode>(Rules.Mode);
			_mode.ModeChanged += OnModeChanged;
			// The handler ignores its arguments, so calling it with nulls right after subscribing
			// syncs the toggle to the part's existing mode instead of waiting for the first
			// change.
			OnModeChanged(null, null);
		}

		protected override void OnRemovedFromPart(Part part)
		{
			_mode.ModeChanged -= OnModeChanged;
			_mode = null;
		}

		private void OnModeChanged(object sender, EventArgs e)
		{
			// A mode listed in OnModes means on, and Invert flips that through XOR. With OnModes
			// {1,2} and mode 2 the toggle is on, or off when Invert is set. An empty OnModes gives
			// off, or always on with Invert.
			IsToggleOn = Rules.OnModes.Contains(_mode.Mode) != Rules.Invert;
		}
	}

	//====================PartModeToggleRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="ModeToggle")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartModeToggleRules : PartComponentRules, IBlueprintComponentToggle
	{
		[Serialize]
		[PortableHash]
		public ID<PartComponentRules> Mode;

		[Serialize(Optional=true)]
		[PortableHash]
		public bool Invert;

		/// <summary>
		/// Has no [Serialize] attribute; the constructor fills it from the OnMode and OnModes keys,
		/// yet it still feeds the portable hash.
		/// </summary>
		[PortableHash]
		public HashSet<int> OnModes = new HashSet<int>();

		[GenericConstructor]
		PartModeToggleRules(GenericSerialReader reader)
		{
			// The single OnMode key and the OnModes array are both accepted and merged. A mode
			// given in both is stored once because this is a set, and if neither key is present
			// the set stays empty.
			reader.ReflectiveRead(this);
			if(reader.HasValueAt("OnMode")) {
				OnModes.Add(reader.ReadFromPath<int>("OnMode"));
			}
			if(reader.HasValueAt("OnModes")) {
				OnModes.AddRange(reader.ReadFromPath<int[]>("OnModes"));
			}
		}

		public override PartComponent CreateComponent()
		{
			return new PartModeToggle(this);
		}

		/// <summary>
		/// Gives the same answer as PartModeToggle from rules alone: the referenced mode rules turn
		/// the caller's lookup into a mode number, which is then tested against OnModes and Invert.
		/// Throws if the part has no component with the Mode ID, or if that component cannot report
		/// a blueprint mode.
		/// </summary>
		public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int> getToggleMode)
		{
			if (partRules == null) {
				throw new ArgumentNullException("partRules");
			}
			if (getToggleMode == null) {
				throw new ArgumentNullException("getToggleMode");
			}
			PartComponentRules mode;
			if (!partRules.ComponentsByID.TryGetValue(Mode, out mode)) {
				throw new InvalidOperationException($"Part {partRules.ID} has no component {Mode}");
			}
			var componentMode = mode as IBlueprintComponentMode;
			if (componentMode == null) {
				throw new InvalidOperationException($"Component {Mode} does not support sharing blueprint mode state.");
			}
			var triggerMode = componentMode.GetBlueprintMode(partRules, getToggleMode);
			return OnModes.Contains(triggerMode) != Invert;
		}
	}

	//====================PartModeTrigger.cs=====================
	class PartModeTrigger : OperationalPartComponent, IPartComponentTrigger
	{
		/// <summary>
		/// Bound from Rules.Mode in OnAddedToPart2 and cleared in OnRemovedFromPart2.
		/// </summary>
		private IPartComponentMode _mode;


		public new PartModeTriggerRules Rules { get; }

		public event EventHandler<EventArgs> Triggered;

		public PartModeTrigger(PartModeTriggerRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_mode, "Mode");
		}

		/// <summary>
		/// Subscribes but, unlike PartModeToggle, does not run the handler at once, so binding
		/// never fires Triggered by itself.
		/// </summary>
		protected sealed override void OnAddedToPart2(Part part)
		{
			_mode = part.GetComponent<IPartComponentMode>(Rules.Mode);
			_mode.ModeChanged += OnModeChanged;
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			_mode.ModeChanged -= OnModeChanged;
			_mode = null;
		}

		private void OnModeChanged(object sender, EventArgs e)
		{
			// Fires on each mode change event while operational. A null TriggerInModes lets every
			// mode qualify, while an empty set lets none qualify. For example, with TriggerInModes
			// {3} a change to mode 3 fires and a change to mode 4 does not.
			if(IsOperational) {
				if(Rules.TriggerInModes == null || Rules.TriggerInModes.Contains(_mode.Mode)) {
					if(Triggered != null) {
						Triggered(this, EventArgs.Empty);
					}
				}
			}
		}
	}

	//====================PartModeTriggerRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="ModeTrigger")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartModeTriggerRules : OperationalPartComponentRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartComponentRules> Mode;

		/// <summary>
		/// Optional and left null when absent, which PartModeTrigger treats as triggering in every
		/// mode.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public HashSet<int> TriggerInModes;

		public override PartComponent CreateComponent()
		{
			return new PartModeTrigger(this);
		}
	}

	//====================PartMultiToggle.cs=====================
	class PartMultiToggle : PartComponent, IPartComponentToggle
	{
		/// <summary>
		/// Index i holds the component named by Rules.Toggles[i]; the combinators rely on this
		/// pairing to read each entry's Invert flag.
		/// </summary>
		private readonly IPartComponentToggle[] _toggles;
		/// <summary>
		/// Exists only when the rules define ViaBuffs. Its proxied toggles count as extra inputs
		/// that have no per-entry inversion.
		/// </summary>
		private readonly BuffMultiProxyHandler<IPartComponentToggle> _viaBuffs;


		public new PartMultiToggleRules Rules { get; }

		private bool p_isToggleOn;
		public bool IsToggleOn {
			get {
				return p_isToggleOn;
			}
			private set {
				if(value != p_isToggleOn) {
					p_isToggleOn = value;
					if(ToggleChanged != null) {
						ToggleChanged(this, EventArgs.Empty);
					}
				}
			}
		}
		/// <summary>
		/// Uses the same combination as OnToggleChanged, but over each input's anticipated state.
		/// It is computed on every read rather than cached.
		/// </summary>
		public bool IsToggleOnAnticipated {
			get {
				bool result;
				switch(Rules.Mode) {
					case MultiToggleMode.All:
						result = All(t => t.IsToggleOnAnticipated);
						break;
					case MultiToggleMode.Any:
						result = Any(t => t.IsToggleOnAnticipated);
						break;
					case MultiToggleMode.One:
						result = One(t => t.IsToggleOnAnticipated);
						break;
					case MultiToggleMode.None:
						result = None(t => t.IsToggleOnAnticipated);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
				return result != Rules.Invert;
			}
		}
		public event EventHandler<EventArgs> ToggleChanged;

		public PartMultiToggle(PartMultiToggleRules rules)
			: base(rules)
		{
			Rules = rules;
			// Only allocated here and filled in OnAddedToPart. It stays null when no Toggles are
			// listed, and every loop checks for that.
			if(rules.Toggles != null) {
				_toggles = new IPartComponentToggle[rules.Toggles.Length];
			}
			if(Rules.ViaBuffs != null) {
				// The handler calls OnViaBuffToggleAdded and OnViaBuffToggleRemoved as
				// buff-supplied toggles come and go.
				_viaBuffs = new BuffMultiProxyHandler<IPartComponentToggle>(Rules.ViaBuffs, OnViaBuffToggleAdded, OnViaBuffToggleRemoved);
			}
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_toggles[i], $"#{i}");
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[i], $"via buff");
				}
			}
		}

		protected override void OnAddedToPart(Part part)
		{
			if(Rules.Toggles != null) {
				for(int i = 0; i < Rules.Toggles.Length; i++) {
					IPartComponentToggle toggle = part.GetComponent<IPartComponentToggle>(Rules.Toggles[i].Toggle);
					toggle.ToggleChanged += OnToggleChanged;
					_toggles[i] = toggle;
				}
				// Syncs the state once after all listed inputs are bound. With no listed Toggles
				// this step is skipped, and the state changes only when a buff toggle is added or
				// removed.
				OnToggleChanged(null, null);
			}
		}

		protected override void OnRemovedFromPart(Part part)
		{
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					// The array keeps its length, so a later add refills the same slots.
					_toggles[i].ToggleChanged -= OnToggleChanged;
					_toggles[i] = null;
				}
			}
		}

		private void OnToggleChanged(object sender, EventArgs e)
		{
			bool result;
			switch(Rules.Mode) {
				case MultiToggleMode.All:
					result = All(t => t.IsToggleOn);
					break;
				case MultiToggleMode.Any:
					result = Any(t => t.IsToggleOn);
					break;
				case MultiToggleMode.One:
					result = One(t => t.IsToggleOn);
					break;
				case MultiToggleMode.None:
					result = None(t => t.IsToggleOn);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			// The combined result is XORed with the component's own Invert. For example, mode Any
			// with no input on gives false, or true when Invert is set.
			IsToggleOn = result != Rules.Invert;
		}

		/// <summary>
		/// An entry counts as satisfied when its condition differs from its Invert flag, so an
		/// inverted entry passes while it is off. Returns false at the first failing input, and
		/// returns true when there are no inputs at all.
		/// </summary>
		private bool All(Func<IPartComponentToggle, bool> condition)
		{
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					if(condition(_toggles[i]) == Rules.Toggles[i].Invert) {
						return false;
					}
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					if(condition(_viaBuffs.ProxiedComponents[i]) == false) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true at the first input whose effective state is on, and false when there are no
		/// inputs.
		/// </summary>
		private bool Any(Func<IPartComponentToggle, bool> condition)
		{
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					if(condition(_toggles[i]) != Rules.Toggles[i].Invert) {
						return true;
					}
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					if(condition(_viaBuffs.ProxiedComponents[i]) == true) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true only when exactly one input is effectively on. A second hit returns false
		/// at once: inputs on, off, on stop at the third with false. With none on, foundOne stays
		/// false.
		/// </summary>
		private bool One(Func<IPartComponentToggle, bool> condition)
		{
			bool foundOne = false;
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					if(condition(_toggles[i]) != Rules.Toggles[i].Invert) {
						if(foundOne == false) {
							foundOne = true;
						} else {
							return false;
						}
					}
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					if(condition(_viaBuffs.ProxiedComponents[i]) == true) {
						if(foundOne == false) {
							foundOne = true;
						} else {
							return false;
						}
					}
				}
			}
			return foundOne;
		}

		/// <summary>
		/// Returns true when no input is effectively on, including when there are no inputs.
		/// </summary>
		private bool None(Func<IPartComponentToggle, bool> condition)
		{
			if(_toggles != null) {
				for(int i = 0; i < _toggles.Length; i++) {
					if(condition(_toggles[i]) != Rules.Toggles[i].Invert) {
						return false;
					}
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					if(condition(_viaBuffs.ProxiedComponents[i]) == true) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Subscribes the new buff toggle and recomputes right away, since its current state may
		/// change the combined result.
		/// </summary>
		private void OnViaBuffToggleAdded(IPartComponentToggle toggle)
		{
			toggle.ToggleChanged += OnToggleChanged;
			OnToggleChanged(null, null);
		}

		/// <summary>
		/// Unsubscribes the departing toggle and recomputes the combined state.
		/// </summary>
		private void OnViaBuffToggleRemoved(IPartComponentToggle toggle)
		{
			toggle.ToggleChanged -= OnToggleChanged;
			OnToggleChanged(null, null);
		}
	}

	//====================PartMultiToggleRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="MultiToggle")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartMultiToggleRules : PartComponentRules, IBlueprintComponentToggle
	{
		/// <summary>
		/// Optional; when absent there are no listed inputs, and ViaBuffs is the only source.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public ToggleRules[] Toggles;

		[Serialize(Optional=true)]
		[PortableHash]
		public BuffMultiProxyRules ViaBuffs;

		[Serialize]
		[PortableHash]
		public MultiToggleMode Mode;

		[Serialize(Optional=true)]
		[PortableHash]
		public bool Invert;

		public override PartComponent CreateComponent()
		{
			return new PartMultiToggle(this);
		}

		/// <summary>
		/// Evaluates only the listed Toggles, resolving each one recursively through its own rules'
		/// IsBlueprintToggleOn; buff-supplied inputs play no part here.
		/// </summary>
		public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int> getToggleMode)
		{
			if(partRules == null) {
				throw new ArgumentNullException("partRules");
			}
			if(getToggleMode == null) {
				throw new ArgumentNullException("getToggleMode");
			}
			// With an empty list, All and None give true and Any and One give false before the
			// final Invert is applied.
			ToggleRules[] toggles = Toggles ?? new ToggleRules[0];
			bool result;
			switch(Mode) {
				case MultiToggleMode.All:
					// A null Toggles counts as no inputs, as in the live component. Each nested
					// toggle is resolved against the same partRules, so a toggle that refers to
					// itself through a chain would recurse without limit.
					result = toggles.All(toggle => {
						PartComponentRules rules;
						if(!partRules.ComponentsByID.TryGetValue(toggle.Toggle, out rules)) {
							throw new InvalidOperationException($"Part {partRules.ID} has no component {toggle.Toggle}");
						}
						IBlueprintComponentToggle componentToggle = rules as IBlueprintComponentToggle;
						if(componentToggle == null) {
							throw new InvalidOperationException($"Component {toggle.Toggle} does not support sharing blueprint toggle state.");
						}
						return (componentToggle.IsBlueprintToggleOn(partRules, getToggleMode) != toggle.Invert);
					});
					break;
				case MultiToggleMode.Any:
					result = toggles.Any(toggle => {
						PartComponentRules rules;
						if(!partRules.ComponentsByID.TryGetValue(toggle.Toggle, out rules)) {
							throw new InvalidOperationException($"Part {partRules.ID} has no component {toggle.Toggle}");
						}
						IBlueprintComponentToggle componentToggle = rules as IBlueprintComponentToggle;
						if(componentToggle == null) {
							throw new InvalidOperationException($"Component {toggle.Toggle} does not support sharing blueprint toggle state.");
						}
						return (componentToggle.IsBlueprintToggleOn(partRules, getToggleMode) != toggle.Invert);
					});
					break;
				case MultiToggleMode.One:
					// result records whether a match has been seen. A second match sets it back to
					// false and leaves the loop, so exactly one effectively-on toggle is required.
					result = false;
					foreach(ToggleRules toggle in toggles) {
						PartComponentRules rules;
						if(!partRules.ComponentsByID.TryGetValue(toggle.Toggle, out rules)) {
							throw new InvalidOperationException($"Part {partRules.ID} has no component {toggle.Toggle}");
						}
						IBlueprintComponentToggle componentToggle = rules as IBlueprintComponentToggle;
						if(componentToggle == null) {
							throw new InvalidOperationException($"Component {toggle.Toggle} does not support sharing blueprint toggle state.");
						}
						if(componentToggle.IsBlueprintToggleOn(partRules, getToggleMode) != toggle.Invert) {
							if(result == true) {
								result = false;
								break;
							}
							result = true;
						}
					}
					break;
				case MultiToggleMode.None:
					// Negated Any: true only if no nested toggle is effectively on.
					result = !toggles.Any(toggle => {
						PartComponentRules rules;
						if(!partRules.ComponentsByID.TryGetValue(toggle.Toggle, out rules)) {
							throw new InvalidOperationException($"Part {partRules.ID} has no component {toggle.Toggle}");
						}
						IBlueprintComponentToggle componentToggle = rules as IBlueprintComponentToggle;
						if(componentToggle == null) {
							throw new InvalidOperationException($"Component {toggle.Toggle} does not support sharing blueprint toggle state.");
						}
						return (componentToggle.IsBlueprintToggleOn(partRules, getToggleMode) != toggle.Invert);
					});
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			// Applies the component-level Invert after the mode is decided, matching the live
			// component.
			return result != Invert;
		}

		[ReflectiveSerialization(Explicit=true)]
		[ReflectivePortableHashing(Explicit=true)]
		public class ToggleRules
		{
			[Serialize]
			[PortableHash]
			public ID<PartComponentRules> Toggle;
			[Serialize(Optional=true)]
			[PortableHash]
			public bool Invert;

			/// <summary>
			/// Accepts either a bare field node, read directly as the toggle ID with Invert left
			/// false, or a full node read field by field.
			/// </summary>
			[ObjectTextConstructor]
			ToggleRules(ObjectTextSerializer s, IOTNode node)
			{
				if(node is OTFieldNode) {
					Toggle = s.Read<ID<PartComponentRules>>(node);
				} else {
					s.ReflectiveRead(node, this);
				}
			}
		}
	}

	//====================PartMultiTrigger.cs=====================
	class PartMultiTrigger : OperationalPartComponent, IPartComponentTrigger
	{
		/// <summary>
		/// Index i holds the trigger named by Rules.Triggers[i]. The array stays null when no
		/// Triggers are listed.
		/// </summary>
		private readonly IPartComponentTrigger[] _triggers;
		private readonly BuffMultiProxyHandler<IPartComponentTrigger> _viaBuffs;


		public new PartMultiTriggerRules Rules { get; }

		public event EventHandler<EventArgs> Triggered;

		public PartMultiTrigger(PartMultiTriggerRules rules)
			: base(rules)
		{
			Rules = rules;
			if(rules.Triggers != null) {
				_triggers = new IPartComponentTrigger[rules.Triggers.Length];
			}
			if(Rules.ViaBuffs != null) {
				_viaBuffs = new BuffMultiProxyHandler<IPartComponentTrigger>(Rules.ViaBuffs, OnViaBuffTriggerAdded, OnViaBuffTriggerRemoved);
			}
		}

		/// <summary>
		/// Binds the listed triggers. No event is raised while binding.
		/// </summary>
		protected sealed override void OnAddedToPart2(Part part)
		{
			if(Rules.Triggers != null) {
				for(int i = 0; i < Rules.Triggers.Length; i++) {
					IPartComponentTrigger trigger = part.GetComponent<IPartComponentTrigger>(Rules.Triggers[i]);
					trigger.Triggered += OnTriggered;
					_triggers[i] = trigger;
				}
			}
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if(_triggers != null) {
				for(int i = 0; i < _triggers.Length; i++) {
					_triggers[i].Triggered -= OnTriggered;
					_triggers[i] = null;
				}
			}
		}

		/// <summary>
		/// The buff handler is told when the part attaches and detaches, and receives the current
		/// Part each time.
		/// </summary>
		protected sealed override void OnPartAttached()
		{
			_viaBuffs?.OnPartAttached(Part);
		}

		protected sealed override void OnPartDetaching()
		{
			_viaBuffs?.OnPartDetaching(Part);
		}

		/// <summary>
		/// Forwards every input event while operational, no matter which input fired, with this
		/// component as sender and empty arguments.
		/// </summary>
		private void OnTriggered(object sender, EventArgs e)
		{
			if(IsOperational) {
				if(Triggered != null) {
					Triggered(this, EventArgs.Empty);
				}
			}
		}

		private void OnViaBuffTriggerAdded(IPartComponentTrigger trigger)
		{
			trigger.Triggered += OnTriggered;
		}

		private void OnViaBuffTriggerRemoved(IPartComponentTrigger trigger)
		{
			trigger.Triggered -= OnTriggered;
		}
	}

	//====================PartMultiTriggerRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="MultiTrigger")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartMultiTriggerRules : OperationalPartComponentRules
	{
		[Serialize(Optional=true)]
		[PortableHash]
		public ID<PartComponentRules>[] Triggers;

		[Serialize(Optional=true)]
		[PortableHash]
		public BuffMultiProxyRules ViaBuffs;

		public override PartComponent CreateComponent()
		{
			return new PartMultiTrigger(this);
		}
	}

	//====================PartMultiValue.cs=====================
	class PartMultiValue : PartComponent, IPartComponentValue
	{
		/// <summary>
		/// Index i holds the value component named by Rules.Values[i], filled when the component is
		/// added to a part.
		/// </summary>
		private readonly IPartComponentValue[] _values;
		private readonly BuffMultiProxyHandler<IPartComponentValue> _viaBuffs;
		private float p_value;


		public new PartMultiValueRules Rules { get; }

		public float Value {
			get {
				return p_value;
			}
			// Compares with float.Equals rather than ==, so NaN equals NaN. A NaN result therefore
			// raises ValueChanged once instead of on every recomputation.
			private set {
				if(!value.Equals(p_value)) {
					p_value = value;
					if(ValueChanged != null) {
						ValueChanged(this, EventArgs.Empty);
					}
				}
			}
		}
		public event EventHandler<EventArgs> ValueChanged;

		public PartMultiValue(PartMultiValueRules rules)
			: base(rules)
		{
			Rules = rules;
			if(rules.Values != null) {
				_values = new IPartComponentValue[rules.Values.Length];
			}
			if(Rules.ViaBuffs != null) {
				_viaBuffs = new BuffMultiProxyHandler<IPartComponentValue>(Rules.ViaBuffs, OnViaBuffValueAdded, OnViaBuffValueRemoved);
			}
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			if(_values != null) {
				for(int i = 0; i < _values.Length; i++) {
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_values[i], $"#{i}");
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[i], $"via buff");
				}
			}
		}

		protected sealed override void OnAddedToPart(Part part)
		{
			if(Rules.Values != null) {
				for(int i = 0; i < Rules.Values.Length; i++) {
					IPartComponentValue value = part.GetComponent<IPartComponentValue>(Rules.Values[i]);
					value.ValueChanged += OnValueChanged;
					_values[i] = value;
				}
				OnValueChanged(null, null);
			}
		}

		protected sealed override void OnRemovedFromPart(Part part)
		{
			if(_values != null) {
				for(int i = 0; i < _values.Length; i++) {
					_values[i].ValueChanged -= OnValueChanged;
					_values[i] = null;
				}
			}
		}

		private void OnValueChanged(object sender, EventArgs e)
		{
			float result;
			switch(Rules.Mode) {
				case MultiValueMode.Add:
					// Each mode starts from its identity value, so with no inputs Add gives 0,
					// Multiply 1, Min positive infinity and Max negative infinity.
					result = CombineValues(0f, (v1, v2) => v1 + v2);
					break;
				case MultiValueMode.Multiply:
					result = CombineValues(1f, (v1, v2) => v1 * v2);
					break;
				case MultiValueMode.Min:
					result = CombineValues(float.PositiveInfinity, Mathx.Min);
					break;
				case MultiValueMode.Max:
					result = CombineValues(float.NegativeInfinity, Mathx.Max);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			// The post-steps run in the order Abs, Invert (1 - x), Negate. A combined -0.8 becomes
			// 0.8, then 0.2, then -0.2; reordering them changes the result.
			if(Rules.Abs) {
				result = Mathx.Abs(result);
			}
			if(Rules.Invert) {
				result = 1f - result;
			}
			if(Rules.Negate) {
				result = -result;
			}
			Value = result;
		}

		/// <summary>
		/// Folds the listed values in array order and then the buff-supplied ones, reading each
		/// input's current Value.
		/// </summary>
		private float CombineValues(float initValue, Func<float, float, float> combine)
		{
			float value = initValue;
			if(_values != null) {
				for(int i = 0; i < _values.Length; i++) {
					value = combine(value, _values[i].Value);
				}
			}
			if(_viaBuffs != null) {
				for(int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++) {
					value = combine(value, _viaBuffs.ProxiedComponents[i].Value);
				}
			}
			return value;
		}

		/// <summary>
		/// Subscribes the new buff value and recomputes at once so its current Value is included.
		/// </summary>
		private void OnViaBuffValueAdded(IPartComponentValue value)
		{
			value.ValueChanged += OnValueChanged;
			OnValueChanged(null, null);
		}

		private void OnViaBuffValueRemoved(IPartComponentValue value)
		{
			value.ValueChanged -= OnValueChanged;
			OnValueChanged(null, null);
		}
	}

	//====================PartMultiValueRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="MultiValue")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartMultiValueRules : PartComponentRules
	{
		[Serialize(Optional=true)]
		[PortableHash]
		public ID<PartComponentRules>[] Values;

		[Serialize(Optional=true)]
		[PortableHash]
		public BuffMultiProxyRules ViaBuffs;

		[Serialize]
		[PortableHash]
		public MultiValueMode Mode;

		[Serialize(Optional=true)]
		[PortableHash]
		public bool Abs;

		[Serialize(Optional=true)]
		[PortableHash]
		public bool Negate;

		/// <summary>
		/// Here Invert means 1 - value, not a sign flip; Negate handles the sign.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public bool Invert;

		public override PartComponent CreateComponent()
		{
			return new PartMultiValue(this);
		}
	}

	//====================PartOnFireToggle.cs=====================
	class PartOnFireToggle : PartComponent, IPartComponentToggle
	{
		public new PartOnFireToggleRules Rules { get; }

		private bool p_isToggleOn;
		public bool IsToggleOn {
			get {
				return p_isToggleOn;
			}
			private set {
				if(value != p_isToggleOn) {
					p_isToggleOn = value;
					if(ToggleChanged != null) {
						ToggleChanged(this, EventArgs.Empty);
					}
				}
			}
		}
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
		public event EventHandler<EventArgs> ToggleChanged;

		public PartOnFireToggle(PartOnFireToggleRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		protected override void OnAddedToPart(Part part)
		{
			part.FireIgnited += OnPartFiresChanged;
			part.FireExtinguished += OnPartFiresChanged;
			// Evaluates right away so that a part already burning when the component is added
			// starts on.
			OnPartFiresChanged(part, EventArgs.Empty);
		}

		protected override void OnRemovedFromPart(Part part)
		{
			part.FireIgnited -= OnPartFiresChanged;
			part.FireExtinguished -= OnPartFiresChanged;
		}

		private void OnPartFiresChanged(object sender, EventArgs e)
		{
			// A part with no ship counts zero fires and does not call CountFires. The handler
			// reads Part rather than sender, so the arguments of the initial call only fill the
			// signature.
			int fires = Part.Ship != null ? Part.CountFires() : 0;
			// The range is inclusive at both ends. With MinFires 2 and MaxFires 3, one fire is
			// off, two or three are on, and four is off.
			IsToggleOn = fires >= Rules.MinFires && fires <= Rules.MaxFires;
		}
	}

	//====================PartOnFireToggleRules.cs=====================
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="OnFireToggle")]
	[ReflectivePortableHashing(Explicit=true)]
	class PartOnFireToggleRules : PartComponentRules
	{
		public override PartComponent CreateComponent()
		{
			return new PartOnFireToggle(this);
		}

		/// <summary>
		/// The defaults of 1 and int.MaxValue make the toggle on whenever the part has any fire.
		/// Setting MinFires to 0 also turns it on with no fires, including when the part has no
		/// ship.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public int MinFires = 1;

		[Serialize(Optional=true)]
		[PortableHash]
		public int MaxFires = int.MaxValue;
	}
}
