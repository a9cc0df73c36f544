/*
 * Scene node carrying an ObjectID that registers with its SimRoot when rooted and unregisters when
 * unrooting. On rooting, the ID is settled first, then the sim is told through ISimRootMembers,
 * and then OnAddedToSim runs. On unrooting, OnRemovingFromSim runs before the sim is told, so
 * overrides still see the object registered.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Threading;

namespace Garvetix.Simulation;

class SimObject : SimNode
{
    public ObjectID UniqueID { get; private set; }

    public SimObject(ObjectID uniqueID = default, string name = "unnamed node") : base(name)
    {
        UniqueID = uniqueID;
        Rooted += OnRooted;
        Unrooting += OnUnrooting;
    }

    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
        UniqueID.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Gives this object <paramref name="id"/> (an ID reserved for it) before it joins a sim; it
    /// keeps it there if it is free.
    /// </summary>
    public void SetUniqueID(ObjectID id)
    {
        if (Sim != null)
            throw new InvalidOperationException("The object is already in a sim.");
        UniqueID = id;
    }

    private void OnRooted(object? sender, RootEventArgs e)
    {
        if (Sim is not { } sim)
            return;

        // A preset ID is kept only if the sim reports it available. Otherwise the loop draws
        // random IDs from sim.Rand until one is free, so the chosen ID follows the sim's random
        // sequence.
        while (UniqueID == default || !sim.IsObjectIDAvailable(UniqueID))
        {
            UniqueID = ObjectID.NewRandom(sim.Rand);
        }
        ((ISimRootMembers)sim).OnSimObjectAdded(this);
        OnAddedToSim();
    }

    private void OnUnrooting(object? sender, RootEventArgs e)
    {
        OnRemovingFromSim();
        ((ISimRootMembers?)Sim)?.OnSimObjectRemoved(this);
    }

    public interface ISimRootMembers
    {
        void OnSimObjectAdded(SimObject obj);

        void OnSimObjectRemoved(SimObject obj);
    }

    protected virtual void OnAddedToSim()
    {
    }

    protected virtual void OnRemovingFromSim()
    {
    }
}
