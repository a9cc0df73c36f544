/*
 * Holds a language key and caches the text looked up for it, re-reading that text through
 * Strings.GetText on each Strings.LanguageLoaded notification and raising TextChanged only when
 * the new text differs from the old. Equality and hashing use only Key, so two separately created
 * instances with the same key compare equal and hash alike. Serialization writes only the key, and
 * reading it back goes through Strings.KeyString, so the text is looked up again for whatever
 * language is loaded then.
 */
#nullable enable
using System;
using System.Reflection;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Localization
{
  /// <summary>
  ///   Wraps a localized string.
  /// </summary>
  class KeyString : ITextProvider, IGenericSerializable
  {
    public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

    /// <summary>The language's key for the string.</summary>
    public string Key { get; }

    /// <summary>Gets the language string that the key corresponds to.</summary>
    public string Text { get; private set; }

    public KeyString( string key )
    {
      if (key == null) throw new ArgumentNullException( nameof( key ) );

      Key = key;
      Text = Strings.GetText( Key );
      WeakEventHandler.SubscribeStatic<EventArgs>( typeof( Strings ), nameof (Strings.LanguageLoaded), OnLanguageLoaded );
    }

    /// <summary>
    /// Unlike Equals(object), this overload throws on null instead of returning false; the public
    /// override filters null out before calling it.
    /// </summary>
    protected bool Equals( KeyString other )
    {
      if (other == null) throw new ArgumentNullException( nameof( other ) );

      return string.Equals( Key, other.Key );
    }

    public override bool Equals( object? obj )
    {
      if (obj == null) return false;
      if (ReferenceEquals( this, obj )) return true;
      // Exact runtime type comparison, so an instance of a derived class never equals a plain
      // KeyString with the same key.
      if (obj.GetType() != GetType()) return false;
      return Equals( (KeyString) obj );
    }

    public override int GetHashCode() => Key.GetHashCode();
    public override string ToString() => Text;

    void IGenericSerializable.WriteTo( GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member )
    {
      writer.Write( Key );
    }

    private void OnLanguageLoaded( object? sender, EventArgs e )
    {
      var old = Text;
      Text = Strings.GetText( Key );
      if (old != Text)
      {
        TextChanged?.Invoke( this, new( old, Text ) );
      }
    }

    [GenericConstructor]
    protected static KeyString ReadFrom( GenericSerialReader reader, MemberInfo? member )
    {
      var key = reader.Read<string>();
      // Deserialized instances are obtained from Strings.KeyString with the read key rather than
      // from the constructor.
      return Strings.KeyString( key );
    }
  }
}
