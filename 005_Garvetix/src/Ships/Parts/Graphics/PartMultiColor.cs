/*
 * Derives one colour from several colour components of the same part, plus any colour components a
 * buff supplies, and publishes it through ColorChanged. When the component is added to a part, it
 * looks up the listed sources by ID, subscribes to each, and computes the colour once. The buff
 * handler's add and remove callbacks subscribe or unsubscribe a source and then recompute. Each
 * recompute folds RGB and alpha separately by the rules' modes and inverts them if the rules ask.
 * The listener on listed sources is removed on removal from the part; buff sources are handled
 * only through the buff callbacks.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling.Serialization.Generic;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Ships.Parts.Graphics;

internal partial class PartMultiColor : PartComponent, IPartComponentColor
{
	/// <summary>
	/// Filled in Rules.Colors order when the component is added to a part and cleared when it is
	/// removed; stays null when the rules list no sources.
	/// </summary>
	private readonly IPartComponentColor[] _colors;

	/// <summary>
	/// Created only when the rules define ViaBuffs; its callbacks keep subscriptions and the
	/// combined colour in step with the buff-provided sources.
	/// </summary>
	private readonly BuffMultiProxyHandler<IPartComponentColor> _viaBuffs;

	private Color p_color;

	public event EventHandler<EventArgs> ColorChanged;

	public PartMultiColorRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<PartMultiColorRules>(base.Rules);
		}
	}

	public Color Color
	{
		get
		{
			return p_color;
		}
		private set
		{
			// Only an actual change raises ColorChanged, so recomputing an unchanged colour
			// notifies no listener, including another multi-colour fed by this one.
			if (!value.Equals(ref p_color))
			{
				p_color = value;
				this.ColorChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public PartMultiColor(PartMultiColorRules rules)
		: base(rules)
	{
		if (rules.Colors != null)
		{
			_colors = new IPartComponentColor[rules.Colors.Length];
		}
		if (rules.ViaBuffs != null)
		{
			_viaBuffs = new BuffMultiProxyHandler<IPartComponentColor>(rules.ViaBuffs, OnViaBuffValueAdded, OnViaBuffValueRemoved);
		}
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		if (_colors != null)
		{
			for (int i = 0; i < _colors.Length; i++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)(object)_colors[i], "#" + i);
			}
		}
		if (_viaBuffs != null)
		{
			for (int j = 0; j < _viaBuffs.ProxiedComponents.Count; j++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)(object)_viaBuffs.ProxiedComponents[j], "via buff");
			}
		}
	}

	protected sealed override void OnAddedToPart(Part part)
	{
		if (Rules.Colors != null)
		{
			for (int i = 0; i < Rules.Colors.Length; i++)
			{
				// The ref local writes the looked-up component straight into _colors[i].
				ref IPartComponentColor reference = ref _colors[i];
				reference = part.GetComponent<IPartComponentColor>(Rules.Colors[i]);
				reference.ColorChanged += OnColorChanged;
			}
			// Runs after every source is subscribed so the first colour covers all of them; with
			// no listed sources, the colour keeps its default until a buff source arrives.
			OnColorChanged(null, null);
		}
	}

	protected sealed override void OnRemovedFromPart(Part part)
	{
		if (_colors != null)
		{
			for (int i = 0; i < _colors.Length; i++)
			{
				ref IPartComponentColor reference = ref _colors[i];
				// Unsubscribes before clearing the slot, so a removed source no longer triggers a
				// recompute.
				reference.ColorChanged -= OnColorChanged;
				reference = null;
			}
		}
	}

	/// <summary>
	/// Folds listed sources first, then buff sources, into the accumulator; e.g. Multiply over
	/// (1,0.5,0.5) and (0.5,0.5,1) goes (1,1,1) → (1,0.5,0.5) → (0.5,0.25,0.5).
	/// </summary>
	private Halfling.Geometry.Vector3 CombineRGB(Halfling.Geometry.Vector3 initColor, Func<Halfling.Geometry.Vector3, Halfling.Geometry.Vector3, Halfling.Geometry.Vector3> combine)
	{
		Halfling.Geometry.Vector3 rgb = initColor;
		if (_colors != null)
		{
			for (int i = 0; i < _colors.Length; i++)
			{
				rgb = combine(rgb, _colors[i].Color.RGB);
			}
		}
		if (_viaBuffs != null)
		{
			for (int j = 0; j < _viaBuffs.ProxiedComponents.Count; j++)
			{
				rgb = combine(rgb, _viaBuffs.ProxiedComponents[j].Color.RGB);
			}
		}
		return rgb;
	}

	/// <summary>
	/// Folds alpha in the same order as CombineRGB.
	/// </summary>
	private float CombineAlpha(float initValue, Func<float, float, float> combine)
	{
		float alpha = initValue;
		if (_colors != null)
		{
			for (int i = 0; i < _colors.Length; i++)
			{
				alpha = combine(alpha, _colors[i].Color.A);
			}
		}
		if (_viaBuffs != null)
		{
			for (int j = 0; j < _viaBuffs.ProxiedComponents.Count; j++)
			{
				alpha = combine(alpha, _viaBuffs.ProxiedComponents[j].Color.A);
			}
		}
		return alpha;
	}

	/// <summary>
	/// Combines the source colours by the rules' modes, colour and alpha apart (with no source the
	/// starting value of the mode: 0 for Add, 1 for Multiply, the extremes for Min and Max), then
	/// inverts what the rules ask.
	/// </summary>
	private void OnColorChanged(object sender, EventArgs e)
	{
		Halfling.Geometry.Vector3 rgb = Rules.RGBMode switch
		{
			MultiValueMode.Add => CombineRGB(Halfling.Geometry.Vector3.Zero, (a, b) => a + b),
			MultiValueMode.Multiply => CombineRGB(new Halfling.Geometry.Vector3(1, 1, 1), (a, b) => a * b),
			MultiValueMode.Min => CombineRGB(new Halfling.Geometry.Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
				(a, b) => new Halfling.Geometry.Vector3(Halfling.Mathx.Min(a.X, b.X), Halfling.Mathx.Min(a.Y, b.Y), Halfling.Mathx.Min(a.Z, b.Z))),
			MultiValueMode.Max => CombineRGB(new Halfling.Geometry.Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity),
				(a, b) => new Halfling.Geometry.Vector3(Halfling.Mathx.Max(a.X, b.X), Halfling.Mathx.Max(a.Y, b.Y), Halfling.Mathx.Max(a.Z, b.Z))),
			_ => throw new ArgumentOutOfRangeException(),
		};
		float alpha = Rules.AMode switch
		{
			MultiValueMode.Add => CombineAlpha(0f, (a, b) => a + b),
			MultiValueMode.Multiply => CombineAlpha(1f, (a, b) => a * b),
			MultiValueMode.Min => CombineAlpha(float.PositiveInfinity, Halfling.Mathx.Min),
			MultiValueMode.Max => CombineAlpha(float.NegativeInfinity, Halfling.Mathx.Max),
			_ => throw new ArgumentOutOfRangeException(),
		};
		// Nothing clamps before inverting: Add over (0.2,0.3,0) and (0.1,0,0) gives (0.3,0.3,0),
		// inverted to (0.7,0.7,1), while sums above 1 invert below 0.
		if (Rules.InvertRGB)
			rgb = new Halfling.Geometry.Vector3(1 - rgb.X, 1 - rgb.Y, 1 - rgb.Z);
		if (Rules.InvertA)
			alpha = 1 - alpha;
		// Assigning through the setter means the event fires only when the result differs.
		Color = new Color(rgb.X, rgb.Y, rgb.Z, alpha);
	}

	private void OnViaBuffValueAdded(IPartComponentColor value)
	{
		// Subscribes first, then recomputes, so the new source counts at once.
		value.ColorChanged += OnColorChanged;
		OnColorChanged(null, null);
	}

	private void OnViaBuffValueRemoved(IPartComponentColor value)
	{
		// Recomputes after unsubscribing so the removed source drops out of the colour.
		value.ColorChanged -= OnColorChanged;
		OnColorChanged(null, null);
	}
}
