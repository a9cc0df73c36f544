/*
 * Expands blend sprite definitions, whose eight-character situation codes may hold '*' wildcards,
 * into a lookup keyed by every concrete 8-bit situation byte. The instance method checks the code
 * and starts a recursion that walks it left to right, branching at each '*'. Each finished byte is
 * registered together with up to three rotated variants. The static method runs this over a whole
 * collection into one shared dictionary, then checks all 256 keys, filling gaps with
 * UnambiguousBlendSprite.Empty or throwing. Existing keys are never overwritten, so earlier
 * sprites in the collection win over later ones.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;

namespace Garvetix.Ships.Rendering
{
    [ReflectiveSerialization(Explicit = true)]
    class AmbiguousBlendSprite
    {
        [Serialize]
        public string SituationCode;

        [Serialize(Optional = true)]
        public float MaxDamageFraction = 1.0f;

        [Serialize(Optional = true)]
        public float MinDamageFraction = 0.0f;

        [Serialize]
        public AtlasSprite[] DamageLevels;

        [Serialize(Optional = true)]
        public bool AllowRotation = true;
   
        public void CreateUnambiguousSprites(Dictionary<byte, UnambiguousBlendSprite> unambiguousSprites) 
        {
            if (unambiguousSprites == null) 
                throw new ArgumentNullException("unambiguousSprites");
            // Each character becomes one bit of the byte key, so exactly eight characters fill the
            // byte with no bits shifted out.
            if (SituationCode.Length != 8) 
                throw new InvalidOperationException("The length of an AmbiguousBlendSprite's SituationCode must be 8.");
            CreateUnambiguousSprites(0, 0, unambiguousSprites);
        }

        public static void CreateUnambiguousSprites(IEnumerable<AmbiguousBlendSprite> ambiguousSprites, Dictionary<byte, UnambiguousBlendSprite> unambiguousSprites, 
                                                    bool allowUndefinedBlendSprites) 
        {
            if (ambiguousSprites == null) 
                throw new ArgumentNullException("ambiguousSprites");
            if (unambiguousSprites == null) 
                throw new ArgumentNullException("unambiguousSprites");
            foreach (AmbiguousBlendSprite blendSprite in ambiguousSprites) {
                blendSprite.CreateUnambiguousSprites(unambiguousSprites);
            }
            // The counter is an int because a byte counter could never exceed 255 and the loop
            // would not end.
            for (int i = 0; i <= 255; i++) {
                if (!unambiguousSprites.ContainsKey((byte)i)) {
                    if (allowUndefinedBlendSprites) {
                        // fill in empty quads for undefined situation codes if undefined sprites are allowed
                        unambiguousSprites.Add((byte) i, UnambiguousBlendSprite.Empty);
                    }
                    else {
                        // throw exception if undefined sprites are not allowed
                        throw new InvalidOperationException("No unambiguous sprite was generated for situation code '" + 
                            Convert.ToString(i, 2) + "'.");
                    }
                }
            }
        }

        /// <summary>
        /// Bits accumulate most significant first. For "1*000000", '1' gives 1, '*' branches to 2
        /// and 3, and six zeros shift these to 0x80 and 0xC0.
        /// </summary>
        private void CreateUnambiguousSprites(byte curSituation, int i, Dictionary<byte, UnambiguousBlendSprite> unambiguousSprites) {
            if (i >= SituationCode.Length) {
                CreateUnambiguousSpritesForRotations(curSituation, unambiguousSprites);
                return;
            }
            switch (SituationCode[i]) {
                case '0':
                    CreateUnambiguousSprites((byte)((curSituation << 1)), i + 1, unambiguousSprites);
                    return;
                case '1':
                    CreateUnambiguousSprites((byte)((curSituation << 1) | 1), i + 1, unambiguousSprites);
                    return;
                case '*':
                    CreateUnambiguousSprites((byte)(curSituation << 1), i + 1, unambiguousSprites);
                    CreateUnambiguousSprites((byte)((curSituation << 1) | 1), i + 1, unambiguousSprites);
                    return;
            }
            // Only reached for characters other than '0', '1' and '*'.
            throw new InvalidOperationException($"Character '{SituationCode[i]}' in situation code is not valid.");
        }

        private void CreateUnambiguousSpritesForRotations(byte baseSituation, 
            Dictionary<byte, UnambiguousBlendSprite> unambiguousSprites) {
            // The unrotated base is added first and only if absent. For symmetric codes such as
            // all zeros, the rotations yield the same key and are skipped.
            if (!unambiguousSprites.ContainsKey(baseSituation)) {
                unambiguousSprites.Add(baseSituation, MakeUnambiguous(0));
            }
            if (AllowRotation) {
                byte situation;
                // Rotates the bits right by two, so the low two bits move to the top. For example,
                // 0b00000011 becomes 0b11000000. This pairs with UV rotation 1.
                situation = (byte)(((baseSituation & 3) << 6) | ((baseSituation & ~3) >> 2));
                if (!unambiguousSprites.ContainsKey(situation)) {
                    unambiguousSprites.Add(situation, MakeUnambiguous(1));
                }
                // Swaps the two nibbles, a rotation by four bits, paired with UV rotation 2.
                situation = (byte)(((baseSituation & 15) << 4) | ((baseSituation & ~15) >> 4));
                if (!unambiguousSprites.ContainsKey(situation)) {
                    unambiguousSprites.Add(situation, MakeUnambiguous(2));
                }
                // Rotates right by six, the same as left by two, paired with UV rotation 3.
                situation = (byte)(((baseSituation & 63) << 2) | ((baseSituation & ~63) >> 6));
                if (!unambiguousSprites.ContainsKey(situation)) {
                    unambiguousSprites.Add(situation, MakeUnambiguous(3));
                }
            }
        }

        /// <summary>
        /// Copies the damage range and builds each damage level, in order, as a copy rotated by
        /// uvRot steps of 0 to 3.
        /// </summary>
        private UnambiguousBlendSprite MakeUnambiguous(int uvRot) {
            UnambiguousBlendSprite ubs = new UnambiguousBlendSprite {
                DamageLevels = new AtlasSprite[DamageLevels.Length],
                MinDamageFraction = MinDamageFraction,
                MaxDamageFraction = MaxDamageFraction
            };
            for (int i = 0; i < DamageLevels.Length; i++) {
                ubs.DamageLevels[i] = DamageLevels[i].MakeWithUVRotation(uvRot);
            }
            return ubs;
        }
    }
}
