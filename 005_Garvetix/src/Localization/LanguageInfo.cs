#nullable enable
using System;

namespace Garvetix.Localization
{
  /// <summary>
  /// Pairs a language's ID with the name shown to the player.
  /// </summary>
  class LanguageInfo
  {
    /// <summary>Gets the language's ID, eg. "Deutsch" (for German.)</summary>
    public string ID { get; }

    /// <summary>Gets the language's display name, eg "Espaol" (for Spanish.)</summary>
    public string Name { get; }

    public LanguageInfo( string id, string name )
    {
      if (id == null) throw new ArgumentNullException( nameof( id ) );
      if (name == null) throw new ArgumentNullException( nameof( name ) );

      ID = id;
      Name = name;
    }

    /// <summary>
    /// Formats as the ID followed by the quoted name.
    /// </summary>
    public override string ToString() => $"{ID} \"{Name}\"";
  }
}
