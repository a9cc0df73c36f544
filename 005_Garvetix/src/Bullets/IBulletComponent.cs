/*
 * Contract for a bullet component that adds itself to an integrity hash and writes and reads
 * itself through generic serial streams; a second interface exposes one float factor.
 */
using Garvetix.Game.Multiplayer;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets;

internal interface IBulletComponent
{
    void GetIntegrityHash(IntegrityHash iHash);

    void WriteTo(GenericSerialWriter writer);

    void ReadFrom(GenericSerialReader reader);
}

internal interface IBulletComponentFactor
{
    float Factor { get; }
}
