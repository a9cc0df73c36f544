/*
 * Reports a part's command points to the ship's command manager whenever the part turns
 * operational or non-operational. It reaches the manager through a nested interface that the
 * manager must implement.
 */
using Garvetix.Ships.Buffs;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Commands {

  /// <summary>
  /// Handles the AddCommandPoints value defined on command consumers
  /// </summary>
  class CommandConsumer : OperationalPartComponent {

    /// <summary>
    /// Unsafe.As skips the type check, and the cast holds only because the constructor accepts
    /// CommandConsumerRules.
    /// </summary>
    public new CommandConsumerRules Rules {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Unsafe.As<CommandConsumerRules>(base.Rules); }
    }


    public CommandConsumer(CommandConsumerRules rules)
      : base(rules) {
    }

    protected sealed override void OnOperational() {
      ((ICommandManagerMembers)Ship.Commands).OnCommandConsumerOperational(Rules.CommandPoints);
    }
    protected override void OnNonOperational() {
      ((ICommandManagerMembers)Ship.Commands).OnCommandConsumerNonOperational(Rules.CommandPoints);
    }


    public interface ICommandManagerMembers {

      void OnCommandConsumerOperational(int commandPoints);
      void OnCommandConsumerNonOperational(int commandPoints);
    }
  }
}
