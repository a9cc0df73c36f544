/*
 * Ruleset holds named integer options in a readonly dictionary that is created with the object and
 * marked ReadContentOnly for serialization. OfficialRuleset adds localization keys for a full and
 * a short name, plus an optional flag that marks it as the default.
 */
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Pvp {
  [ReflectiveSerialization(Explicit = true)]
  internal class Ruleset {
    [Serialize(ReadContentOnly = true)]
    public readonly Dictionary<string, int> Options = new Dictionary<string, int>();
  }
  
  [ReflectiveSerialization(Explicit = true)]
  internal class OfficialRuleset : Ruleset {
    [Serialize]
    public KeyString NameKey;

    [Serialize]
    public KeyString ShortNameKey;

    [Serialize(Optional = true)]
    public bool IsDefault;
  }
}
