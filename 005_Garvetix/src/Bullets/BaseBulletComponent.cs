using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets;
#pragma warning disable CS1591

[ReflectiveSerialization(Explicit = true)]
internal abstract class BaseBulletComponent : SceneComponent, IBulletComponent
{
   public Bullet Bullet { get; }

   public SimRoot Sim => RootNode as SimRoot;
   public GameRoot Game => Sim?.Game;


   /// <summary>
   /// Every component belongs to exactly one bullet, given at construction and never changed.
   /// </summary>
   protected BaseBulletComponent(Bullet bullet)
   {
      if (bullet == null) throw new ArgumentNullException(nameof(bullet));
      Bullet = bullet;
   }

   /// <summary>
   /// The default adds nothing to the integrity hash; subclasses with state that affects the
   /// simulation add it here.
   /// </summary>
   public virtual void GetIntegrityHash(IntegrityHash iHash) { }
   public virtual void WriteTo(GenericSerialWriter writer)
   {
      if (writer == null) throw new ArgumentNullException(nameof(writer));
      writer.ReflectiveWrite(this);
   }
   public virtual void ReadFrom(GenericSerialReader reader)
   {
      if (reader == null) throw new ArgumentNullException(nameof(reader));
      reader.ReflectiveRead(this);
   }
}
