/*
 * Declares the one operation each formation provides: turning a group of ships into a single
 * multiplayer input that arranges them. allocCommandID supplies IDs for the commands it creates,
 * and collisionAvoidance and playSound are passed on to those commands.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Ships;
using CSourceAttribute=System.Runtime.CompilerServices.CallerFilePathAttribute;
using CLineAttribute=System.Runtime.CompilerServices.CallerLineNumberAttribute;
using Emitter=Halfling.Serialization.ReflectiveSerializationAttribute;
using Serialization=Halfling.Serialization;
using PortableHashing=Halfling.PortableHashing.ReflectivePortableHashingAttribute;
using PrettyPrinting=Halfling.PrettyPrinting.ReflectivePrettyPrintingAttribute;

namespace Garvetix.Ships.Formations;

internal abstract class Formation
{
	public abstract MPInput MakeFormationInput(IEnumerable<Ship> ships, Func<CommandID> allocCommandID, bool collisionAvoidance, bool playSound);
}
