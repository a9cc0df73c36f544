/*
 * Shows a debug window that, on each quick-GUI pass, displays the single selected part: its ID,
 * editable health and flags, its buffs with the parts that provide them, and its components. Every
 * section is collapsible through Expandable, which extends a static dotted key path so nested
 * sections get their own stored expanded state. It restores the previous path when each section
 * ends. GetLastTriggerTime starts recording a trigger's latest firing time the first time it is
 * asked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Developer.Editing;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling;

#nullable enable

namespace Garvetix.Ships.Parts
{
	internal class PartDebugger : QuickWindowBox
	{
		public PartDebugger(GameRoot game) : base()
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			Game = game;

			TitleText = "Part Debugger";
			Location = new(100, 100);
			Size = new(500, 500);
			Children.BorderPadding = new(5, 0, 5, 0);

			// The window's content is drawn by OnQuickGui each time the widget manager raises this
			// callback.
			QuickWidgetManager.Callback += OnQuickGui;
		}

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;

		/// <summary>
		/// Dotted path of the sections being drawn, null at top level. The "info" section's state
		/// is therefore stored under ".info.expanded".
		/// </summary>
		private static string? s_expandKey;
		/// <summary>
		/// Weak keys let an entry go once its trigger is collected. The wrapper lets the event
		/// handler update the stored time in place.
		/// </summary>
		private static readonly ConditionalWeakTable<IPartComponentTrigger, Wrapper<Time>> s_lastTriggerTimes = new();

		private void OnQuickGui(QuickGui gui)
		{
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.PushModifiers(QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.XmlFormatting))
			{
				var part = Sim.PlayerInput.GetSingleSelectedPart();
				if (part == null)
				{
					gui.Label("Select a single part.");
					return;
				}

				gui.Label($"ID: {part.Rules.ID}", QuickWidgetModifiers.Bold);

				Expandable(gui, "Basic Info", "info", () =>
				{
					gui.Label($"<white>Location:</white> {part.Location}");
					gui.Label($"<white>Rotation:</white> {part.Rotation}");
					gui.Label($"<white>Rect:</white> {part.Rect}");
					gui.Label($"<white>Physical Rect:</white> {part.PhysicalRect}");

					// The float cast avoids integer division, so health 30 of 40 shows 75% rather
					// than 0%.
					using (gui.InlineLabelLayout($"<white>Health:</white> {part.Health}/{part.Rules.MaxHealth} ({((float)part.Health) / part.Rules.MaxHealth * 100:0}%)"))
						part.Health = gui.Int32EditField(part.Health);

					part.SuppressDestroyedPartCreation = gui.ToggleButton(Halfling.Gui.ToggleButton.Style.CheckBox, "Suppress Destroyed Part Creation", part.SuppressDestroyedPartCreation);
					part.SuppressDeathHitEffects = gui.ToggleButton(Halfling.Gui.ToggleButton.Style.CheckBox, "Suppress Death Hit Effects", part.SuppressDeathHitEffects);
					part.SpawnedFromDestroyed = gui.ToggleButton(Halfling.Gui.ToggleButton.Style.CheckBox, "Spawned From Destroyed", part.SpawnedFromDestroyed);
				});

				Expandable(gui, $"Buffs ({part.Buffs?.Count ?? 0})", "buffs", () =>
				{
					if (part.Buffs != null)
					{
						foreach (var (buff, value) in part.Buffs)
						{
							gui.Label($"<white>{buff.BuffID}:</white> {value}");
							// A pooled list is taken for each buff and returned when the iteration
							// ends.
							using var _ = TempList<PartBuffProvider>.Alloc();
							part.GetBuffProviders(buff, _.List);
							foreach (var provider in _.List)
								gui.Label($"  <white>{provider.Part}:</white> {provider.GetProvidedValueFor(part)}");
						}
					}
				});

				Expandable(gui, $"Components ({part.Components.Count})", "components", () =>
				{
					foreach (var pc in part.Components)
						DoExpandableComponentGui(gui, pc);
				});
			}
		}

		/// <summary>
		/// For a component known by one of the interfaces components implement (a value, a toggle,
		/// an ammo storage...); anything that is not a part component shows as none.
		/// </summary>
		public static void DoExpandableComponentGui(QuickGui gui, object? component, string? prefix = null)
			=> DoExpandableComponentGui(gui, component as PartComponent, prefix);

		public static void DoExpandableComponentGui(QuickGui gui, PartComponent? pc, string? prefix = null)
		{
			if (gui == null)
				throw new ArgumentNullException(nameof(gui));

			// An empty or null prefix adds nothing; otherwise "Ammo" becomes a white "Ammo: "
			// before the icon.
			if (!string.IsNullOrEmpty(prefix))
				prefix = $"<white>{prefix}:</white> ";

			if (pc != null)
			{
				// Both operational component kinds show a tick when operational and a cross when
				// not. Other kinds get no icon.
				var icon = pc switch
				{
					OperationalPartComponent opc => opc.IsOperational ? "<good>✔</good> " : "<bad>✖</bad> ",
					OperationalChainablePartComponent opc => opc.IsOperational ? "<good>✔</good> " : "<bad>✖</bad> ",
					_ => ""
				};
				var label = $"{prefix}{icon}{pc.Rules.ID} <gray>({pc.Rules.TypeID})</gray>";
				var suffix = pc.GetDebuggerInlineInfo();
				if (!string.IsNullOrEmpty(suffix))
					label += " => " + suffix;
				// The formatted prefix is part of the key, so one component listed under two
				// prefixes keeps two separate expanded states.
				Expandable(gui, label, pc.Rules.ID.ToString() + prefix, () => pc.DoExpandedDebugGui(gui));
			}
			else
				gui.Label($"{prefix}NONE");
		}

		private static void Expandable(QuickGui gui, string labelText, string expandKey, Action doGui)
		{
			var oldExpandKey = s_expandKey;
			// Nested Expandable calls made inside doGui append to this path, so keys stay distinct
			// per nesting level.
			s_expandKey = $"{s_expandKey}.{expandKey}";

			var expanded = gui.GetVariable<bool>(s_expandKey + ".expanded");
			using (gui.LayoutRegion(null, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight))
			{
				// The toggle fills the whole row, and the label is drawn over it, indented by
				// spaces.
				expanded.Value = gui.ToggleButton(Halfling.Gui.ToggleButton.Style.Style2, "", expanded.Value, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100));
				gui.Label("     " + labelText, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.XmlFormatting);
			}
			if (expanded)
			{
				using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.BorderPadding(24, 0, 0, 0)))
					doGui();
			}

			// Restoring the old path keeps sibling sections from inheriting this section's key.
			s_expandKey = oldExpandKey;
		}

		public static Time GetLastTriggerTime(IPartComponentTrigger trigger)
		{
			// Before a trigger is first queried, nothing is subscribed. It reads Time.MinValue
			// until it fires after that query.
			if (!s_lastTriggerTimes.TryGetValue(trigger, out var time))
			{
				time = new(Time.MinValue);
				s_lastTriggerTimes.Add(trigger, time);

				trigger.Triggered += (_, _) => time.Value = Halfling.App.Clock.Time;
			}
			return time.Value;
		}
	}
}
