/*
 * Defines a small ship rules schema with reflective serialization and reads it from object text.
 * That text uses inheritance from a defaults group, computed values, derived types picked by a
 * Type field, references to other parts of the document, and a dictionary with renamed key and
 * value fields. The tests check the values read, a static factory that interns keys, and the line
 * and character reported for read errors. They also check a round trip through object text, object
 * bits and binary that keeps the shared weapon a single instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using Xunit;

namespace Tests.Engine.Serialization
{
    public class SerializationTests
    {
        [ReflectiveSerialization(Explicit = true)]
        public class RulesFile
        {
            [Serialize] public List<ShipRules> Ships;
            [Serialize] public List<WeaponRules> Armory;
            /// <summary>
            /// Each pair is written as a group with Tier and Reward instead of the default key and
            /// value names, as in the Rewards line of the text.
            /// </summary>
            [Serialize, KeyValuePairNames(Key = "Tier", Value = "Reward")] public Dictionary<int, string> Rewards;
        }

        [ReflectiveSerialization(Explicit = true)]
        public class ShipRules
        {
            [Serialize] public string Name;
            [Serialize] public int Hull;
            [Serialize] public int Speed;
            [Serialize] public string[] Tags;
            [Serialize] public EngineRules Engine;
            [Serialize] public WeaponRules Weapon;
            /// <summary>
            /// Optional lets a ship omit Crew; the scout does so and keeps 3, while the tank sets
            /// 8.
            /// </summary>
            [Serialize(Optional = true)] public int Crew = 3;
        }

        [ReflectiveSerialization(Explicit = true)]
        public class EngineRules
        {
            [Serialize] public float Thrust;
        }

        /// <summary>
        /// A Type field names the derived class by its SerialDerivedType name; the &amp; reference
        /// in the text resolves to the armory's cannon object itself, which the Same checks rely
        /// on.
        /// </summary>
        [ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = ""), TrackMultipleReferences]
        public abstract class WeaponRules
        {
            [Serialize] public float Damage;
        }

        [SerialDerivedType("Laser")]
        public class LaserRules : WeaponRules
        {
        }

        [SerialDerivedType("Cannon")]
        public class CannonRules : WeaponRules
        {
            [Serialize] public int Shells;
        }

        /// <summary>
        /// The scout inherits from Defaults through :~/Defaults and computes Speed from 2 * 5; the
        /// tank gives its own values and takes its weapon by reference to the second armory entry.
        /// </summary>
        private const string RulesText =
            "// Defaults that ships inherit\n" +
            "Defaults\n" +
            "{\n" +
            "\tHull = 100; Tags = [basic, \"cheap\"]\n" +
            "\tEngine { Thrust = 1.5 }\n" +
            "}\n" +
            "Ships\n" +
            "[\n" +
            "\t:~/Defaults\n" +
            "\t{\n" +
            "\t\tName = Scout\n" +
            "\t\tSpeed = 2 * 5\n" +
            "\t\tWeapon { Type = Laser; Damage = 3.5 }\n" +
            "\t}\n" +
            "\t{\n" +
            "\t\tName = \"Big Tank\"; Hull = 300; Speed = 2; Crew = 8\n" +
            "\t\tTags = [heavy]\n" +
            "\t\tEngine { Thrust = 0.5 }\n" +
            "\t\tWeapon = &~/Armory/1\n" +
            "\t}\n" +
            "]\n" +
            "Armory = [ { Type = Laser; Damage = 1 }, { Type = Cannon; Damage = 12; Shells = 4 } ]\n" +
            "Rewards [ { Tier = 1; Reward = Medal }, { Tier = 2; Reward = Trophy } ]\n";

        /// <summary>
        /// Built only through its static [GenericConstructor] factory, which hands out one
        /// instance per key, as the game's localized key strings are.
        /// </summary>
        public class Key
        {
            public static readonly Dictionary<string, Key> Interned = new Dictionary<string, Key>();

            public string Name { get; private set; }

            private Key()
            {
            }

            /// <summary>
            /// Deserializing a Key calls this factory instead of the private constructor; it reads
            /// the name and returns the stored instance when the name repeats.
            /// </summary>
            [GenericConstructor]
            private static Key ReadFrom(GenericSerialReader reader)
            {
                var name = reader.Read<string>();
                // Interned is static, so keys from earlier reads in the same process are reused as
                // well.
                if (!Interned.TryGetValue(name, out var key))
                    Interned[name] = key = new Key { Name = name };
                return key;
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        public class KeyList
        {
            [Serialize] public List<Key> Keys;
        }

        private static string Describe(RulesFile rules)
        {
            var ships = rules.Ships.Select(s =>
                $"{s.Name}/{s.Hull}/{s.Speed}/{s.Crew}/{string.Join("+", s.Tags)}/{s.Engine.Thrust}/" +
                $"{s.Weapon.GetType().Name}:{s.Weapon.Damage}:{(s.Weapon as CannonRules)?.Shells}");
            var armory = rules.Armory.Select(w => $"{w.GetType().Name}:{w.Damage}");
            var rewards = rules.Rewards.Select(r => $"{r.Key}={r.Value}");
            return string.Join(" | ", ships.Concat(armory).Concat(rewards));
        }

        private static RulesFile ReadRules(string text)
        {
            return new ObjectTextSerializer().Read<RulesFile>(new OTFile(new StringReader(text)));
        }

        [Fact]
        public void RulesTextIsReadWithInheritanceReferencesDerivedTypesAndDefaults()
        {
            var rules = ReadRules(RulesText);

            // The scout takes Hull, Tags and Engine from Defaults and keeps the default Crew; the
            // tank's weapon is the armory's cannon itself.
            Assert.Equal(
                "Scout/100/10/3/basic+cheap/1.5/LaserRules:3.5: | " +
                "Big Tank/300/2/8/heavy/0.5/CannonRules:12:4 | " +
                "LaserRules:1 | CannonRules:12 | 1=Medal | 2=Trophy",
                Describe(rules));
            Assert.Same(rules.Armory[1], rules.Ships[1].Weapon);
        }

        [Fact]
        public void StaticGenericConstructorBuildsTheValues()
        {
            var keys = new ObjectTextSerializer().Read<KeyList>(new OTFile(new StringReader("Keys = [Hull, Speed, Hull]"))).Keys;

            Assert.Equal("Hull Speed Hull", string.Join(" ", keys.Select(k => k.Name)));
            // Hull appears twice, and both entries are one object.
            Assert.Same(keys[0], keys[2]);
            Assert.Same(Key.Interned["Speed"], keys[1]);
        }

        [Fact]
        public void ErrorsGiveLineAndCharacter()
        {
            // The second ship lacks its required Name; its group starts on line 15, char 2.
            var missing = RulesText.Replace("Name = \"Big Tank\"; ", "");
            var e = Assert.Throws<DeserializeException>(() => ReadRules(missing));
            Assert.Contains("\"Name\"", e.Message);
            Assert.Contains("line 15, char 2", e.Message);

            // "Speed 2 * 5" lacks its '='.
            var syntax = Assert.Throws<OTParseException>(() => ReadRules(RulesText.Replace("Speed = 2 * 5", "Speed 2 * 5")));
            Assert.Equal((12, 9), (syntax.Line, syntax.Char));
            Assert.Contains("line 12, char 9", syntax.Message);

            // A string left open at the end of its line.
            var quote = Assert.Throws<OTParseException>(() => ReadRules("Name = \"Scout\nHull = 1\n"));
            // Char 8 is the opening quote before Scout, whose string the newline leaves unclosed.
            Assert.Equal((1, 8), (quote.Line, quote.Char));
        }

        [Fact]
        public void RulesRoundTripThroughEveryFormat()
        {
            var rules = ReadRules(RulesText);
            var expected = Describe(rules);

            var file = new OTFile();
            // An empty OTFile collects the written text, which is then read back as new text.
            new ObjectTextSerializer().Write(file, rules);
            var fromText = ReadRules(file.GetDefiningText());

            var obSerializer = new ObjectBitsSerializer();
            var node = new OBNode();
            obSerializer.Write(node, rules);
            var stream = new MemoryStream();
            node.WriteTo(stream);
            // Each stream is rewound to the start before it is read.
            stream.Position = 0;
            var fromBits = obSerializer.Read<RulesFile>(new OBNode(stream));

            var binary = new BinarySerializer(true);
            stream = new MemoryStream();
            binary.Write(new BinaryWriter(stream), rules);
            stream.Position = 0;
            var fromBinary = binary.Read<RulesFile>(new BinaryReader(stream));

            foreach (var copy in new[] { fromText, fromBits, fromBinary })
            {
                Assert.Equal(expected, Describe(copy));
                // The shared weapon must still be one object in every copy, not two equal ones.
                Assert.Same(copy.Armory[1], copy.Ships[1].Weapon);
            }
        }
    }
}
