#nullable enable
using System;
using Halfling.Events;
using Halfling.Gui.Components.Text;

namespace Garvetix.Localization
{
  /// <summary>
  ///   Wraps a localized format string and its arguments, like "Replace {0} with {1}".
  /// </summary>
  class FormattedKeyString : ITextProvider
  {
    /// <summary>
    /// Raised only when a language reload actually changes the formatted text.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

    /// <summary>The language's key for the string.</summary>
    public string Key { get; set; }
    /// <summary>
    /// Changing Args does not reformat Text until the next language load.
    /// </summary>
    public object[] Args { get; set; }

    /// <summary>Gets the language string that the key corresponds to.</summary>
    public string Text { get; private set; }

    public FormattedKeyString( string key, params object[] args )
    {
      if (key == null) throw new ArgumentNullException( nameof( key ) );

      Key = key;
      Args = args;
      Text = Strings.FormatText( Key, args );
      // A weak subscription to the static event, so the subscription does not keep this instance
      // alive.
      WeakEventHandler.SubscribeStatic<EventArgs>( typeof( Strings ), nameof (Strings.LanguageLoaded), OnLanguageLoaded );
    }

    public override string ToString() => Text;

    private void OnLanguageLoaded( object? sender, EventArgs e )
    {
      var old = Text;
      Text = Strings.FormatText( Key, Args );
      if (old != Text)
      {
        TextChanged?.Invoke( this, new( old, Text ) );
      }
    }
  }
}
