/*
 * Base for XAudio2-backed sounds; XA2AudioManager.Play calls each subclass's Play to create a
 * playing instance.
 */
namespace Halfling.Audio.XA2;

internal abstract class XA2BaseSound : Sound {

	protected XA2BaseSound(CreationParameters createParams) : base(createParams) { }

	internal abstract XA2BaseSoundInstance Play(XA2AudioManager aud, float volume, float speed, bool loop, XA2AudioGroup audioGroup, FilterParams? filter);
}
