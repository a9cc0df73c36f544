/*
 * Base for text providers whose text comes from an overridden GetText; Text is computed lazily on
 * first read, and Reload, also run on every LanguageLoaded, recomputes it, raising TextChanged
 * only on change.
 */
#nullable enable
using System;
using Halfling.Events;
using Halfling.Gui.Components.Text;

namespace Garvetix.Localization
{
  abstract class ReloadableString : ITextProvider
  {
    private string? _text;

    protected abstract string GetText();

    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;
    public string Text => _text ??= GetText();

    protected ReloadableString()
    {
      WeakEventHandler.SubscribeStatic<EventArgs>( typeof( Strings ), nameof (Strings.LanguageLoaded), OnLanguageLoaded );
    }

    public void Reload()
    {
      // Reading Text here forces the lazy first load, so the comparison always has a computed old
      // value.
      var old = Text;
      _text = GetText();
      if (old != Text)
      {
        TextChanged?.Invoke( this, new( old, Text ) );
      }
    }

    private void OnLanguageLoaded( object? sender, EventArgs e )
    {
      Reload();
    }
  }
}
