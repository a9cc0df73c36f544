using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// An effect that draws one quad of type <typeparamref name="TQuad"/> with its rules' material.
/// A one-shot fades in, holds and fades out; a continuous play fades in and holds until it is
/// ended. Subclasses place the quad (<see cref="SetQuad"/>) for the current fade.
/// </summary>
internal abstract class BaseQuadEffect<TQuad> : MediaEffect
	where TQuad : unmanaged
{
	private Time? _playingSince;
	private Time? _fadingOutSince;

	public new BaseQuadEffectRules Rules { get; }

	/// <summary>
	/// The parameters of the effect's node, given at creation.
	/// </summary>
	protected new MediaEffectParams Parameters { get; }

	/// <summary>
	/// 0 to 1: rises over the fade-in, is 1 while holding, falls over the fade-out; 0 when not
	/// playing.
	/// </summary>
	protected float Fade
	{
		get
		{
			if (_playingSince == null)
				return 0;

			var t = RootNode!.Clock.Time;
			if (t > _fadingOutSince!.Value)
				return Rules.FadeOutTime > Time.Zero ? 1 - Mathx.Clamp01((float)((t - _fadingOutSince.Value) / Rules.FadeOutTime)) : 0;
			return Rules.FadeInTime > Time.Zero ? Mathx.Clamp01((float)((t - _playingSince.Value) / Rules.FadeInTime)) : 1;
		}
	}

	protected BaseQuadEffect(BaseQuadEffectRules rules, MediaEffectParams parameters)
		: base(rules)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
		Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));

		RenderBucket = rules.Bucket.ToRenderBucket();
		UpdateBucket = 5;
		// Hidden and idle until a play call turns it on.
		RenderingEnabled = false;
		UpdatingEnabled = false;
	}

	public override bool PlayOneShot(bool suppressDelay = false)
	{
		if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
			return true;

		_playingSince = RootNode!.Clock.Time;
		_fadingOutSince = _playingSince.Value + Rules.FadeInTime + Rules.HoldTime;
		RenderingEnabled = true;
		UpdatingEnabled = true;
		return true;
	}

	public override void PlayContinuous()
	{
		_playingSince = RootNode!.Clock.Time;
		// Holds until EndContinuous sets the start of the fade-out.
		_fadingOutSince = Time.MaxValue;
		RenderingEnabled = true;
		UpdatingEnabled = true;
	}

	public override void EndContinuous(bool immediate)
	{
		_fadingOutSince = immediate ? Time.MinValue : RootNode!.Clock.Time;
	}

	protected override void Update(SceneRoot root)
	{
		if (_playingSince == null)
			return;

		if (_fadingOutSince!.Value != Time.MaxValue && root.Clock.Time >= _fadingOutSince.Value + Rules.FadeOutTime)
		{
			_playingSince = null;
			_fadingOutSince = null;
			RenderingEnabled = false;
			UpdatingEnabled = false;
			OnFinished();
			return;
		}

		SetNeedsReBound();
	}

	/// <summary>
	/// Fills <paramref name="quad"/> (world locations, colours, texture coordinates) for
	/// <paramref name="fade"/>.
	/// </summary>
	protected abstract void SetQuad(ref TQuad quad, float fade);

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		var quad = default(TQuad);
		SetQuad(ref quad, Fade);
		App.Graphics.SetToMaterial(Rules.Material);
		App.Graphics.Draw(in quad);
	}
}
