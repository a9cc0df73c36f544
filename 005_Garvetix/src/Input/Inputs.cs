/*
 * Holds every input binding of the game in one static registry, and loads and saves the user's
 * rebindings. Fixed bindings are static CustomInput fields and arrays inside public nested classes
 * marked InputCategory. ReadFrom and WriteTo find them by reflection and address each one under a
 * path built from the class name, the field name and, for arrays, the index. ReadFrom also builds
 * per-rules hotkeys for brushes, buildable parts and doors, part triggers, targetors and toggle
 * choices from GameApp.Rules into private dictionaries, which the getters and the
 * DynamicCustomInputs properties read, so it must run after the rules load and before those are
 * used. Two public flags, WorldMouseInputEnabled and NonWorldCommandEnabled, are read on every
 * poll by delegated buttons that gate the world mouse inputs.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Input
{
	/// <summary>
	/// Static field initializers here and in the nested classes reach App.Input, App.Mouse,
	/// App.Keyboard and App.Clock, so those must exist before any member of these classes is first
	/// used.
	/// </summary>
	internal static class Inputs
	{
		/// <summary>
		/// Serves as the Condition of the world mouse inputs (UseTool, CancelTool, DragFocus,
		/// RemoveNebula, RotateFtlGate) and as one term of Debug.Editpart. Both delegates read the
		/// flag's present value, so the current and previous states always agree, and a change of
		/// the flag shows in both at once.
		/// </summary>
		private static readonly InputButton s_worldMouseInputEnabled = new DelegatedInputButton(App.Input, () => WorldMouseInputEnabled, () => WorldMouseInputEnabled);
		/// <summary>
		/// Condition of Game.Command: orders stay possible while world mouse input is off as long
		/// as NonWorldCommandEnabled is set, and the condition is false only when both flags are
		/// false. As above, both states read the present values.
		/// </summary>
		private static readonly InputButton s_commandMouseInputEnabled = new DelegatedInputButton(App.Input, () => WorldMouseInputEnabled || NonWorldCommandEnabled, () => WorldMouseInputEnabled || NonWorldCommandEnabled);

		/// <summary>
		/// Selection clicks are gated as world mouse inputs, and the left button selects nothing
		/// while it stands in for the right one (General.EmulateRightClick).
		/// </summary>
		private static readonly InputButton s_selectionMouseInputEnabled = new DelegatedInputButton(App.Input, () => WorldMouseInputEnabled && !General.EmulateRightClick.IsDown, () => WorldMouseInputEnabled && !General.EmulateRightClick.WasDown);

		/// <summary>
		/// A mouse input that the left button also presses while General.EmulateRightClick is held
		/// (the game's orders, Game.Command, for a mouse without a right button), under the same
		/// condition as its bindings.
		/// </summary>
		private sealed class EmulatedRightClickInput : CustomInput
		{
			/// <summary>
			/// The left button counts here only while the EmulateRightClick binding is also held.
			/// The previous state combines the two previous states, so the combined button goes
			/// down when the second of the two is pressed and goes up as soon as either is
			/// released. Example: the modifier was already held last frame and left is pressed this
			/// frame, so the previous state is false and the current one is true.
			/// </summary>
			private static readonly InputButton s_leftClick = new DelegatedInputButton(App.Input,
				() => General.EmulateRightClick.IsDown && App.Mouse.LeftButton.IsDown,
				() => General.EmulateRightClick.WasDown && App.Mouse.LeftButton.WasDown);

			/// <summary>
			/// Every instance is non-exclusive whatever the caller wants, and the given mouse
			/// button is passed to the base as its default binding; the emulated left click is
			/// layered on top by the overrides below.
			/// </summary>
			public EmulatedRightClickInput(InputContext context, MouseButton mouseButton) : base(context, mouseButton, isExclusive: false) { }

			/// <summary>
			/// Operator precedence makes this base.IsDown || (emulated click &amp;&amp; condition);
			/// the null-conditional comparison passes when no Condition is set or when it is down.
			/// The rebindable base state is kept as is, so the emulation can only add presses,
			/// never hide one.
			/// </summary>
			public override bool IsDown => base.IsDown || s_leftClick.IsDown && Condition?.IsDown != false;

			/// <summary>
			/// Previous-frame counterpart of IsDown, pairing the emulated click's WasDown with the
			/// Condition's WasDown so both frames are judged the same way.
			/// </summary>
			public override bool WasDown => base.WasDown || s_leftClick.WasDown && Condition?.WasDown != false;

			/// <summary>
			/// A press of the emulated click is accepted only if the Condition holds now, matching
			/// the gate on IsDown.
			/// </summary>
			public override bool WasPressed => base.WasPressed || s_leftClick.WasPressed && Condition?.IsDown != false;

			/// <summary>
			/// A release is judged against the Condition's previous state, so a held emulated click
			/// still reports its release when the Condition turns off in the very frame the button
			/// comes up, provided it held the frame before.
			/// </summary>
			public override bool WasReleased => base.WasReleased || s_leftClick.WasReleased && Condition?.WasDown != false;
		}

		#region Runtime data
		/// <summary>
		/// Brush hotkeys in the DESIGN context, keyed by brush ID; filled by ReadFrom from every
		/// group of GameGui.Brushes and listed by Brushes.BrushHotkeys.
		/// </summary>
		private static readonly Dictionary<string, CustomInput> s_brushHotkeys = new Dictionary<string, CustomInput>();
		/// <summary>
		/// Parts and doors share this table, keyed by the owning ShipRules and the
		/// undotted-escaping-free ID string, so a part and a door of one ship with the same ID
		/// string collide and Add throws. The same part ID under two ships yields two separate
		/// entries.
		/// </summary>
		private static readonly Dictionary<(ShipRules, string), CustomInput> s_partHotkeys = new Dictionary<(ShipRules, string), CustomInput>();
		/// <summary>
		/// Trigger hotkeys in PARTS_CONTROL, read through GetPartTriggerHotkey, whose indexer
		/// throws KeyNotFoundException for any ID that ReadFrom did not add.
		/// </summary>
		private static readonly Dictionary<ID<PartTriggerGuiRules>, CustomInput> s_partTriggerHotkeys = new Dictionary<ID<PartTriggerGuiRules>, CustomInput>();
		/// <summary>
		/// Targetor fire hotkeys, one per entry of GameGui.PartTargetors.
		/// </summary>
		private static readonly Dictionary<ID<PartTargetorGuiRules>, CustomInput> s_partTargetorHotkeys = new Dictionary<ID<PartTargetorGuiRules>, CustomInput>();
		/// <summary>
		/// Cancel hotkeys, only for targetors whose rules set HasCancelButton, so this table can
		/// hold fewer keys than the fire table.
		/// </summary>
		private static readonly Dictionary<ID<PartTargetorGuiRules>, CustomInput> s_partTargetorCancelHotkeys = new Dictionary<ID<PartTargetorGuiRules>, CustomInput>();
		/// <summary>
		/// One hotkey per toggle choice, keyed by choice ID across all toggles, so two toggles that
		/// share a choice ID make Add throw.
		/// </summary>
		private static readonly Dictionary<ID<PartToggleChoice>, CustomInput> s_partToggleHotkeys = new Dictionary<ID<PartToggleChoice>, CustomInput>();
		#endregion

		#region Externally visible values
		/// <summary>
		/// Read afresh on every poll by the delegated buttons and by View.WheelZoom, so setting it
		/// takes effect at once without rebuilding any input; it starts true.
		/// </summary>
		public static bool WorldMouseInputEnabled = true;

		/// <summary>While this is true, you may issue commands without having to point your cursor to a ship.</summary>
		public static bool NonWorldCommandEnabled = false;

		/// <summary>
		/// Mouse position divided by GuiRoot.GlobalUIScale on each axis. It is passed with
		/// App.Clock to each MultiPressInputButton below, so any position those track is in UI
		/// units rather than raw pixels.
		/// </summary>
		public static readonly IInput2Axis<int> UIScaledMouseLoc = new WrappingInputInt2Axis(App.Input, new UIScaleInputAxis(App.Input, App.Mouse.Location.X), new UIScaleInputAxis(App.Input, App.Mouse.Location.Y));
		#endregion


		#region Serialization
		/// <summary>
		/// Applies saved bindings in two passes: first the fixed fields of each InputCategory
		/// class, then fresh hotkeys built from GameApp.Rules into the runtime tables. A path
		/// missing from the reader leaves that side at its default, and the two sides are read
		/// separately, so a store holding only a Secondary keeps the default Primary.
		/// </summary>
		public static void ReadFrom(GenericSerialReader reader)
		{
			// A null reader fails before any binding changes.
			if (reader == null) { throw new ArgumentNullException(nameof(reader)); }

			// GetNestedTypes without flags returns only public nested types, so the private
			// EmulatedRightClickInput and UIScaleInputAxis are never visited, and classes nested
			// one level deeper are not searched.
			foreach (var nested in typeof(Inputs).GetNestedTypes())
			{
				// Classes without InputCategory, such as Debug, are neither loaded nor saved.
				if (!Attribute.IsDefined(nested, typeof(InputCategoryAttribute))) continue;

				// Only public static fields are visited. The DynamicCustomInputs members are
				// properties and never show up here, and fields carrying neither attribute, such
				// as the MultiInputButton and MultiPressInputButton combinations, fall through
				// both branches.
				foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					if (Attribute.IsDefined(field, typeof(CustomInputAttribute)))
					{
						// A static field is read with a null target; the cast throws
						// InvalidCastException if an attributed field holds some other type.
						var input = (CustomInput)field.GetValue(null);

						// Example: General.UIClick is stored under General/UIClick/Primary. The
						// path uses the class and field names as written, so renaming either
						// leaves a saved binding unread and the default applies.
						string primaryPath = nested.Name + "/" + field.Name + "/Primary";
						if (reader.HasValueAt(primaryPath))
							input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

						string secondaryPath = nested.Name + "/" + field.Name + "/Secondary";
						if (reader.HasValueAt(secondaryPath))
							input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
					}
					else if (Attribute.IsDefined(field, typeof(CustomInputArrayAttribute)))
					{
						// The array is read in place: each element's bindings are replaced, never
						// the array itself.
						var inputs = (CustomInput[])field.GetValue(null);
						for (int i = 0; i < inputs.Length; i++)
						{
							var input = inputs[i];

							// The zero-based index comes before the field name, e.g.
							// ControlGroups/i0/SelectShipGroup/Primary for the first ship group.
							// IndexOffset on the attribute plays no part in the path, and
							// reordering the array changes which saved binding each slot picks up.
							string primaryPath = nested.Name + "/i" + i + "/" + field.Name + "/Primary";
							if (reader.HasValueAt(primaryPath))
								input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

							// Same shape as the primary path, ending in Secondary instead.
							string secondaryPath = nested.Name + "/i" + i + "/" + field.Name + "/Secondary";
							if (reader.HasValueAt(secondaryPath))
								input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
						}
					}
				}
			}

			// The runtime hotkey tables are filled only here (afresh, as the rules of each boot
			// are new), and Dictionary.Add throws on a duplicate key. Until ReadFrom has run the
			// getters below find nothing. Brush IDs repeated across brush groups throw.
			s_brushHotkeys.Clear();
			s_partHotkeys.Clear();
			// Flattens GameGui.Brushes, a sequence of groups, into one sequence of brush rules in
			// group order.
			foreach (var brushRules in from arr in GameApp.Rules.Game.GameGui.Brushes from b in arr select b)
			{
				// Each brush hotkey starts from the rules' DefaultEditorHotkey rather than from
				// anything in this file.
				var input = new CustomInput(InputContexts.DESIGN, brushRules.DefaultEditorHotkey);
				// Added before the saved values are applied, so the entry exists whether or not
				// the reader has anything for it.
				s_brushHotkeys.Add(brushRules.ID, input);

				// Brush IDs go into the path unescaped, unlike the ship, part and door IDs below.
				string primaryPath = "Brushes/" + brushRules.ID + "/Primary";
				if (reader.HasValueAt(primaryPath))
					input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

				string secondaryPath = "Brushes/" + brushRules.ID + "/Secondary";
				if (reader.HasValueAt(secondaryPath))
					input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
			}

			foreach (var shipRules in GameApp.Rules.Ships)
			{
				// Dots in the ship ID become three underscores in the path only, e.g. an ID a.b is
				// stored under Parts/a___b/...; WriteTo applies the same replacement, so the two
				// agree.
				string shipID = shipRules.ID.ToString().Replace(".", "___");
				foreach (var partRules in shipRules.Parts)
				{
					// Non-buildable parts get no entry, and GetPartHotkey returns None for them.
					if (!partRules.IsBuildable) continue;

					var input = new CustomInput(InputContexts.DESIGN, partRules.DefaultEditorHotkey);
					// The key keeps the dotted ID string, matching what GetPartHotkey passes from
					// part.ID.ToString().
					s_partHotkeys.Add((shipRules, partRules.ID.ToString()), input);

					// Same escaping as for the ship ID.
					string partID = partRules.ID.ToString().Replace(".", "___");

					// Example: part x.y of ship a.b is read from Parts/a___b/x___y/Primary.
					string primaryPath = "Parts/" + shipID + "/" + partID + "/Primary";
					if (reader.HasValueAt(primaryPath))
						input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

					string secondaryPath = "Parts/" + shipID + "/" + partID + "/Secondary";
					if (reader.HasValueAt(secondaryPath))
						input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
				}

				// Doors go into the same table and the same Parts/ path space as the ship's parts,
				// and non-buildable doors are skipped the same way.
				foreach (var doorRules in shipRules.Doors)
				{
					if (!doorRules.IsBuildable) continue;

					var input = new CustomInput(InputContexts.DESIGN, doorRules.DefaultEditorHotkey);
					// Keyed exactly as GetDoorHotkey looks it up, by ShipRules and
					// door.ID.ToString().
					s_partHotkeys.Add((shipRules, doorRules.ID.ToString()), input);

					string doorID = doorRules.ID.ToString().Replace(".", "___");

					string primaryPath = "Parts/" + shipID + "/" + doorID + "/Primary";
					if (reader.HasValueAt(primaryPath))
						input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

					string secondaryPath = "Parts/" + shipID + "/" + doorID + "/Secondary";
					if (reader.HasValueAt(secondaryPath))
						input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
				}
			}

			// Trigger hotkeys live in PARTS_CONTROL and start from the trigger's DefaultHotkey;
			// the trigger ID is concatenated into the path with no escaping.
			foreach (var trigger in GameApp.Rules.Game.GameGui.PartTriggers)
			{
				var input = new CustomInput(InputContexts.PARTS_CONTROL, trigger.DefaultHotkey);
				s_partTriggerHotkeys.Add(trigger.TriggerID, input);

				string primaryPath = "PartTriggers/" + trigger.TriggerID + "/Primary";
				if (reader.HasValueAt(primaryPath))
					input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

				string secondaryPath = "PartTriggers/" + trigger.TriggerID + "/Secondary";
				if (reader.HasValueAt(secondaryPath))
					input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
			}

			// Each targetor gets a fire hotkey and, when its rules allow, a separate cancel hotkey
			// saved under its own prefix.
			foreach (var targetor in GameApp.Rules.Game.GameGui.PartTargetors)
			{
				var input = new CustomInput(InputContexts.PARTS_CONTROL, targetor.DefaultHotkey);
				s_partTargetorHotkeys.Add(targetor.TargetorID, input);

				string primaryPath = "PartTargetors/" + targetor.TargetorID + "/Primary";
				if (reader.HasValueAt(primaryPath))
					input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

				string secondaryPath = "PartTargetors/" + targetor.TargetorID + "/Secondary";
				if (reader.HasValueAt(secondaryPath))
					input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);

				// Without a cancel button no cancel entry exists, so GetPartTargetorCancelHotkey
				// throws KeyNotFoundException for that targetor.
				if (targetor.HasCancelButton)
				{
					// The input and path variables are reused for the cancel hotkey; the fire
					// hotkey is already stored in its table, so overwriting the locals loses
					// nothing.
					input = new CustomInput(InputContexts.PARTS_CONTROL, targetor.DefaultCancelHotkey);
					s_partTargetorCancelHotkeys.Add(targetor.TargetorID, input);

					primaryPath = "PartTargetorCancels/" + targetor.TargetorID + "/Primary";
					if (reader.HasValueAt(primaryPath))
						input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

					secondaryPath = "PartTargetorCancels/" + targetor.TargetorID + "/Secondary";
					if (reader.HasValueAt(secondaryPath))
						input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
				}
			}

			// Toggle choices are registered one by one, each in PARTS_CONTROL with its own
			// choice's DefaultHotkey.
			foreach (var toggle in GameApp.Rules.Game.GameGui.PartToggles)
			{
				// Created anew for each toggle, so choices of different toggles never share a
				// list.
				var inputsForThisToggle = new List<CustomInput>();
				foreach (var choice in toggle.Choices)
				{
					var input = new CustomInput(InputContexts.PARTS_CONTROL, choice.DefaultHotkey);
					// Choice IDs from all toggles share one table, so a repeated choice ID throws
					// on Add.
					s_partToggleHotkeys.Add(choice.ChoiceID, input);

					// Switching toggle choices naturally conflicts.
					// To prevent this, choices within the same toggle don't conflict with each other.
					inputsForThisToggle.Add(input);
					// The lambda reads the list when called, not when made, so each choice also
					// exempts the choices added after it. With choices A and B, after the loop
					// A.DontConflictWith(B) and B.DontConflictWith(A) are both true, and each
					// returns true for itself as well.
					input.DontConflictWith = ci2 => inputsForThisToggle.Contains(ci2);

					string primaryPath = "PartToggles/" + choice.ChoiceID + "/Primary";
					if (reader.HasValueAt(primaryPath))
						input.Primary = reader.ReadFromPath<CustomInputInfo>(primaryPath);

					string secondaryPath = "PartToggles/" + choice.ChoiceID + "/Secondary";
					if (reader.HasValueAt(secondaryPath))
						input.Secondary = reader.ReadFromPath<CustomInputInfo>(secondaryPath);
				}
			}
		}

		/// <summary>
		/// Writes only sides that differ from their defaults, under the same paths ReadFrom reads.
		/// An unchanged side leaves no entry, so ReadFrom keeps whatever default is current, and a
		/// later change of default in code or rules reaches users who never rebound that input.
		/// </summary>
		public static void WriteTo(GenericSerialWriter writer)
		{
			// Fails before writing anything when given no writer.
			if (writer == null) { throw new ArgumentNullException(nameof(writer)); }

			// Walks the same public InputCategory classes and fields as ReadFrom, so every fixed
			// binding loaded there is a candidate for saving here.
			foreach (var nested in typeof(Inputs).GetNestedTypes())
			{
				if (!Attribute.IsDefined(nested, typeof(InputCategoryAttribute))) continue;

				foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					if (Attribute.IsDefined(field, typeof(CustomInputAttribute)))
					{
						var input = (CustomInput)field.GetValue(null);
						// Each side is checked on its own: changing only the secondary binding
						// writes only the Secondary path.
						if (!input.PrimaryIsDefault)
						{
							string primaryPath = nested.Name + "/" + field.Name + "/Primary";
							writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
						}
						if (!input.SecondaryIsDefault)
						{
							string secondaryPath = nested.Name + "/" + field.Name + "/Secondary";
							writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
						}
					}
					else if (Attribute.IsDefined(field, typeof(CustomInputArrayAttribute)))
					{
						var inputs = (CustomInput[])field.GetValue(null);
						for (int i = 0; i < inputs.Length; i++)
						{
							var input = inputs[i];
							if (!input.PrimaryIsDefault)
							{
								// Same zero-based, index-first path as ReadFrom, e.g.
								// Parts/i2/SelectPart/Primary for the slot that defaults to
								// NumPad3.
								string primaryPath = nested.Name + "/i" + i + "/" + field.Name + "/Primary";
								writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
							}
							if (!input.SecondaryIsDefault)
							{
								string secondaryPath = nested.Name + "/i" + i + "/" + field.Name + "/Secondary";
								writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
							}
						}
					}
				}
			}

			// The dynamic tables are written from their current contents; before ReadFrom has
			// filled them, nothing of theirs is saved.
			foreach (var (id, input) in s_brushHotkeys)
			{
				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "Brushes/" + id + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "Brushes/" + id + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}

			// The key holds the dotted ID, and both the ship ID and the part or door ID are
			// escaped here exactly as in ReadFrom, so a saved path is found again on the next
			// load.
			foreach (var ((shipRules, iDstr), input) in s_partHotkeys)
			{
				string shipID = shipRules.ID.ToString().Replace(".", "___");
				string partID = iDstr.Replace(".", "___");

				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "Parts/" + shipID + "/" + partID + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "Parts/" + shipID + "/" + partID + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}

			// Trigger, targetor, cancel and toggle tables are written with the same prefixes
			// ReadFrom uses for them.
			foreach (var (id, input) in s_partTriggerHotkeys)
			{
				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "PartTriggers/" + id + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "PartTriggers/" + id + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}

			foreach (var (id, input) in s_partTargetorHotkeys)
			{
				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "PartTargetors/" + id + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "PartTargetors/" + id + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}

			// Only targetors with a cancel button are in this table, so others never get a
			// PartTargetorCancels entry.
			foreach (var (id, input) in s_partTargetorCancelHotkeys)
			{
				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "PartTargetorCancels/" + id + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "PartTargetorCancels/" + id + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}

			// Every choice of every toggle is saved under PartToggles and its own choice ID, with
			// no mention of the toggle that owns it.
			foreach (var (id, input) in s_partToggleHotkeys)
			{
				if (!input.PrimaryIsDefault)
				{
					string primaryPath = "PartToggles/" + id + "/Primary";
					writer.WriteToPath(primaryPath, input.Primary, typeof(CustomInputInfo));
				}
				if (!input.SecondaryIsDefault)
				{
					string secondaryPath = "PartToggles/" + id + "/Secondary";
					writer.WriteToPath(secondaryPath, input.Secondary, typeof(CustomInputInfo));
				}
			}
		}
		#endregion

		#region Assignment
		/// <summary>
		/// Returns the shared None input when the brush has no entry, such as before ReadFrom has
		/// run, so callers get a non-null input without checking.
		/// </summary>
		public static CustomInput GetBrushHotkey(BrushRules brush)
		{
			if (s_brushHotkeys.TryGetValue(brush.ID, out var hotkey)) return hotkey;
			return None;
		}
		/// <summary>
		/// Parts and doors are looked up by their ship and the ID's string form, the same key
		/// ReadFrom stores.
		/// </summary>
		public static CustomInput GetPartHotkey(PartRules part) => GetPartOrDoorHotkey(part.ShipRules, part.ID.ToString());
		public static CustomInput GetDoorHotkey(DoorRules door) => GetPartOrDoorHotkey(door.ShipRules, door.ID.ToString());
		/// <summary>
		/// Falls back to None for any part or door with no entry, including the non-buildable ones.
		/// </summary>
		public static CustomInput GetPartOrDoorHotkey(ShipRules shipRules, string id)
		{
			if (s_partHotkeys.TryGetValue((shipRules, id), out var hotkey)) return hotkey;
			return None;
		}

		/// <summary>
		/// Unlike the brush, part and door getters, these indexers throw KeyNotFoundException for
		/// an unknown ID rather than returning None, which includes every call made before
		/// ReadFrom.
		/// </summary>
		public static CustomInput GetPartTriggerHotkey(PartTriggerGuiRules trigger) => s_partTriggerHotkeys[trigger.TriggerID];
		public static CustomInput GetPartTriggerHotkey(ID<PartTriggerGuiRules> triggerID) => s_partTriggerHotkeys[triggerID];
		public static CustomInput GetPartTargetorHotkey(PartTargetorGuiRules targetor) => s_partTargetorHotkeys[targetor.TargetorID];
		public static CustomInput GetPartTargetorHotkey(ID<PartTargetorGuiRules> targetorID) => s_partTargetorHotkeys[targetorID];
		/// <summary>
		/// Only targetors whose rules set HasCancelButton have a cancel hotkey to return.
		/// </summary>
		public static CustomInput GetPartTargetorCancelHotkey(PartTargetorGuiRules targetor) => s_partTargetorCancelHotkeys[targetor.TargetorID];
		public static CustomInput GetPartTargetorCancelHotkey(ID<PartTargetorGuiRules> targetorID) => s_partTargetorCancelHotkeys[targetorID];
		public static CustomInput GetPartToggleHotkey(PartToggleChoice toggleChoice) => s_partToggleHotkeys[toggleChoice.ChoiceID];
		public static CustomInput GetPartToggleHotkey(ID<PartToggleChoice> choiceID) => s_partToggleHotkeys[choiceID];
		#endregion

		#region Basic
		/// <summary>
		/// Shared fallback with no binding in either slot. It sits outside every InputCategory
		/// class, so ReadFrom and WriteTo never load or save it.
		/// </summary>
		public static readonly CustomInput None = new CustomInput(InputContexts.GLOBAL, null, null, isExclusive: true);

		/// <summary>
		/// Shell-wide inputs, mostly in the GLOBAL context, with Confirm in DIALOG.
		/// </summary>
		[InputCategory("Inputs/General/Name")]
		public static class General
		{
			/// <summary>
			/// UIClick, UIAltClick and UIFocusClick take the three mouse buttons with
			/// UICursorContext set, whereas the world mouse inputs in Game and View clear it.
			/// </summary>
			[CustomInput("Inputs/General/UIClick")]
			public static readonly CustomInput UIClick = new CustomInput(InputContexts.GLOBAL, MouseButton.Left) { UICursorContext = true };
			[CustomInput("Inputs/General/UIAltClick")]
			public static readonly CustomInput UIAltClick = new CustomInput(InputContexts.GLOBAL, MouseButton.Right) { UICursorContext = true };
			/// <summary>
			/// Combined button with no attribute, so it is not itself rebindable; it wraps the
			/// UIClick and UIAltClick objects and so follows any rebinding of them.
			/// </summary>
			public static readonly MultiInputButton UIEitherClick = new MultiInputButton(App.Input, ButtonCombineMode.Or, UIClick, UIAltClick);
			/// <summary>
			/// Counts presses of either UI click using App.Clock and the UI-scaled mouse location;
			/// the triple and quadruple versions differ only in PressesRequired.
			/// </summary>
			public static readonly MultiPressInputButton UIEitherDoubleClick = new MultiPressInputButton(App.Input, UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };
			public static readonly MultiPressInputButton UIEitherTripleClick = new MultiPressInputButton(App.Input, UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };
			public static readonly MultiPressInputButton UIEitherQuadrupleClick = new MultiPressInputButton(App.Input, UIEitherClick, App.Clock, UIScaledMouseLoc) { PressesRequired = 4 };
			[CustomInput("Inputs/General/UIFocusClick")]
			public static readonly CustomInput UIFocusClick = new CustomInput(InputContexts.GLOBAL, MouseButton.Middle) { UICursorContext = true };
			/// <summary>
			/// Or of all three UI clicks, including the middle-button focus click.
			/// </summary>
			public static readonly MultiInputButton UIAnyClick = new MultiInputButton(App.Input, ButtonCombineMode.Or, UIClick, UIAltClick, UIFocusClick);

			/// <summary>
			/// Enter in DIALOG; Game.Chat and Multiplayer.SendChat also default to Enter, in GAME
			/// and CHAT.
			/// </summary>
			[CustomInput("Inputs/General/Confirm")]
			public static readonly CustomInput Confirm = new CustomInput(InputContexts.DIALOG, ViKey.Enter);
			[CustomInput("Inputs/General/Cancel")]
			public static readonly CustomInput Cancel = new CustomInput(InputContexts.GLOBAL, ViKey.Escape);

			/// <summary>
			/// Non-exclusive bare Shift with IgnoreNonExclusiveConflicts, the same setting carried
			/// by Repair.SuppressRepair, Design.ShowStats and Resources.Move1, Move5 and Transfer5.
			/// </summary>
			[CustomInput("Inputs/General/SuppressConfirmation")]
			public static readonly CustomInput SuppressConfirmation = new CustomInput(InputContexts.GLOBAL, ViKey.Shift, isExclusive: false) { IgnoreNonExclusiveConflicts = true };

			/// <summary>
			/// Alt+Enter, distinct from Design.Construct and Repair.RepairAll, which use
			/// Ctrl+Enter.
			/// </summary>
			[CustomInput("Inputs/General/ToggleFullscreen")]
			public static readonly CustomInput ToggleFullscreen = new CustomInput(InputContexts.GLOBAL, ViKey.Alt, ViKey.Enter);
			/// <summary>
			/// Ctrl+Alt+C and Ctrl+Alt+G; CreativeMode.PlayAs uses Ctrl+Alt with digits.
			/// </summary>
			[CustomInput("Inputs/General/TakeScreenshot")]
			public static readonly CustomInput TakeScreenshot = new CustomInput(InputContexts.GLOBAL, ViKey.Ctrl, ViKey.Alt, ViKey.C);
			[CustomInput("Inputs/General/CaptureGif")]
			public static readonly CustomInput CaptureGif = new CustomInput(InputContexts.GLOBAL, ViKey.Ctrl, ViKey.Alt, ViKey.G);
			[CustomInput("Inputs/General/SubmitFeedback")]
			public static readonly CustomInput SubmitFeedback = new CustomInput(InputContexts.GLOBAL, ViKey.F11);

			/// <summary>
			/// Unbound in both slots by default; it is the modifier read by EmulatedRightClickInput
			/// and by the Selection condition.
			/// </summary>
			[CustomInput("Inputs/General/EmulateRightClick")]
			public static readonly CustomInput EmulateRightClick = new CustomInput(InputContexts.GLOBAL, null, null, isExclusive: false);

			/// <summary>
			/// Shift+Grave+Escape; the Debug buttons also begin with Shift+Grave.
			/// </summary>
			[CustomInput("Inputs/General/RestartApp")]
			public static readonly CustomInput RestartApp = new CustomInput(InputContexts.GLOBAL, ViKey.Shift, ViKey.Grave, ViKey.Escape);
		}
		#endregion

		#region Game
		/// <summary>
		/// Game inputs across several contexts: SHIP_CONTROL orders, DIRECT_CONTROL piloting,
		/// RTS_CONTROL selection and commands, PARTS_CONTROL and GAME keys, plus the dynamic
		/// part-control hotkey lists.
		/// </summary>
		[InputCategory("Inputs/Game/Name")]
		public static class Game
		{
			/// <summary>
			/// Order keys in SHIP_CONTROL; Attack shares T with TargetWeapon and Halt shares H with
			/// CancelWeaponTargets, which are in PARTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Game/Move")]
			public static readonly CustomInput Move = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.M);
			[CustomInput("Inputs/Game/Rotate")]
			public static readonly CustomInput Rotate = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.R);
			[CustomInput("Inputs/Game/Strafe")]
			public static readonly CustomInput Strafe = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Z);
			[CustomInput("Inputs/Game/Attack")]
			public static readonly CustomInput Attack = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.T);
			[CustomInput("Inputs/Game/Halt")]
			public static readonly CustomInput Halt = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.H);
			/// <summary>
			/// X, non-exclusive, unlike the order keys above it.
			/// </summary>
			[CustomInput("Inputs/Game/InvertCollisionAvoidance")]
			public static readonly CustomInput InvertCollisionAvoidance = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.X, isExclusive: false);

			#region Direct control
			/// <summary>
			/// Ctrl+D is in SHIP_CONTROL, while every other direct-control key below belongs to
			/// DIRECT_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Game/DirectControlToggle")]
			public static readonly CustomInput DirectControlToggle = new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Ctrl, ViKey.D);
			[CustomInput("Inputs/Game/DirectControlToggleWeapons")]
			public static readonly CustomInput DirectControlToggleWeapons = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.Ctrl, ViKey.Alt, ViKey.W);
			[CustomInput("Inputs/Game/DirectControlToggleFaceCursor")]
			public static readonly CustomInput DirectControlToggleFaceCursor = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.Ctrl, ViKey.F);

			/// <summary>
			/// W/Up, S/Down, A/Left and D/Right overlap the View pan keys, whose DontConflictWith
			/// predicates exempt all DIRECT_CONTROL inputs.
			/// </summary>
			[CustomInput("Inputs/Game/DirectControlForward")]
			public static readonly CustomInput DirectControlForward = new CustomInput(InputContexts.DIRECT_CONTROL, new CustomInputInfo(ViKey.W), new CustomInputInfo(ViKey.Up), isExclusive: false);
			[CustomInput("Inputs/Game/DirectControlReverse")]
			public static readonly CustomInput DirectControlReverse = new CustomInput(InputContexts.DIRECT_CONTROL, new CustomInputInfo(ViKey.S), new CustomInputInfo(ViKey.Down), isExclusive: false);
			[CustomInput("Inputs/Game/DirectControlRotateLeft")]
			public static readonly CustomInput DirectControlRotateLeft = new CustomInput(InputContexts.DIRECT_CONTROL, new CustomInputInfo(ViKey.A), new CustomInputInfo(ViKey.Left), isExclusive: false);
			[CustomInput("Inputs/Game/DirectControlRotateRight")]
			public static readonly CustomInput DirectControlRotateRight = new CustomInput(InputContexts.DIRECT_CONTROL, new CustomInputInfo(ViKey.D), new CustomInputInfo(ViKey.Right), isExclusive: false);
			/// <summary>
			/// Q and E overlap View.RotateLeft and RotateRight, which exempt DIRECT_CONTROL the
			/// same way.
			/// </summary>
			[CustomInput("Inputs/Game/DirectControlStrafeLeft")]
			public static readonly CustomInput DirectControlStrafeLeft = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.Q, isExclusive: false);
			[CustomInput("Inputs/Game/DirectControlStrafeRight")]
			public static readonly CustomInput DirectControlStrafeRight = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.E, isExclusive: false);
			/// <summary>
			/// Bare Shift, non-exclusive.
			/// </summary>
			[CustomInput("Inputs/Game/DirectControlBrake")]
			public static readonly CustomInput DirectControlBrake = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.Shift, isExclusive: false);
			/// <summary>
			/// One fire input per mouse button, in order left, right, middle, Extra1, Extra2, all
			/// with UICursorContext cleared. They are saved by zero-based index, e.g.
			/// Game/i1/DirectControlFireWeapons/Primary for the right-button slot.
			/// </summary>
			[CustomInputArray("Inputs/Game/DirectControlFireWeaponsFmt", IndexOffset = 1)]
			public static readonly CustomInput[] DirectControlFireWeapons =
			{
				new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Left, isExclusive: false) { UICursorContext = false },
				new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Right, isExclusive: false) { UICursorContext = false },
				new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Middle, isExclusive: false) { UICursorContext = false },
				new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Extra1, isExclusive: false) { UICursorContext = false },
				new CustomInput(InputContexts.DIRECT_CONTROL, MouseButton.Extra2, isExclusive: false) { UICursorContext = false },
			};
			/// <summary>
			/// Bare Alt, non-exclusive.
			/// </summary>
			[CustomInput("Inputs/Game/DirectControlLockTarget")]
			public static readonly CustomInput DirectControlLockTarget = new CustomInput(InputContexts.DIRECT_CONTROL, ViKey.Alt, isExclusive: false);
			#endregion

			#region Parts
			/// <summary>
			/// Alt+A in PARTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Game/ToggleAutoThrust")]
			public static readonly CustomInput ToggleAutoThrust = new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.A);
			#endregion

			#region RTS
			/// <summary>
			/// Left button gated by s_selectionMouseInputEnabled, so it selects only while world
			/// mouse input is on and EmulateRightClick is not held.
			/// </summary>
			[CustomInput("Inputs/Game/Selection")]
			public static readonly CustomInput Selection = new CustomInput(InputContexts.RTS_CONTROL, MouseButton.Left, isExclusive: false) { Condition = s_selectionMouseInputEnabled, UICursorContext = false };
			/// <summary>
			/// SelectParts and AppendSelection are bare Control and Shift, non-exclusive, in
			/// RTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Game/SelectParts")]
			public static readonly CustomInput SelectParts = new CustomInput(InputContexts.RTS_CONTROL, ViKey.Control, isExclusive: false);
			[CustomInput("Inputs/Game/AppendSelection")]
			public static readonly CustomInput AppendSelection = new CustomInput(InputContexts.RTS_CONTROL, ViKey.Shift, isExclusive: false);
			/// <summary>
			/// Defaults to the same Shift in the same context as AppendSelection; the predicate
			/// exempts exactly that input and reads the field when called.
			/// </summary>
			[CustomInput("Inputs/Game/ShowCommandWidgets")]
			public static readonly CustomInput ShowCommandWidgets = new CustomInput(InputContexts.RTS_CONTROL, ViKey.Shift, isExclusive: false) {
				DontConflictWith = ci => ci == AppendSelection,
			};

			/// <summary>
			/// Both default to Alt but in separate contexts, ATTACK_COMMAND and FOLLOW_COMMAND;
			/// View.FocusCursorMode uses Alt in RTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Game/ShipRelativeAttackAngle")]
			public static readonly CustomInput ShipRelativeAttackAngle = new CustomInput(InputContexts.ATTACK_COMMAND, ViKey.Alt, isExclusive: false);
			[CustomInput("Inputs/Game/WorldRelativeFollowAngle")]
			public static readonly CustomInput WorldRelativeFollowAngle = new CustomInput(InputContexts.FOLLOW_COMMAND, ViKey.Alt, isExclusive: false);
			/// <summary>
			/// Right button, or the left one while EmulateRightClick is held, gated by
			/// s_commandMouseInputEnabled. The field's type is CustomInput, so ReadFrom and WriteTo
			/// handle it like any other field while the overrides still apply.
			/// </summary>
			[CustomInput("Inputs/Game/Command")]
			public static readonly CustomInput Command = new EmulatedRightClickInput(InputContexts.RTS_CONTROL, MouseButton.Right) { Condition = s_commandMouseInputEnabled, UICursorContext = false };
			/// <summary>
			/// Wraps Command itself, so emulated left clicks count toward the double click too.
			/// </summary>
			public static readonly MultiPressInputButton CommandDoubleClick = new MultiPressInputButton(App.Input, Command, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };

			/// <summary>
			/// Left button in SELECTION_STATE gated by world mouse input; CancelTool has the same
			/// gate but no default binding.
			/// </summary>
			[CustomInput("Inputs/Game/UseTool")]
			public static readonly CustomInput UseTool = new CustomInput(InputContexts.SELECTION_STATE, MouseButton.Left, isExclusive: false) { Condition = s_worldMouseInputEnabled, UICursorContext = false };
			[CustomInput("Inputs/Game/CancelTool")]
			public static readonly CustomInput CancelTool = new CustomInput(InputContexts.SELECTION_STATE, null, null, isExclusive: false) { Condition = s_worldMouseInputEnabled, UICursorContext = false };

			/// <summary>
			/// T and H in PARTS_CONTROL, exclusive.
			/// </summary>
			[CustomInput("Inputs/Game/TargetWeapon")]
			public static readonly CustomInput TargetWeapon = new CustomInput(InputContexts.PARTS_CONTROL, ViKey.T, isExclusive: true);
			[CustomInput("Inputs/Game/CancelWeaponTargets")]
			public static readonly CustomInput CancelWeaponTargets = new CustomInput(InputContexts.PARTS_CONTROL, ViKey.H, isExclusive: true);

			/// <summary>
			/// G in COMMAND; Design.GrabTool and Resources.GrabTool use G in their own contexts.
			/// </summary>
			[CustomInput("Inputs/Game/ToggleMap")]
			public static readonly CustomInput ToggleMap = new CustomInput(InputContexts.COMMAND, ViKey.G, isExclusive: true);
			/// <summary>
			/// J; CancelFtlJump is Shift+J. MapFtlJump, MissionLog and CustomMarker have no default
			/// binding.
			/// </summary>
			[CustomInput("Inputs/Game/DoFtlJump")]
			public static readonly CustomInput DoFtlJump = new CustomInput(InputContexts.GAME, ViKey.J, isExclusive: true);
			[CustomInput("Inputs/Game/MapFtlJump")]
			public static readonly CustomInput MapFtlJump = new CustomInput(InputContexts.GAME, null, null, isExclusive: true);
			[CustomInput("Inputs/Game/MissionLog")]
			public static readonly CustomInput MissionLog = new CustomInput(InputContexts.GAME, null, null, isExclusive: true);
			[CustomInput("Inputs/Game/CustomMarker")]
			public static readonly CustomInput CustomMarker = new CustomInput(InputContexts.GAME, null, null, isExclusive: true);
			/// <summary>
			/// Alt and Control modifiers in SELECTION_STATE.
			/// </summary>
			[CustomInput("Inputs/Game/CancelSalvageCollect")]
			public static readonly CustomInput CancelSalvageCollect = new CustomInput(InputContexts.SELECTION_STATE, ViKey.Alt, isExclusive: false);
			[CustomInput("Inputs/Game/AllowSalvageOwnShip")]
			public static readonly CustomInput AllowSalvageOwnShip = new CustomInput(InputContexts.SELECTION_STATE, ViKey.Control, isExclusive: false);
			/// <summary>
			/// Shift+J in GAME.
			/// </summary>
			[CustomInput("Inputs/Game/CancelFtlJump")]
			public static readonly CustomInput CancelFtlJump = new CustomInput(InputContexts.GAME, ViKey.Shift, ViKey.J);
			/// <summary>
			/// Ctrl+Shift combinations; Save and Load add Shift to QuickSave's and QuickLoad's
			/// Ctrl+S and Ctrl+L.
			/// </summary>
			[CustomInput("Inputs/Game/ToggleUI")]
			public static readonly CustomInput ToggleUI = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Shift, ViKey.U);
			[CustomInput("Inputs/Game/Save")]
			public static readonly CustomInput Save = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Shift, ViKey.S);
			[CustomInput("Inputs/Game/Load")]
			public static readonly CustomInput Load = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Shift, ViKey.L);
			[CustomInput("Inputs/Game/QuickSave")]
			public static readonly CustomInput QuickSave = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.S);
			[CustomInput("Inputs/Game/QuickLoad")]
			public static readonly CustomInput QuickLoad = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.L);
			/// <summary>
			/// Space or Pause, non-exclusive.
			/// </summary>
			[CustomInput("Inputs/Game/PauseToggle")]
			public static readonly CustomInput PauseToggle = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Space), new CustomInputInfo(ViKey.Pause), isExclusive: false);
			/// <summary>
			/// PageUp and PageDown, exclusive.
			/// </summary>
			[CustomInput("Inputs/Game/IncreaseSpeed")]
			public static readonly CustomInput IncreaseSpeed = new CustomInput(InputContexts.GAME, ViKey.PageUp, isExclusive: true);
			[CustomInput("Inputs/Game/DecreaseSpeed")]
			public static readonly CustomInput DecreaseSpeed = new CustomInput(InputContexts.GAME, ViKey.PageDown, isExclusive: true);
			/// <summary>
			/// Ctrl+A in COMMAND; Design.SelectAll and Crew.SelectAll use Ctrl+A in DESIGN and
			/// CREW.
			/// </summary>
			[CustomInput("Inputs/Game/SelectAllShips")]
			public static readonly CustomInput SelectAllShips = new CustomInput(InputContexts.COMMAND, ViKey.Ctrl, ViKey.A);
			[CustomInput("Inputs/Game/SelectAllParts")]
			public static readonly CustomInput SelectAllParts = new CustomInput(InputContexts.COMMAND, ViKey.Ctrl, ViKey.Shift, ViKey.A);
			/// <summary>
			/// Enter in GAME; Multiplayer.SendChat uses Enter in CHAT.
			/// </summary>
			[CustomInput("Inputs/Game/Chat")]
			public static readonly CustomInput Chat = new CustomInput(InputContexts.GAME, ViKey.Enter, isExclusive: true);

			/// <summary>
			/// Count presses of Selection, so they inherit its condition; two presses and three
			/// presses are separate buttons over the same input and clock.
			/// </summary>
			public static readonly MultiPressInputButton SelectSameTypedParts = new MultiPressInputButton(App.Input, Selection, App.Clock, UIScaledMouseLoc) { PressesRequired = 2 };
			public static readonly MultiPressInputButton SelectSameTypedPartsIgnoreRotation = new MultiPressInputButton(App.Input, Selection, App.Clock, UIScaledMouseLoc) { PressesRequired = 3 };

			/// <summary>
			/// Read lazily: each enumeration walks s_partTargetorCancelHotkeys as it is at that
			/// moment, so it yields nothing before ReadFrom. Names use the key
			/// Inputs/PartTargetCancelers/ plus the targetor ID, a prefix that differs from the
			/// PartTargetorCancels save path.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTargetCancelers
			{
				get
				{
					foreach (var (id, input) in s_partTargetorCancelHotkeys)
					{
						var nameKey = Strings.KeyString("Inputs/PartTargetCancelers/" + id);
						yield return new KeyValuePair<CustomInput, KeyString>(input, nameKey);
					}
				}
			}
			/// <summary>
			/// Same pattern for targetor fire hotkeys, named from Inputs/PartTargetors/ plus the
			/// ID.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTargetors
			{
				get
				{
					foreach (var (id, input) in s_partTargetorHotkeys)
					{
						var nameKey = Strings.KeyString("Inputs/PartTargetors/" + id);
						yield return new KeyValuePair<CustomInput, KeyString>(input, nameKey);
					}
				}
			}
			/// <summary>
			/// Trigger hotkeys, named from Inputs/PartTriggers/ plus the trigger ID.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartTriggers
			{
				get
				{
					foreach (var (id, input) in s_partTriggerHotkeys)
					{
						var nameKey = Strings.KeyString("Inputs/PartTriggers/" + id);
						yield return new KeyValuePair<CustomInput, KeyString>(input, nameKey);
					}
				}
			}
			/// <summary>
			/// One entry per toggle choice, named by choice ID alone, without the owning toggle.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartToggles
			{
				get
				{
					foreach (var (id, input) in s_partToggleHotkeys)
					{
						var nameKey = Strings.KeyString("Inputs/PartToggles/" + id);
						yield return new KeyValuePair<CustomInput, KeyString>(input, nameKey);
					}
				}
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// Camera inputs, mostly in GAME.
		/// </summary>
		[InputCategory("Inputs/View/Name")]
		public static class View
		{
			/// <summary>
			/// The pan keys default to the same arrows and WASD as the direct-control movement
			/// keys, e.g. PanLeft's Left and A against DirectControlRotateLeft; the predicate
			/// exempts every DIRECT_CONTROL input, not only those four.
			/// </summary>
			[CustomInput("Inputs/View/PanLeft")]
			public static readonly CustomInput PanLeft = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Left), new CustomInputInfo(ViKey.A), isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/PanRight")]
			public static readonly CustomInput PanRight = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Right), new CustomInputInfo(ViKey.D), isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/PanUp")]
			public static readonly CustomInput PanUp = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Up), new CustomInputInfo(ViKey.W), isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/PanDown")]
			public static readonly CustomInput PanDown = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Down), new CustomInputInfo(ViKey.S), isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// Middle button gated by world mouse input; DirectControlFireWeapons index 2 also uses
			/// the middle button, in DIRECT_CONTROL, which the predicate exempts.
			/// </summary>
			[CustomInput("Inputs/View/DragFocus")]
			public static readonly CustomInput DragFocus = new CustomInput(InputContexts.GAME, MouseButton.Middle, isExclusive: false) { Condition = s_worldMouseInputEnabled, UICursorContext = false, DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// Plain = and - or numpad plus and minus; ZoomMax and ZoomMin add Ctrl to the same
			/// keys.
			/// </summary>
			[CustomInput("Inputs/View/ZoomIn")]
			public static readonly CustomInput ZoomIn = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Equals), new CustomInputInfo(ViKey.NumPadPlus), isExclusive: true);
			[CustomInput("Inputs/View/ZoomOut")]
			public static readonly CustomInput ZoomOut = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Minus), new CustomInputInfo(ViKey.NumPadMinus), isExclusive: true);
			[CustomInput("Inputs/View/ZoomMax")]
			public static readonly CustomInput ZoomMax = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Ctrl, ViKey.Equals), new CustomInputInfo(ViKey.Ctrl, ViKey.NumPadPlus), isExclusive: true);
			[CustomInput("Inputs/View/ZoomMin")]
			public static readonly CustomInput ZoomMin = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.Ctrl, ViKey.Minus), new CustomInputInfo(ViKey.Ctrl, ViKey.NumPadMinus), isExclusive: true);
			/// <summary>
			/// E and Q, the same keys as DirectControlStrafeRight and StrafeLeft, exempted through
			/// DIRECT_CONTROL.
			/// </summary>
			[CustomInput("Inputs/View/RotateRight")]
			public static readonly CustomInput RotateRight = new CustomInput(InputContexts.GAME, ViKey.E, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/RotateLeft")]
			public static readonly CustomInput RotateLeft = new CustomInput(InputContexts.GAME, ViKey.Q, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// Backslash; it exempts DIRECT_CONTROL though no direct-control input shares its
			/// default.
			/// </summary>
			[CustomInput("Inputs/View/ResetRotation")]
			public static readonly CustomInput ResetRotation = new CustomInput(InputContexts.GAME, ViKey.Backslash, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// Bare Alt, non-exclusive, in RTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/View/FocusCursorMode")]
			public static readonly CustomInput FocusCursorMode = new CustomInput(InputContexts.RTS_CONTROL, ViKey.Alt, isExclusive: false);
			/// <summary>
			/// F; DirectControlToggleFaceCursor uses Ctrl+F in DIRECT_CONTROL.
			/// </summary>
			[CustomInput("Inputs/View/FocusSelected")]
			public static readonly CustomInput FocusSelected = new CustomInput(InputContexts.GAME, ViKey.F, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/RotationFocusSelected")]
			public static readonly CustomInput RotationFocusSelected = new CustomInput(InputContexts.GAME, ViKey.Alt, ViKey.F) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// The focus-targets family lives in COMMAND on F with Control, Alt+Control and
			/// Control+Shift.
			/// </summary>
			[CustomInput("Inputs/View/FocusTargets")]
			public static readonly CustomInput FocusTargets = new CustomInput(InputContexts.COMMAND, ViKey.Control, ViKey.F) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/RotationFocusTargets")]
			public static readonly CustomInput RotationFocusTargets = new CustomInput(InputContexts.COMMAND, ViKey.Alt, ViKey.Control, ViKey.F) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			[CustomInput("Inputs/View/FocusMidpoint")]
			public static readonly CustomInput FocusMidpoint = new CustomInput(InputContexts.COMMAND, ViKey.Control, ViKey.Shift, ViKey.F) { DontConflictWith = ci => ci.Context == InputContexts.DIRECT_CONTROL };
			/// <summary>
			/// I, exclusive.
			/// </summary>
			[CustomInput("Inputs/View/ToggleInteriors")]
			public static readonly CustomInput ToggleInteriors = new CustomInput(InputContexts.GAME, ViKey.I, isExclusive: true);

			/// <summary>
			/// Wheel velocity, negated when Settings.InvertMouseWheelZoom is set and zero while
			/// world mouse input is off. Example: velocity 3 gives 3, or -3 when inverted, and 0
			/// with the flag false. The previous value uses WheelVelocity.PrevValue but the present
			/// flag and setting.
			/// </summary>
			public static readonly InputAxis WheelZoom = new DelegatedInputAxis(App.Input,
				() => WorldMouseInputEnabled ? Settings.InvertMouseWheelZoom ? -App.Mouse.WheelVelocity : App.Mouse.WheelVelocity : 0,
				() => WorldMouseInputEnabled ? Settings.InvertMouseWheelZoom ? -App.Mouse.WheelVelocity.PrevValue : App.Mouse.WheelVelocity.PrevValue : 0);
			/// <summary>
			/// Same inversion as WheelZoom without the world-input gate, so it reads the wheel even
			/// while WorldMouseInputEnabled is false.
			/// </summary>
			public static readonly InputAxis UIWheelZoom = new DelegatedInputAxis(App.Input,
				() => Settings.InvertMouseWheelZoom ? -App.Mouse.WheelVelocity : App.Mouse.WheelVelocity,
				() => Settings.InvertMouseWheelZoom ? -App.Mouse.WheelVelocity.PrevValue : App.Mouse.WheelVelocity.PrevValue);
		}

		/// <summary>
		/// Chat and scoreboard inputs.
		/// </summary>
		[InputCategory("Inputs/Multiplayer/Name")]
		public static class Multiplayer
		{
			/// <summary>
			/// Enter in CHAT, with Ctrl+T for team chat; Game.Chat holds Enter in GAME.
			/// </summary>
			[CustomInput("Inputs/Multiplayer/SendChat")]
			public static readonly CustomInput SendChat = new CustomInput(InputContexts.CHAT, ViKey.Enter, isExclusive: true);
			[CustomInput("Inputs/Multiplayer/ToggleTeamChat")]
			public static readonly CustomInput ToggleTeamChat = new CustomInput(InputContexts.CHAT, ViKey.Ctrl, ViKey.T);
			/// <summary>
			/// Tab, exclusive.
			/// </summary>
			[CustomInput("Inputs/Multiplayer/ShowScoreboard")]
			public static readonly CustomInput ShowScoreboard = new CustomInput(InputContexts.GAME, ViKey.Tab, isExclusive: true);

		}

		#region Design
		/// <summary>
		/// Ship editor inputs, mostly in DESIGN, with tool-specific contexts SELECT_TOOL, PART_TOOL
		/// and DOOR_TOOL.
		/// </summary>
		[InputCategory("Inputs/Design/Name")]
		public static class Design
		{
			/// <summary>
			/// Defaults to B, with Shift+B as secondary, in GAME. The predicate exempts every
			/// PARTS_CONTROL input plus BuildClose (B in DESIGN), ToggleBlueprints (Shift+B) and
			/// Repair.OpenClose (B in GAME); the lambda reads those fields when called, so their
			/// declaration order across classes does not matter.
			/// </summary>
			[CustomInput("Inputs/Design/BuildOpen")]
			public static readonly CustomInput BuildOpen = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.B), new CustomInputInfo(ViKey.Shift, ViKey.B), isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL || ci == BuildClose || ci == ToggleBlueprints || ci == Repair.OpenClose};
			/// <summary>
			/// B again, in DESIGN, exempting Repair.OpenClose.
			/// </summary>
			[CustomInput("Inputs/Design/BuildClose")]
			public static readonly CustomInput BuildClose = new CustomInput(InputContexts.DESIGN, ViKey.B, isExclusive: true) { DontConflictWith = ci => ci == Repair.OpenClose };
			/// <summary>
			/// Shift+B in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/ToggleBlueprints")]
			public static readonly CustomInput ToggleBlueprints = new CustomInput(InputContexts.DESIGN, ViKey.Shift, ViKey.B);
			/// <summary>
			/// P in GAME, exempting PARTS_CONTROL inputs.
			/// </summary>
			[CustomInput("Inputs/Design/PaintOpenClose")]
			public static readonly CustomInput PaintOpenClose = new CustomInput(InputContexts.GAME, ViKey.P, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL };
			/// <summary>
			/// Ctrl+Enter in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/Construct")]
			public static readonly CustomInput Construct = new CustomInput(InputContexts.DESIGN, ViKey.Ctrl, ViKey.Enter);

			/// <summary>
			/// Tool selection on R, G and T in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/EraseTool")]
			public static readonly CustomInput EraseTool = new CustomInput(InputContexts.DESIGN, ViKey.R, isExclusive: true);
			[CustomInput("Inputs/Design/GrabTool")]
			public static readonly CustomInput GrabTool = new CustomInput(InputContexts.DESIGN, ViKey.G, isExclusive: true);
			[CustomInput("Inputs/Design/SelectionTool")]
			public static readonly CustomInput SelectionTool = new CustomInput(InputContexts.DESIGN, ViKey.T, isExclusive: true);

			/// <summary>
			/// Bare Control while in SELECT_TOOL.
			/// </summary>
			[CustomInput("Inputs/Design/ContiguousSelectionMode")]
			public static readonly CustomInput ContiguousSelectionMode = new CustomInput(InputContexts.SELECT_TOOL, ViKey.Control, isExclusive: false);
			/// <summary>
			/// M; Game.Move also uses M, in SHIP_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Design/ToggleMirrorMode")]
			public static readonly CustomInput ToggleMirrorMode = new CustomInput(InputContexts.DESIGN, ViKey.M, isExclusive: true);
			/// <summary>
			/// Ctrl+A in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/SelectAll")]
			public static readonly CustomInput SelectAll = new CustomInput(InputContexts.DESIGN, ViKey.Ctrl, ViKey.A);
			/// <summary>
			/// Delete in DESIGN; DeleteDoors adds Ctrl and is in SELECT_TOOL.
			/// </summary>
			[CustomInput("Inputs/Design/Delete")]
			public static readonly CustomInput Delete = new CustomInput(InputContexts.DESIGN, ViKey.Delete, isExclusive: true);
			[CustomInput("Inputs/Design/DeleteDoors")]
			public static readonly CustomInput DeleteDoors = new CustomInput(InputContexts.SELECT_TOOL, ViKey.Ctrl, ViKey.Delete);
			/// <summary>
			/// Grave in PART_TOOL.
			/// </summary>
			[CustomInput("Inputs/Design/NoAutoDoors")]
			public static readonly CustomInput NoAutoDoors = new CustomInput(InputContexts.PART_TOOL, ViKey.Grave, isExclusive: false);
			/// <summary>
			/// Bare Control in DOOR_TOOL.
			/// </summary>
			[CustomInput("Inputs/Design/FillAllDoors")]
			public static readonly CustomInput FillAllDoors = new CustomInput(InputContexts.DOOR_TOOL, ViKey.Control, isExclusive: false);
			/// <summary>
			/// Ctrl+C and Ctrl+X in SELECT_TOOL; Paste's Ctrl+V is in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/CopySelected")]
			public static readonly CustomInput CopySelected = new CustomInput(InputContexts.SELECT_TOOL, ViKey.Ctrl, ViKey.C);
			[CustomInput("Inputs/Design/CutSelected")]
			public static readonly CustomInput CutSelected = new CustomInput(InputContexts.SELECT_TOOL, ViKey.Ctrl, ViKey.X);
			[CustomInput("Inputs/Design/Paste")]
			public static readonly CustomInput Paste = new CustomInput(InputContexts.DESIGN, ViKey.Ctrl, ViKey.V);
			/// <summary>
			/// Bare Alt in DESIGN.
			/// </summary>
			[CustomInput("Inputs/Design/EraseCursorMode")]
			public static readonly CustomInput EraseCursorMode = new CustomInput(InputContexts.DESIGN, ViKey.Alt, isExclusive: false);
			/// <summary>
			/// Bare Control and Shift in PART_TOOL.
			/// </summary>
			[CustomInput("Inputs/Design/RestrictShapeMode")]
			public static readonly CustomInput RestrictShapeMode = new CustomInput(InputContexts.PART_TOOL, ViKey.Control, isExclusive: false);
			[CustomInput("Inputs/Design/AppendShapeMode")]
			public static readonly CustomInput AppendShapeMode = new CustomInput(InputContexts.PART_TOOL, ViKey.Shift, isExclusive: false);

			/// <summary>
			/// Comma and Period rotate, with the right mouse button as RotateRight's secondary;
			/// both clear UICursorContext.
			/// </summary>
			[CustomInput("Inputs/Design/RotateLeft")]
			public static readonly CustomInput RotateLeft = new CustomInput(InputContexts.DESIGN, ViKey.Comma, isExclusive: true) { UICursorContext = false };
			[CustomInput("Inputs/Design/RotateRight")]
			public static readonly CustomInput RotateRight = new CustomInput(InputContexts.DESIGN, new CustomInputInfo(ViKey.Period), new CustomInputInfo(MouseButton.Right), isExclusive: true) { UICursorContext = false };
			/// <summary>
			/// Control+Comma and Control+Period flip.
			/// </summary>
			[CustomInput("Inputs/Design/FlipX")]
			public static readonly CustomInput FlipX = new CustomInput(InputContexts.DESIGN, ViKey.Control, ViKey.Comma);
			[CustomInput("Inputs/Design/FlipY")]
			public static readonly CustomInput FlipY = new CustomInput(InputContexts.DESIGN, ViKey.Control, ViKey.Period);
			/// <summary>
			/// Ctrl+Z; Redo takes Ctrl+Y or Ctrl+Shift+Z.
			/// </summary>
			[CustomInput("Inputs/Design/Undo")]
			public static readonly CustomInput Undo = new CustomInput(InputContexts.DESIGN, ViKey.Ctrl, ViKey.Z);
			[CustomInput("Inputs/Design/Redo")]
			public static readonly CustomInput Redo = new CustomInput(InputContexts.DESIGN, new CustomInputInfo(ViKey.Ctrl, ViKey.Y), new CustomInputInfo(ViKey.Ctrl, ViKey.Shift, ViKey.Z), isExclusive: true);
			/// <summary>
			/// Bare Alt in GAME with IgnoreNonExclusiveConflicts.
			/// </summary>
			[CustomInput("Inputs/Design/ShowStats")]
			public static readonly CustomInput ShowStats = new CustomInput(InputContexts.GAME, ViKey.Alt, isExclusive: false) { IgnoreNonExclusiveConflicts = true };
		}
		#endregion

		#region Brushes
		/// <summary>
		/// Holds no fields, only the dynamic brush list, yet ReadFrom and WriteTo still visit it as
		/// an InputCategory class.
		/// </summary>
		[InputCategory("Inputs/Brushes/Name")]
		public static class Brushes
		{
			/// <summary>
			/// Yields each brush hotkey with its rules' NameKey. Each entry scans all brush groups
			/// again for its ID, and First throws InvalidOperationException if the current rules
			/// hold no brush with that ID.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> BrushHotkeys
			{
				get
				{
					foreach (var (id, input) in s_brushHotkeys)
					{
						var brushRules = (
							from arr in GameApp.Rules.Game.GameGui.Brushes
							from b in arr
							where b.ID == id
							select b).First();
						yield return new KeyValuePair<CustomInput, KeyString>(input, brushRules.NameKey);
					}
				}
			}
		}
		#endregion

		#region Parts
		/// <summary>
		/// Numbered part-selection slots plus the dynamic part and door hotkeys.
		/// </summary>
		[InputCategory("Inputs/Parts/Name")]
		public static class Parts
		{
			/// <summary>
			/// F1 to F10 in DESIGN; ControlGroups.SelectShipGroup uses F1 to F8 in COMMAND.
			/// </summary>
			[CustomInputArray("Inputs/Parts/SelectPartGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] SelectPartGroup =
			{
				new CustomInput(InputContexts.DESIGN, ViKey.F1, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F2, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F3, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F4, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F5, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F6, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F7, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F8, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F9, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.F10, isExclusive: true)
			};
			/// <summary>
			/// NumPad1 to NumPad9 then NumPad0, so index 9 holds NumPad0.
			/// </summary>
			[CustomInputArray("Inputs/Parts/SelectPartFmt", IndexOffset = 1)]
			public static readonly CustomInput[] SelectPart =
			{
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad1, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad2, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad3, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad4, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad5, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad6, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad7, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad8, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad9, isExclusive: true),
				new CustomInput(InputContexts.DESIGN, ViKey.NumPad0, isExclusive: true)
			};

			/// <summary>
			/// Parts and doors share s_partHotkeys, so each key is tried as a part first and as a
			/// door otherwise; the door indexer throws KeyNotFoundException if the ID is neither.
			/// </summary>
			[DynamicCustomInputs]
			public static IEnumerable<KeyValuePair<CustomInput, KeyString>> PartHotkeys
			{
				get
				{
					foreach (var ((shipRules, id), input) in s_partHotkeys)
					{
						KeyString nameKey;
						// The string key is turned back into a typed ID for PartsByID.
						if (shipRules.PartsByID.TryGetValue(new ID<PartRules>(id), out var partRules))
							nameKey = partRules.NameKey;
						else
							nameKey = shipRules.DoorsByID[new ID<DoorRules>(id)].NameKey;
						yield return new KeyValuePair<CustomInput, KeyString>(input, nameKey);
					}
				}
			}
		}
		#endregion

		#region Repair
		/// <summary>
		/// Repair inputs.
		/// </summary>
		[InputCategory("Inputs/Repair/Name")]
		public static class Repair
		{
			/// <summary>
			/// B only, no secondary; exempts PARTS_CONTROL inputs, while BuildOpen and BuildClose
			/// exempt it in turn.
			/// </summary>
			[CustomInput("Inputs/Repair/OpenClose")]
			public static readonly CustomInput OpenClose = new CustomInput(InputContexts.GAME, new CustomInputInfo(ViKey.B), null, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL };
			/// <summary>
			/// Ctrl+Enter in REPAIR.
			/// </summary>
			[CustomInput("Inputs/Repair/RepairAll")]
			public static readonly CustomInput RepairAll = new CustomInput(InputContexts.REPAIR, ViKey.Ctrl, ViKey.Enter);
			/// <summary>
			/// Bare Shift in GAME.
			/// </summary>
			[CustomInput("Inputs/Repair/SuppressRepair")]
			public static readonly CustomInput SuppressRepair = new CustomInput(InputContexts.GAME, ViKey.Shift, isExclusive: false) { IgnoreNonExclusiveConflicts = true };
		}
		#endregion

		#region Crew
		/// <summary>
		/// Crew inputs, mostly in CREW.
		/// </summary>
		[InputCategory("Inputs/Crew/Name")]
		public static class Crew
		{
			/// <summary>
			/// C in GAME, exempting PARTS_CONTROL.
			/// </summary>
			[CustomInput("Inputs/Crew/OpenClose")]
			public static readonly CustomInput OpenClose = new CustomInput(InputContexts.GAME, ViKey.C, isExclusive: true) { DontConflictWith = ci => ci.Context == InputContexts.PARTS_CONTROL };
			/// <summary>
			/// Delete; RemoveSelected shares Delete in CREW and exempts this input.
			/// </summary>
			[CustomInput("Inputs/Crew/ClearPriorityTargets")]
			public static readonly CustomInput ClearPriorityTargets = new CustomInput(InputContexts.CREW, ViKey.Delete, isExclusive: true);
			[CustomInput("Inputs/Crew/SelectAll")]
			public static readonly CustomInput SelectAll = new CustomInput(InputContexts.CREW, ViKey.Ctrl, ViKey.A);
			/// <summary>
			/// Shift; SelectRange shares it and exempts this one.
			/// </summary>
			[CustomInput("Inputs/Crew/FiveAtATime")]
			public static readonly CustomInput FiveAtATime = new CustomInput(InputContexts.CREW, ViKey.Shift, isExclusive: false);
			/// <summary>
			/// Roster and TargetTool have no default binding.
			/// </summary>
			[CustomInput("Inputs/Crew/Roster")]
			public static readonly CustomInput Roster = new CustomInput(InputContexts.CREW, null, null, isExclusive: true);
			[CustomInput("Inputs/Crew/TargetTool")]
			public static readonly CustomInput TargetTool = new CustomInput(InputContexts.CREW, null, null, isExclusive: true);
			[CustomInput("Inputs/Crew/RemoveSelected")]
			public static readonly CustomInput RemoveSelected = new CustomInput(InputContexts.CREW, ViKey.Delete, isExclusive: true) { DontConflictWith = ci => ci == ClearPriorityTargets };
			/// <summary>
			/// Bare Control.
			/// </summary>
			[CustomInput("Inputs/Crew/AddToSelection")]
			public static readonly CustomInput AddToSelection = new CustomInput(InputContexts.CREW, ViKey.Control, isExclusive: false);
			[CustomInput("Inputs/Crew/SelectRange")]
			public static readonly CustomInput SelectRange = new CustomInput(InputContexts.CREW, ViKey.Shift, isExclusive: false) { DontConflictWith = ci => ci == FiveAtATime };
		}
		#endregion

		#region Resources
		/// <summary>
		/// Resource inputs.
		/// </summary>
		[InputCategory("Inputs/Resources/Name")]
		public static class Resources
		{
			/// <summary>
			/// No default binding.
			/// </summary>
			[CustomInput("Inputs/Resources/OpenClose")]
			public static readonly CustomInput OpenClose = new CustomInput(InputContexts.GAME, null, null, isExclusive: true);
			/// <summary>
			/// G, R and Delete in RESOURCES; SupplyTool has no default.
			/// </summary>
			[CustomInput("Inputs/Resources/GrabTool")]
			public static readonly CustomInput GrabTool = new CustomInput(InputContexts.RESOURCES, ViKey.G, isExclusive: true);
			[CustomInput("Inputs/Resources/ClearTool")]
			public static readonly CustomInput ClearTool = new CustomInput(InputContexts.RESOURCES, ViKey.R, isExclusive: true);
			[CustomInput("Inputs/Resources/SupplyTool")]
			public static readonly CustomInput SupplyTool = new CustomInput(InputContexts.RESOURCES, null, null, isExclusive: true);
			[CustomInput("Inputs/Resources/Eject")]
			public static readonly CustomInput Eject = new CustomInput(InputContexts.RESOURCES, ViKey.Delete, isExclusive: true);
			/// <summary>
			/// Shift, Control and Alt modes.
			/// </summary>
			[CustomInput("Inputs/Resources/SetAllToolMode")]
			public static readonly CustomInput SetAllToolMode = new CustomInput(InputContexts.RESOURCES, ViKey.Shift, isExclusive: false);
			[CustomInput("Inputs/Resources/SetAllSameToolMode")]
			public static readonly CustomInput SetAllSameToolMode = new CustomInput(InputContexts.RESOURCES, ViKey.Control, isExclusive: false);
			[CustomInput("Inputs/Resources/ClearToolMode")]
			public static readonly CustomInput ClearToolMode = new CustomInput(InputContexts.RESOURCES, ViKey.Alt, isExclusive: false);
			/// <summary>
			/// Move1 on Control, Move5 and Transfer5 both on Shift, all in GAME with
			/// IgnoreNonExclusiveConflicts.
			/// </summary>
			[CustomInput("Inputs/Resources/Move1")]
			public static readonly CustomInput Move1 = new CustomInput(InputContexts.GAME, ViKey.Control, isExclusive: false) { IgnoreNonExclusiveConflicts = true };
			[CustomInput("Inputs/Resources/Move5")]
			public static readonly CustomInput Move5 = new CustomInput(InputContexts.GAME, ViKey.Shift, isExclusive: false) { IgnoreNonExclusiveConflicts = true };
			[CustomInput("Inputs/Resources/Transfer5")]
			public static readonly CustomInput Transfer5 = new CustomInput(InputContexts.GAME, ViKey.Shift, isExclusive: false) { IgnoreNonExclusiveConflicts = true };
		}
		#endregion

		#region Comms
		/// <summary>
		/// Comms inputs.
		/// </summary>
		[InputCategory("Inputs/Comms/Name")]
		public static class Comms
		{
			/// <summary>
			/// No default binding.
			/// </summary>
			[CustomInput("Inputs/Comms/OpenClose")]
			public static readonly CustomInput OpenClose = new CustomInput(InputContexts.GAME, null, null, isExclusive: true);
		}
		#endregion

		#region Creative mode
		/// <summary>
		/// Creative mode inputs.
		/// </summary>
		[InputCategory("Inputs/CreativeMode/Name")]
		public static class CreativeMode
		{
			/// <summary>
			/// Delete in COMMAND, non-exclusive.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/DeleteShip")]
			public static readonly CustomInput DeleteShip = new CustomInput(InputContexts.COMMAND, ViKey.Delete, isExclusive: false);
			/// <summary>
			/// Ctrl+Enter in COMMAND.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/MoveShip")]
			public static readonly CustomInput MoveShip = new CustomInput(InputContexts.COMMAND, ViKey.Ctrl, ViKey.Enter);
			/// <summary>
			/// Alt+R in PLACE_SHIP.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/RandomizeAsteroid")]
			public static readonly CustomInput RandomizeAsteroid = new CustomInput(InputContexts.PLACE_SHIP, ViKey.Alt, ViKey.R);
			/// <summary>
			/// Ctrl+Alt+0 for all players; PlayAs holds Ctrl+Alt+1 to 8, index 0 on Num1.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/PlayAsAllPlayers")]
			public static readonly CustomInput PlayAsAllPlayers = new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num0);
			[CustomInputArray("Inputs/CreativeMode/PlayAsFmt", IndexOffset = 1)]
			public static readonly CustomInput[] PlayAs =
			{
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num1),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num2),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num3),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num4),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num5),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num6),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num7),
				new CustomInput(InputContexts.GAME, ViKey.Ctrl, ViKey.Alt, ViKey.Num8)
			};
			/// <summary>
			/// Grave in PLACE_SHIP.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/SpawnNotReady")]
			public static readonly CustomInput SpawnNotReady = new CustomInput(InputContexts.PLACE_SHIP, ViKey.Grave, isExclusive: true);
			/// <summary>
			/// Shift+C in GAME.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/AutoBattleCamera")]
			public static readonly CustomInput AutoBattleCamera = new CustomInput(InputContexts.GAME, ViKey.Shift, ViKey.C);
			/// <summary>
			/// Delete in SELECTION_STATE.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/Delete")]
			public static readonly CustomInput Delete = new CustomInput(InputContexts.SELECTION_STATE, ViKey.Delete, isExclusive: true);
			/// <summary>
			/// Right mouse, no secondary, gated by world mouse input; RotateFtlGate does the same
			/// in PLACE_SHIP.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/RemoveNebula")]
			public static readonly CustomInput RemoveNebula = new CustomInput(InputContexts.SELECTION_STATE, new CustomInputInfo(MouseButton.Right), null, isExclusive: false) { Condition = s_worldMouseInputEnabled };
			[CustomInput("Inputs/CreativeMode/RotateFtlGate")]
			public static readonly CustomInput RotateFtlGate = new CustomInput(InputContexts.PLACE_SHIP, new CustomInputInfo(MouseButton.Right), null, isExclusive: false) { Condition = s_worldMouseInputEnabled };
			/// <summary>
			/// Bare Control in PLACE_SHIP.
			/// </summary>
			[CustomInput("Inputs/CreativeMode/ZeroPlanetCoordinates")]
			public static readonly CustomInput ZeroPlanetCoordinates = new CustomInput(InputContexts.PLACE_SHIP, ViKey.Control, isExclusive: false);
		}
		#endregion

		#region Formations
		/// <summary>
		/// Formation inputs.
		/// </summary>
		[InputCategory("Inputs/Formations/Name")]
		public static class Formations
		{
			/// <summary>
			/// Alt with 1 to 9 then 0, primary only; index 9 holds Alt+0.
			/// </summary>
			[CustomInputArray("Inputs/Formations/MakeFormationFmt", IndexOffset = 1)]
			public static readonly CustomInput[] MakeFormation =
			{
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num1), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num2), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num3), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num4), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num5), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num6), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num7), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num8), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num9), null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Alt, ViKey.Num0), null, isExclusive: true)
			};
		}
		#endregion

		#region Control groups
		/// <summary>
		/// Ship and part control groups.
		/// </summary>
		[InputCategory("Inputs/ControlGroups/Name")]
		public static class ControlGroups
		{
			/// <summary>
			/// F1 to F8 with Shift+F as secondary; slots 9 and 10 have no default binding.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/SelectShipGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] SelectShipGroup =
			{
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F1), new CustomInputInfo(ViKey.Shift, ViKey.F1), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F2), new CustomInputInfo(ViKey.Shift, ViKey.F2), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F3), new CustomInputInfo(ViKey.Shift, ViKey.F3), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F4), new CustomInputInfo(ViKey.Shift, ViKey.F4), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F5), new CustomInputInfo(ViKey.Shift, ViKey.F5), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F6), new CustomInputInfo(ViKey.Shift, ViKey.F6), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F7), new CustomInputInfo(ViKey.Shift, ViKey.F7), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, new CustomInputInfo(ViKey.F8), new CustomInputInfo(ViKey.Shift, ViKey.F8), isExclusive: true),
				new CustomInput(InputContexts.COMMAND, null, null, isExclusive: true),
				new CustomInput(InputContexts.COMMAND, null, null, isExclusive: true),
			};
			/// <summary>
			/// Control+F and Control+Shift+F; the last two are unbound.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/CreateShipGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] CreateShipGroup =
			{
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F1), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F1), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F2), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F2), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F3), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F3), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F4), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F4), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F5), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F5), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F6), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F6), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F7), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F7), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.F8), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.F8), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, null, null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, null, null, isExclusive: true),
			};
			/// <summary>
			/// Alt+F1 to F8 with default exclusivity; the last two are unbound and marked
			/// exclusive.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/RemoveFromShipGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] RemoveFromShipGroup =
			{
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F1),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F2),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F3),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F4),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F5),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F6),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F7),
				new CustomInput(InputContexts.SHIP_CONTROL, ViKey.Alt, ViKey.F8),
				new CustomInput(InputContexts.SHIP_CONTROL, null, null, isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, null, null, isExclusive: true),
			};
			/// <summary>
			/// Digits 1 to 9 then 0, Shift variant as secondary, in SHIP_CONTROL.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/SelectPartGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] SelectPartGroup =
			{
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num1), new CustomInputInfo(ViKey.Shift, ViKey.Num1), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num2), new CustomInputInfo(ViKey.Shift, ViKey.Num2), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num3), new CustomInputInfo(ViKey.Shift, ViKey.Num3), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num4), new CustomInputInfo(ViKey.Shift, ViKey.Num4), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num5), new CustomInputInfo(ViKey.Shift, ViKey.Num5), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num6), new CustomInputInfo(ViKey.Shift, ViKey.Num6), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num7), new CustomInputInfo(ViKey.Shift, ViKey.Num7), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num8), new CustomInputInfo(ViKey.Shift, ViKey.Num8), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num9), new CustomInputInfo(ViKey.Shift, ViKey.Num9), isExclusive: true),
				new CustomInput(InputContexts.SHIP_CONTROL, new CustomInputInfo(ViKey.Num0), new CustomInputInfo(ViKey.Shift, ViKey.Num0), isExclusive: true),
			};
			/// <summary>
			/// Control+digit in PARTS_CONTROL.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/CreatePartGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] CreatePartGroup =
			{
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num1), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num1), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num2), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num2), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num3), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num3), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num4), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num4), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num5), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num5), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num6), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num6), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num7), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num7), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num8), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num8), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num9), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num9), isExclusive: true),
				new CustomInput(InputContexts.PARTS_CONTROL, new CustomInputInfo(ViKey.Control, ViKey.Num0), new CustomInputInfo(ViKey.Control, ViKey.Shift, ViKey.Num0), isExclusive: true),
			};
			/// <summary>
			/// Alt+digit in PARTS_CONTROL; Formations.MakeFormation uses the same Alt+digit in
			/// SHIP_CONTROL.
			/// </summary>
			[CustomInputArray("Inputs/ControlGroups/RemoveFromPartGroupFmt", IndexOffset = 1)]
			public static readonly CustomInput[] RemoveFromPartGroup =
			{
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num1),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num2),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num3),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num4),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num5),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num6),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num7),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num8),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num9),
				new CustomInput(InputContexts.PARTS_CONTROL, ViKey.Alt, ViKey.Num0)
			};
		}
		#endregion

		#region Debug
		/// <summary>
		/// No InputCategory and plain InputButtons, so these are neither rebindable nor saved.
		/// </summary>
		public static class Debug
		{
			/// <summary>
			/// And of the world flag, Shift+Grave and the middle button: all three must hold at
			/// once.
			/// </summary>
			public static readonly InputButton Editpart = new MultiInputButton(App.Input, ButtonCombineMode.And, s_worldMouseInputEnabled, App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave), App.Mouse.MiddleButton);
			/// <summary>
			/// Shift+Grave plus D or F.
			/// </summary>
			public static readonly InputButton DestroyPart = App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave, ViKey.D);
			public static readonly InputButton ToggleFire = App.Keyboard.CreateHotkey(ViKey.Shift, ViKey.Grave, ViKey.F);
		}
		#endregion

		/// <summary>
		/// Integer axis that rescales another axis by the UI scale on each read; nothing is cached.
		/// </summary>
		private class UIScaleInputAxis : InputIntAxis
		{
			/// <summary>
			/// Returned by GetInputManager.
			/// </summary>
			private readonly InputManager _im;
			private readonly IInputAxis<int> _axis;
			/// <summary>
			/// Divides, then truncates toward zero with the cast. Example: raw 301 at scale 2 gives
			/// 150.
			/// </summary>
			public override int Value => (int)(_axis.Value / GuiRoot.GlobalUIScale);
			/// <summary>
			/// Previous value scaled the same way, using the present scale.
			/// </summary>
			public override int PrevValue => (int)(_axis.PrevValue / GuiRoot.GlobalUIScale);
			/// <summary>
			/// Both arguments are required.
			/// </summary>
			public UIScaleInputAxis(InputManager im, IInputAxis<int> axis)
			{
				if (im == null) throw new ArgumentNullException(nameof(im));
				if (axis == null) throw new ArgumentNullException(nameof(axis));

				_im = im;
				_axis = axis;
			}
			/// <summary>
			/// Hands the base class the manager given at construction.
			/// </summary>
			protected override InputManager GetInputManager() => _im;
		}
	}
}
