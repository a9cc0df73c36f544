/*
 * Implements a UI toggle on a part. An integer Mode holds the chosen option, and IsToggleOn turns
 * it into on or off. Setting Mode raises ModeChanged, and raises IsToggledOnChanged only when
 * on/off actually flips. When RememberValue is set and the part is on a ship, the setter also
 * records any non-default mode in the ship metadata, and OnPartAttaching reads it back. Optional
 * trigger components on the same part can force the toggle on or off. Registration per part and
 * per ship must be paired, as with the other UI components.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.UI
{
	class PartUIToggle : OperationalPartComponent, IPartComponentToggle, IPartComponentMode
	{
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartToggleGuiRules>, PartUIToggle>> s_partUIToggles = new ConditionalWeakTable<Part, Dictionary<ID<PartToggleGuiRules>, PartUIToggle>>();
		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>> s_shipUIToggles = new ConditionalWeakTable<Ship, Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>>();

		/// <summary>
		/// Set only when the rules name that trigger. It is subscribed in OnAddedToPart2 and
		/// unsubscribed in OnRemovedFromPart2.
		/// </summary>
		IPartComponentTrigger _autoOnTrigger;
		IPartComponentTrigger _autoOffTrigger;

		public event EventHandler<EventArgs> ModeChanged;
		public event EventHandler<EventArgs> IsToggledOnChanged;
		/// <summary>
		/// The interface event forwards to IsToggledOnChanged, so subscribers through either name
		/// get the same notifications.
		/// </summary>
		event EventHandler<EventArgs> IPartComponentToggle.ToggleChanged
		{
			add => IsToggledOnChanged += value;
			remove => IsToggledOnChanged -= value;
		}

		public PartUIToggleRules Rules { get; }
		[Serialize(Optional = true)]
		public int Mode
		{
			get { return p_mode; }
			set
			{
				// Assigning the current value does nothing: no events fire and PrevMode keeps its
				// old value.
				if(value != p_mode)
				{
					// Captured before the change so a flip between on and off can be detected
					// afterward.
					bool wasToggleOn = IsToggleOn;
					this.PrevMode = p_mode;
					p_mode = value;

					// Removing the entry when the value equals the default means the metadata
					// keeps only overrides. Example: with Default 0, setting 2 stores 2, and
					// setting 0 again removes the entry.
					if(Ship != null && Rules.RememberValue)
					{
						// The key pairs the part's save data with the toggle ID, so one part can
						// remember several toggles separately.
						var key = (new PartSaveData(Part), Rules.ToggleID);
						if(value == Rules.Default)
							Ship.Metadata.PartUIToggleStates.Remove(key);
						else
							Ship.Metadata.PartUIToggleStates[key] = value;
					}

					ModeChanged?.Invoke(this, EventArgs.Empty);
					if(wasToggleOn != IsToggleOn)
						IsToggledOnChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		int p_mode;
		public int PrevMode { get; private set; }

		/// <summary>When this is a IPartComponentToggle, is it actually toggled on?</summary>
		public bool IsToggleOn => Rules.ToggledOnChoices?.Contains(Mode) ?? Mode != default;
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

		public override bool HasSaveState => true;

		#region Construction

		public PartUIToggle(PartUIToggleRules rules)
			: base(rules)
		{
			this.Rules = rules;

			// Goes through the setter. When Default is 0 this does nothing, because p_mode already
			// starts at 0. Otherwise PrevMode becomes 0.
			Mode = rules.Default;
		}

		#endregion

		#region Public

		public static PartUIToggle GetOnPart(Part part, ID<PartToggleGuiRules> toggleID)
		{
			if(part == null)
				throw new ArgumentNullException(nameof(part));

			return s_partUIToggles.TryGetValue(part, out var partToggles) && partToggles.TryGetValue(toggleID, out var partToggle) ? partToggle : null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartToggleGuiRules> toggleID, ICollection<PartUIToggle> toggles)
		{
			if(ship == null)
				throw new ArgumentNullException(nameof(ship));
			if(toggles == null)
				throw new ArgumentNullException(nameof(toggles));

			if(s_shipUIToggles.TryGetValue(ship, out var shipToggles) && shipToggles.TryGetValue(toggleID, out var shipToggleList))
				for(int i = 0; i < shipToggleList.Count; i++)
					toggles.Add(shipToggleList[i]);
		}

		#endregion

		#region OperationalPartComponent

		protected sealed override void OnAddedToPart2(Part part)
		{
			if(Rules.AutoOnTrigger.HasValue)
			{
				_autoOnTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoOnTrigger.Value);
				_autoOnTrigger.Triggered += OnAutoOnTriggered;
			}
			if(Rules.AutoOffTrigger.HasValue)
			{
				_autoOffTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoOffTrigger.Value);
				_autoOffTrigger.Triggered += OnAutoOffTriggered;
			}

			var togglesForPart = s_partUIToggles.GetValue(part, _ => new Dictionary<ID<PartToggleGuiRules>, PartUIToggle>());
			// Allows only one toggle per ID on a part; a duplicate ID makes Dictionary.Add throw.
			togglesForPart.Add(this.Rules.ToggleID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if(_autoOnTrigger != null)
			{
				_autoOnTrigger.Triggered -= OnAutoOnTriggered;
				_autoOnTrigger = null;
			}
			if(_autoOffTrigger != null)
			{
				_autoOffTrigger.Triggered -= OnAutoOffTriggered;
				_autoOffTrigger = null;
			}

			if(s_partUIToggles.TryGetValue(part, out var partToggles) && partToggles.Remove(Rules.ToggleID))
				return;
			throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var togglesForShip = s_shipUIToggles.GetValue(ship, _ => new Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>());
			if(!togglesForShip.TryGetValue(this.Rules.ToggleID, out var shipToggles))
				togglesForShip.Add(this.Rules.ToggleID, shipToggles = new List<PartUIToggle>());

			shipToggles.Add(this);

			// Restores the mode through the setter, so change events fire and the same metadata
			// entry is written back.
			if(Rules.RememberValue && ship.Metadata.PartUIToggleStates.TryGetValue((new PartSaveData(Part), Rules.ToggleID), out int state))
				Mode = state;
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if(!s_shipUIToggles.TryGetValue(ship, out var shipToggles) || !shipToggles.TryGetValue(Rules.ToggleID, out var shipToggleList) || !shipToggleList.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the ship.");

			// Removes the list once empty, so only IDs that are still in use stay in the ship's
			// dictionary.
			if(shipToggleList.Count == 0)
				shipToggles.Remove(Rules.ToggleID);
		}

		#endregion

		void OnAutoOnTriggered(object sender, EventArgs e)
		{
			if(!IsToggleOn)
				Mode = Rules.ToggledOnChoices?[0] ?? 1;
		}

		void OnAutoOffTriggered(object sender, EventArgs e)
		{
			if(IsToggleOn)
			{
				// Set the value to the first value that isn't toggled on
				if(Rules.ToggledOnChoices != null)
				{
					// Scans upward from 0 for the first mode that is not in the on list. Example:
					// an on list of [0, 1, 3] gives 2. The scan ends because a finite list cannot
					// hold every integer.
					for(int i = 0; ; i++)
					{
						if(!Rules.ToggledOnChoices.Contains(i))
						{
							Mode = i;
							break;
						}
					}
				}
				else
				{
					// Without a list, 0 is the only mode that counts as off.
					Mode = default;
				}
			}
		}
	}
}
